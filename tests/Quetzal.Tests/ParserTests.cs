/*
 * Parses source text and checks the tree the parser builds by rendering it as a nested string, and
 * checks that bad input throws SyntaxError naming the first unexpected token. Parse hands the
 * scanner's token enumerator to the parser's Program rule. Shape renders any node recursively.
 * Body wraps statements in a main function and renders only that function's statement list, so
 * each test compares just the part it exercises.
 */
using System.Linq;
using Xunit;

namespace Quetzal.Tests
{
    public class ParserTests
    {
        static Node Parse(string text)
        {
            return new Parser(new Scanner(text).Scan().GetEnumerator()).Program();
        }

        /// <summary>
        /// The tree as class names, with each leaf's lexeme: Plus(Identifier a, Integer 1).
        /// </summary>
        static string Shape(Node node)
        {
            string name = node.GetType().Name;
            // A node without children is rendered as a leaf. Break and Empty show only their class
            // name, as does a leaf with no anchor token, while other leaves add the token's
            // lexeme.
            if (node.ChildrenLength() == 0)
                return node.AnchorToken == null || node is Break || node is Empty ? name : name + " " + node.AnchorToken.Lexeme;
            return name + "(" + string.Join(", ", node.Select(Shape)) + ")";
        }

        static string Body(string statements)
        {
            // Program's first child is the DefList, whose first entry is main's FunDef; child 2 of
            // a FunDef is its StmtList, after ParamList and VarDefList.
            Node fun = Parse("main() {\n" + statements + "\n}")[0][0];
            return Shape(fun[2]);
        }

        /// <summary>
        /// From loosest to tightest the levels are or, and, equality, comparison, additive,
        /// multiplicative and unary, with not binding tighter than ==. Binary chains nest to the
        /// left, and a unary minus or plus becomes a one-child Substraction or Plus. A minus
        /// written straight before an integer after an operator becomes a negative Integer, as -3
        /// and -4 show, while -2 after an operand stays binary.
        /// </summary>
        [Theory]
        [InlineData("x = a or b and not c == d;", "Or(Identifier a, And(Identifier b, Equal(Not(Identifier c), Identifier d)))")]
        [InlineData("x = a != b < c + d * -e;", "NotEqual(Identifier a, Less(Identifier b, Plus(Identifier c, Multiplication(Identifier d, Substraction(Identifier e)))))")]
        [InlineData("x = a - b - c % d / e;", "Substraction(Substraction(Identifier a, Identifier b), Division(Remainder(Identifier c, Identifier d), Identifier e))")]
        [InlineData("x = (a + b) * f(c, 'x', \"s\", true) >= - + 1;", "GreatEqual(Multiplication(Plus(Identifier a, Identifier b), ExprFunCall(ExpressionList(Identifier c, Char 'x', String \"s\", True true))), Substraction(Plus(Integer 1)))")]
        [InlineData("x = a-1 - (b) -2 + -3 and -4;", "And(Plus(Substraction(Substraction(Substraction(Identifier a, Integer 1), Identifier b), Integer 2), Integer -3), Integer -4)")]
        public void ExpressionsFollowPrecedenceAndAssociativity(string statement, string expected)
        {
            Assert.Equal("StmtList(Assign(Identifier x, " + expected + "))", Body(statement));
        }

        [Fact]
        public void IfKeepsFourChildrenWithEmptyForAMissingElse()
        {
            // An If always has four children: condition, then-list, an ElifList that may be empty,
            // and Empty where the Else is missing.
            Assert.Equal("StmtList(If(Identifier a, StmtList(Inc(Identifier x)), ElifList, Empty))",
                Body("if (a) { inc x; }"));
            Assert.Equal("StmtList(If(Identifier a, StmtList, ElifList(Elif(Identifier b, StmtList(Dec(Identifier x))), " +
                "Elif(Identifier c, StmtList(Break))), Else(StmtList(Return(False false)))))",
                Body("if (a) { } elif (b) { dec x; } elif (c) { break; } else { return false; }"));
        }

        [Fact]
        public void DefinitionsStatementsAndArrayLiteralsBuildTheirShapes()
        {
            // The trailing line comment runs to the end of input with no newline. The text mixes a
            // global definition with functions, an empty statement, a call statement without
            // arguments, and nested and empty array literals.
            Node program = Parse("var a, b;\nf(p, q) { var x; var y, z; loop { ; g(); } }\nmain() { a = {1, {2}}; b = {}; } // no newline");
            Assert.Equal("Program(DefList(IdentifierList(Identifier a, Identifier b), " +
                "FunDef(ParamList(IdentifierList(Identifier p, Identifier q)), " +
                "VarDefList(IdentifierList(Identifier x), IdentifierList(Identifier y, Identifier z)), " +
                "StmtList(Loop(StmtList(Empty, StmtFunCall(ExpressionList))))), " +
                "FunDef(ParamList, VarDefList, StmtList(Assign(Identifier a, ExpressionList(Integer 1, ExpressionList(Integer 2))), " +
                "Assign(Identifier b, ExpressionList)))))", Shape(program));
            // The function name is the FunDef's anchor token rather than a child, so Shape leaves
            // it out.
            Assert.Equal("f", program[0][1].AnchorToken.Lexeme);
        }

        /// <summary>
        /// Rows count from 0 and columns from 1: 'b' in "var a b;" is the seventh character, and
        /// EOF, with an empty lexeme, sits one past the end of a 19-character line at column 20. A
        /// var after a statement is rejected.
        /// </summary>
        [Theory]
        [InlineData("main() {\n\tx = 1;\n\tprinti(x)\n}", "CURLY_R '}' at row 3, column 1")]
        [InlineData("main() { x = [1]; }", "BRACKET_L '[' at row 0, column 14")]
        [InlineData("var a b;", "IDENTIFIER 'b' at row 0, column 7")]
        [InlineData("main() { if (a) { }", "EOF '' at row 0, column 20")]
        [InlineData("main() { x = 1; var a; }", "VAR 'var' at row 0, column 17")]
        [InlineData("f(a,) {}", "PARENTHESIS_R ')' at row 0, column 5")]
        [InlineData("main() { x = 1 +; }", "SEMICOLON ';' at row 0, column 17")]
        public void FirstUnexpectedTokenIsReportedWithItsPosition(string text, string message)
        {
            var error = Assert.Throws<SyntaxError>(() => Parse(text));
            Assert.EndsWith("Unexpected " + message, error.Message);
        }
    }
}
