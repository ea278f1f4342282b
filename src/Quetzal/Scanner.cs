/*
 * Turns source text into a list of tokens using one large regular expression whose named
 * alternatives are tried in order at each position. Scan walks the matches once and drops
 * whitespace and comments. Along the way it tracks a row counter and the index where the current
 * line starts. FindToken turns each remaining match into a Token, taking its category from
 * tokenMap by the name of the group that matched. The regex and the map are built once in the
 * static constructor, and their group names must correspond.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Quetzal
{
    internal class Scanner
    {
        private readonly string input;
        private static readonly Regex regex;
        private static readonly IDictionary<string, TokenCategory> tokenMap;

        public Scanner(string input)
        {
            this.input = input;
        }

        public IEnumerable<Token> Scan()
        {
            LinkedList<Token> tokens = new LinkedList<Token>();
            // Rows count from 0 while columns count from 1: a column is the match index minus
            // lineStartPos, plus one.
            int lineNumber = 0;
            int lineStartPos = 0;
            foreach(Match m in regex.Matches(input)){
                // The Comment pattern consumes its trailing \n (a comment on the last line may have
                // none), so it ends a line just as Newline does.
                if (m.Groups["Newline"].Success || m.Groups["Comment"].Success)
                {
                    lineNumber++;
                    // The next line starts right after the matched text: a newline at index 9
                    // makes index 10 column 1.
                    lineStartPos = m.Index + m.Length;
                    continue;
                }
                else if (m.Groups["WhiteSpace"].Success)
                    continue;
                else if (m.Groups["CommentML"].Success)
                {
                    string auxMulti = m.Value;
                    int newlines = auxMulti.Split("\n").Length - 1;
                    if (newlines > 0)
                    {
                        lineNumber += newlines;
                        lineStartPos = m.Index + auxMulti.LastIndexOf('\n') + 1;
                    }
                }
                else if (m.Groups["Other"].Success)
                    tokens.AddLast(new Token(m.Value, TokenCategory.ILLEGAL_CHAR, lineNumber, m.Index-lineStartPos+1));
                else
                    tokens.AddLast(FindToken(m, lineNumber, lineStartPos));
            }
            // EOF has a null lexeme and sits one column past the end of the final line: with input
            // length 30 and the last line starting at 25, its column is 6.
            tokens.AddLast (new Token (null, TokenCategory.EOF, lineNumber, input.Length - lineStartPos + 1));
            return tokens;
        }

        /// <summary>
        /// Only one top-level named group succeeds per match, so the first key whose group
        /// succeeded gives the category; columnStart is the index where the current line begins,
        /// not a column.
        /// </summary>
        private Token FindToken(Match m, int row, int columnStart)
        {
            foreach (string groupName in tokenMap.Keys) {
                if (m.Groups[groupName].Success) {
                    return new Token(m.Value, tokenMap[groupName],
                        row, m.Index - columnStart + 1);
                }
            }
            // Nunca debería lanzarse esta excepción, ya que se lanza sólo si
            // no existe el grupo en tokenMap, y por construcción los grupos de
            // regex y los de tokenMap son consistentes.
            throw new InvalidOperationException("regex and tokenMap are " +
                "inconsistent: " + m.Value);
        }

        /// <summary>
        /// Builds the shared regex and the group-to-category map once, before the first Scanner is
        /// used.
        /// </summary>
        static Scanner()
        {
            regex = new Regex(@"  # spaces and comments
                (?<Comment>         \/\/.*\n?            )
              | (?<CommentML>       \/\*[\s\S]*?\*\/     )
              | (?<Newline>         \n                   )
              | (?<Tab>             \t                   )
              | (?<WhiteSpace>      \s                   )     
             
                # keywords                
              | (?<And>             and\b                )
              | (?<False>           false\b              )
              | (?<Or>              or\b                 )
              | (?<Break>           break\b              )
              | (?<If>              if\b                 )
              | (?<Return>          return\b             )
              | (?<Dec>             dec\b                )
              | (?<Inc>             inc\b                )
              | (?<True>            true\b               )
              | (?<Elif>            elif\b               )
              | (?<Loop>            loop\b               )
              | (?<Var>             var\b                )
              | (?<Else>            else\b               )
              | (?<Not>             not\b                )

                # int before the - operator; a - after an operand (not a keyword) is the operator
              | (?<Integer>         ((?<![\w)](?<!\b(return|and|or|not))\s*)[-])?[\d]+\b )
             
                # characters for operators
              | (?<Equal>           [=][=]               )
              | (?<LessEqual>       [<][=]               )
              | (?<GreatEqual>      [>][=]               )
              | (?<NotEqual>        [!][=]               )
              | (?<Less>            [<]                  )
              | (?<Great>           [>]                  )
              | (?<ParenthesisL>    [(]                  )
              | (?<ParenthesisR>    [)]                  )
              | (?<BracketL>        [[]                  )
              | (?<BracketR>        []]                  )
              | (?<CurlyL>          [{]                  )
              | (?<CurlyR>          [}]                  )
              | (?<Assign>          [=]                  )
              | (?<Semicolon>       [;]                  )
              | (?<Comma>           [,]                  )
              | (?<Plus>            [+]                  )
              | (?<Substraction>    [-]                  )
              | (?<Multiplication>  [*]                  )
              | (?<Division>        [/]                  )
              | (?<Remainder>       [%]                  )

                # chars and strings and identifiers
              | (?<Char>            [']([^""\n\\] | ( \\([nrt\\'""] | u[0-9a-fA-F]{6})))['])
              | (?<String>          ""([^""\n\\] | ( \\([nrt\\'""] | u[0-9a-fA-F]{6})))*"" )
                # Must go after all keywords
              | (?<Identifier>      [a-zA-Z]+[a-zA-Z\d_]* )     
                # Must be last: match any other character.
              | (?<Other>           .                    )     
            ", RegexOptions.IgnorePatternWhitespace
                | RegexOptions.Compiled
                | RegexOptions.Multiline);
            // Keys mirror the pattern's group names; Add throws on a duplicate key, so a repeated
            // name makes the static constructor fail.
            Dictionary<string, TokenCategory> aux = new Dictionary<string, TokenCategory>();
            aux.Add("Comment", TokenCategory.COMMENT);
            aux.Add("CommentML", TokenCategory.COMMENT_ML);
            aux.Add("Newline", TokenCategory.NEWLINE);
            aux.Add("Tab", TokenCategory.TAB);
            aux.Add("WhiteSpace", TokenCategory.WHITESPACE);    
            aux.Add("And", TokenCategory.AND);
            aux.Add("False", TokenCategory.FALSE);
            aux.Add("Or", TokenCategory.OR);
            aux.Add("Break", TokenCategory.BREAK);
            aux.Add("If", TokenCategory.IF);
            aux.Add("Return", TokenCategory.RETURN);
            aux.Add("Dec", TokenCategory.DEC);
            aux.Add("Inc", TokenCategory.INC);
            aux.Add("True", TokenCategory.TRUE);
            aux.Add("Elif", TokenCategory.ELIF);
            aux.Add("Loop", TokenCategory.LOOP);
            aux.Add("Var", TokenCategory.VAR);
            aux.Add("Else", TokenCategory.ELSE);
            aux.Add("Not", TokenCategory.NOT);
            aux.Add("Integer", TokenCategory.INTEGER);
            aux.Add("Equal", TokenCategory.EQUAL);
            aux.Add("LessEqual", TokenCategory.LESS_EQUAL);
            aux.Add("GreatEqual", TokenCategory.GREAT_EQUAL);
            aux.Add("NotEqual", TokenCategory.NOT_EQUAL);
            aux.Add("Less", TokenCategory.LESS);
            aux.Add("Great", TokenCategory.GREAT);
            aux.Add("ParenthesisL", TokenCategory.PARENTHESIS_L);
            aux.Add("ParenthesisR", TokenCategory.PARENTHESIS_R);
            aux.Add("BracketL", TokenCategory.BRACKET_L);
            aux.Add("BracketR", TokenCategory.BRACKET_R);
            aux.Add("CurlyL", TokenCategory.CURLY_L);
            aux.Add("CurlyR", TokenCategory.CURLY_R);
            aux.Add("Assign", TokenCategory.ASSIGN);
            aux.Add("Semicolon", TokenCategory.SEMICOLON);
            aux.Add("Comma", TokenCategory.COMMA);
            aux.Add("Plus", TokenCategory.PLUS);
            aux.Add("Substraction", TokenCategory.SUBSTRACTION);
            aux.Add("Multiplication", TokenCategory.MULTIPLICATION);
            aux.Add("Division", TokenCategory.DIVISION);
            aux.Add("Remainder", TokenCategory.REMAINDER);
            aux.Add("Char", TokenCategory.CHAR);
            aux.Add("String", TokenCategory.STRING);
            aux.Add("Identifier", TokenCategory.IDENTIFIER);
            aux.Add("Other", TokenCategory.OTHER);
            tokenMap = aux;
        }
    }
}
