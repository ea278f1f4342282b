/*
 * Parses source text, runs FirstPassVisitor over the Program root and checks the tables it fills,
 * VGST for globals and FGST for functions, and the SemanticError messages it throws.
 */
using Xunit;

namespace Quetzal.Tests
{
    public class SemanticTests
    {
        static FirstPassVisitor Check(string text)
        {
            var ast = (Program)new Parser(new Scanner(text).Scan().GetEnumerator()).Program();
            var visitor = new FirstPassVisitor();
            visitor.Visit(ast);
            return visitor;
        }

        [Fact]
        public void TablesHoldGlobalsAndEachFunctionsParametersThenLocals()
        {
            // The call to f comes before f's definition, and g is defined between the two
            // functions. refLST lists f's parameters before its locals, and printi is in FGST as
            // primary though the text never defines it.
            var visitor = Check("main() { var y; f(1, y); }\nvar g;\nf(a, b) { var x; x = a + b + g; return x; }");
            Assert.Equal(new[] { "g" }, visitor.VGST);
            Assert.Equal(2, visitor.FGST["f"].arity);
            Assert.Equal(new[] { "a", "b", "x" }, visitor.FGST["f"].refLST);
            Assert.True(visitor.FGST["printi"].isPrimary);
        }

        [Fact]
        public void NamesAndBreaksAreAcceptedWhereTheRulesAllowThem()
        {
            // Passing means no SemanticError is thrown: a parameter may reuse a global's name, a
            // break may sit in nested loops, and both 32-bit integer extremes are accepted.
            Check("var x;\nf(x) { var y; y = x; }\nmain() { loop { loop { break; } break; } printi(2147483647); printi(-2147483648); }");
        }

        [Theory]
        [InlineData("main() { loop { } break; }", "break not inside a loop")]
        [InlineData("f() { var x; }\nmain() { x = 1; }", "creating the variable 'x'")]
        [InlineData("printi(a) { }\nmain() { }", "'printi' as a function name more than once")]
        [InlineData("main() { printi(size(1, 2)); }", "'size' takes 1 arguments not 2")]
        [InlineData("main() { printi(h(1)); }", "creating the function 'h'")]
        [InlineData("main() { if (true) { } elif (x) { } }", "creating the variable 'x'")]
        public void RulesHoldInEveryPlace(string text, string message)
        {
            var error = Assert.Throws<SemanticError>(() => Check(text));
            Assert.Contains(message, error.Message);
        }
    }
}
