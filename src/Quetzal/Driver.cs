/*
 * Runs the compiler from the command line. It prints a banner and the stage list, then reads the
 * one source file named in the arguments and sends its text through scanning, parsing, a first
 * semantic pass and WebAssembly text generation. Parser consumes the Scanner's tokens, and
 * FirstPassVisitor walks the resulting tree to fill VGST and FGST. WatVisitor needs those tables
 * along with the same tree, so the passes must run in this order. Any failure ends the process
 * with exit code 1.
 */
using System;
using System.IO;

namespace Quetzal
{
    public class Driver
    {
        private const string VERSION = "0.4";
        /// <summary>
        /// Each entry becomes one bulleted line under the release heading; changing this list only
        /// changes that printout.
        /// </summary>
        private static readonly string[] ReleaseIncludes = new string[] {
            "Lexical analysis", "Syntactic analysis", "AST construction", "Semantic analysis"
        };

        public Driver ()
        {
        }
        
        private void PrintAppHeader ()
        {
            Console.WriteLine ($"Quetzal compiler, version {VERSION}");
            Console.WriteLine ("Copyright © 2013-2021 by Sample Team");
            Console.WriteLine ("This program is free software; you may redistribute it under the terms of");
            Console.WriteLine ("the GNU General Public License version 3 or later.");
            Console.WriteLine ("This program has absolutely no warranty.");
        }

        private void PrintReleaseIncludes ()
        {
            Console.WriteLine ($"Included in this release:");
            foreach (string included in ReleaseIncludes) {
                Console.WriteLine ($"   * {included}");
            }
        }

        /// <summary>
        /// Banner and stage list are printed before the argument check, so they appear even when
        /// the call is wrong.
        /// </summary>
        private void Run (string[] args)
        {
            PrintAppHeader ();
            Console.WriteLine ();
            PrintReleaseIncludes ();
            Console.WriteLine ();
            // No argument, or more than one, ends the run here with exit code 1 before any file is
            // read.
            if (args.Length != 1) {
                Console.Error.WriteLine ($"Please specify the name of the input file.");
                Environment.Exit (1);
            }

            try {
                string inputName = args [0];
                // Only the extension is swapped, so the output lands beside the input:
                // tests/prog.q becomes tests/prog.wat.
                string watFileName = Path.ChangeExtension(inputName, ".wat");
                string inputText = File.ReadAllText (inputName);
                Scanner scanner = new Scanner(inputText);

                Parser parser;
                // Scan builds the whole token list, ending with EOF, before the parser pulls the
                // first token through this enumerator.
                parser = new Parser(scanner.Scan().GetEnumerator());
                Node ast = parser.Program();
                Console.Write(ast.ToStringTree());
                    
                Console.WriteLine("Syntax OK.");

                FirstPassVisitor fpv = new FirstPassVisitor();
                // The dynamic cast makes the Visit overload be chosen at run time from the node's
                // actual type rather than the static type Node.
                fpv.Visit((dynamic) ast);
                Console.WriteLine ("Semantics OK.");
                Console.WriteLine ();
                Console.WriteLine ("Symbol Table");
                Console.WriteLine ("============");
                Console.WriteLine ("Global Variables");

                foreach(var i in fpv.VGST)
                {
                    Console.WriteLine(i);
                }

                Console.WriteLine ("============");
                Console.WriteLine ("Functions");

                // Each FGST entry is printed, followed by the items of its Value's refLST when
                // that is not null.
                foreach(var i in fpv.FGST)
                {
                    Console.WriteLine(i);
                    var j = i.Value.refLST;
                    if (j != null)
                    {
                        foreach(var k in j)
                        {
                            Console.WriteLine(k);                            
                        }
                    }
                }

                WatVisitor wbv = new WatVisitor(fpv.VGST, fpv.FGST);
                // The file is written only after every earlier stage succeeded, so an exception
                // anywhere above means no .wat output is written.
                File.WriteAllText(watFileName, wbv.Visit((dynamic) ast));
                Console.WriteLine ($"Created Wat (WebAssembly text format) file " +
                $"'{watFileName}'.");

            }
            catch (Exception e) {
                // Only these three exceptions count as user errors: they print just the message
                // and exit with 1. Any other exception prints the message and the full exception, and
                // exits with 1 as well.
                if (e is FileNotFoundException || e is SyntaxError || e is SemanticError)
                {
                    Console.Error.WriteLine (e.Message);
                    Environment.Exit (1);
                }
                else
                {
                    // Probablemente el error es interno (de nuestro compilador)
                    // por lo que mostramos stack trace.
                    Console.WriteLine("error fuera de nuestro control");
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e);
                    Environment.Exit (1);
                }
            }

        }

        public static void Main (string[] args)
        {
            new Driver ().Run (args);
        }
    }
}
