/*
 * End-to-end tests for the compiler. Each test writes a source to a fresh temp folder, runs the
 * built compiler under dotnet as a child process, and checks its exit code, its standard output,
 * its standard error, and whether a .wat file appeared beside the source. The one valid program's
 * .wat is then run under node through a shared script, with NODE_PATH pointing at the build's wabt
 * modules. Root is resolved once and is needed only for that run.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Quetzal.Tests
{
    /// <summary>
    /// Runs the built compiler as a user would, since Driver calls Environment.Exit on errors.
    /// </summary>
    public class DriverTests
    {
        static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = Directory.GetCurrentDirectory();
            while (!File.Exists(Path.Combine(dir, "Makefile"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static (int code, string output, string error) Run(string file, string arguments, string nodePath = null)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // Without a nodePath the child inherits this process's environment unchanged.
            if (nodePath != null) start.Environment["NODE_PATH"] = nodePath;
            using (var process = Process.Start(start))
            {
                // Closing stdin at once means a child that reads input sees end of stream.
                process.StandardInput.Close();
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd();
                // Both streams have reached their end by now; waiting makes ExitCode available.
                process.WaitForExit();
                return (process.ExitCode, output, error);
            }
        }

        static (int code, string output, string error) Compile(string arguments)
        {
            string compiler = Path.Combine(Path.GetDirectoryName(typeof(DriverTests).Assembly.Location), "Quetzal.dll");
            // The DLL path is quoted to survive spaces, while the arguments go in raw: "" runs the
            // compiler with none, and "a.q b.q" runs it with two.
            return Run("dotnet", "\"" + compiler + "\" " + arguments);
        }

        static string Source(string text)
        {
            // A separate folder per call keeps each test's prog.wat apart from the others.
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "prog.q"), text);
            return Path.Combine(dir, "prog.q");
        }

        [Fact]
        public void ValidProgramCompilesToAWatThatRuns()
        {
            // Covers every statement kind and operator level. After set, items holds 10, -5 and
            // 30, so total is 35. neg = -35 % 7 = 0, which takes the elif branch. i goes from 3 to
            // 2, so i * 2 / 3 - +1 = 4 / 3 - 1 = 0 and -(-i) = 2.
            string source = Source(@"
var total, items;
sum(a, b) { var s; s = a + b; return s; }
main() {
    var i, neg;
    items = {10, 20, 30};
    set(items, 1, -5);
    i = 0; total = 0;
    loop {
        if (i >= size(items)) { break; }
        total = sum(total, get(items, i));
        inc i;
    }
    printi(total); println();
    neg = -total % 7;
    if (neg < 0 and not false) { prints(""negative""); }
    elif (neg == 0 or false) { prints(""zero""); }
    else { prints(""positive""); }
    dec i;
    printc('!'); printi(i * 2 / 3 - +1); printi(-(-i)); println();
}");
            var result = Compile(source);
            Assert.Equal(0, result.code);
            Assert.Contains("Syntax OK.", result.output);
            Assert.Contains("Semantics OK.", result.output);
            // Carriage returns are removed so the check holds with CRLF output; globals are listed
            // in declaration order.
            Assert.Contains("Global Variables\ntotal\nitems\n", result.output.Replace("\r", ""));
            // The source text opens with a newline, so "items" sits at row 5, column 5: rows count
            // from 0 and columns from 1.
            Assert.Contains("    Assign {IDENTIFIER, \"items\", @(5, 5)}", result.output);
            string wat = Path.ChangeExtension(source, ".wat");
            Assert.True(File.Exists(wat));

            // The runner script sits in a shared folder beside Root's parent.
            var run = Run("node", "\"" + Path.Combine(Root, "..", "shared", "run-wat.js") + "\" \"" + wat + "\"",
                Path.Combine(Root, "build", "wabt", "node_modules"));
            Assert.Equal(0, run.code);
            // Matches the trace above: "35", a newline, then "zero", '!', 0 and 2.
            Assert.Equal("35\nzero!02\n", run.output);
        }

        [Theory]
        [InlineData("")]
        [InlineData("a.q b.q")]
        public void WrongArgumentCountPrintsUsage(string arguments)
        {
            var result = Compile(arguments);
            Assert.Equal(1, result.code);
            Assert.Contains("Please specify the name of the input file.", result.error);
        }

        [Fact]
        public void MissingFileIsReported()
        {
            var result = Compile(Path.Combine(Path.GetTempPath(), "missing.q"));
            Assert.Equal(1, result.code);
            Assert.Contains("missing.q", result.error);
        }

        [Fact]
        public void InternalErrorExitsWithOne()
        {
            string source = Source("main() {}");
            // A directory already occupying the .wat path makes writing the output fail; that
            // failure is reported on stdout, not stderr.
            Directory.CreateDirectory(Path.ChangeExtension(source, ".wat"));
            var result = Compile(source);
            Assert.Equal(1, result.code);
            Assert.Contains("error fuera de nuestro control", result.output);
        }

        /// <summary>
        /// '}' on the third line is at row 2, and '$' as the tenth character is at column 10,
        /// confirming 0-based rows and 1-based columns.
        /// </summary>
        [Theory]
        [InlineData("main() {\n  x = 1\n}", "Unexpected CURLY_R '}' at row 2, column 1")]
        [InlineData("main() { $ }", "Unexpected ILLEGAL_CHAR '$' at row 0, column 10")]
        public void SyntaxErrorStopsWithItsPosition(string text, string message)
        {
            string source = Source(text);
            var result = Compile(source);
            Assert.Equal(1, result.code);
            Assert.Contains(message, result.error);
            Assert.DoesNotContain("Syntax OK.", result.output);
            // A rejected program leaves no .wat behind.
            Assert.False(File.Exists(Path.ChangeExtension(source, ".wat")));
        }

        /// <summary>
        /// Each case breaks one rule after parsing succeeds. The third case points at the second
        /// 'a' (row 1, column 8), and 2147483648 is one more than the largest 32-bit signed
        /// integer.
        /// </summary>
        [Theory]
        [InlineData("f() {}", "There is no main function")]
        [InlineData("main(a) {}", "'main' function")]
        [InlineData("var a;\nvar b, a;\nmain() {}", "'a' as a variable name more than once. How am I supposed to tell them apart? Did you consider that? (row 1, column 8)")]
        [InlineData("f() {}\nf() {}\nmain() {}", "'f' as a function name more than once")]
        [InlineData("main() { var a, a; }", "'a' as a variable name more than once")]
        [InlineData("f(a) { var a; }\nmain() {}", "'a' as a variable name more than once")]
        [InlineData("main() { x = 1; }", "creating the variable 'x'")]
        [InlineData("main() { g(); }", "creating the function 'g'")]
        [InlineData("f(a, b) {}\nmain() { f(1); }", "'f' takes 2 arguments not 1")]
        [InlineData("main() { break; }", "break not inside a loop")]
        [InlineData("main() { printi(2147483648); }", "only 32 bit integers")]
        public void EachSemanticRuleHasItsMessage(string text, string message)
        {
            string source = Source(text);
            var result = Compile(source);
            Assert.Equal(1, result.code);
            Assert.Contains("Syntax OK.", result.output);
            Assert.Contains(message, result.error);
            Assert.False(File.Exists(Path.ChangeExtension(source, ".wat")));
        }
    }
}
