/*
 * Holds one immutable token: its text, its category, and the row and column where it starts, set
 * once in the constructor and read through properties.
 */
namespace Quetzal
{
    internal class Token
    {
        private readonly string lexeme;
        private readonly TokenCategory category;
        private readonly int row, column;

        public Token(string lexeme, TokenCategory category, 
            int row, int column)
        {
            this.lexeme = lexeme;
            this.category = category;
            this.row = row;
            this.column = column;
        }

        public string Lexeme => lexeme;
        public TokenCategory Category => category;
        public int Row => row;
        public int Column => column;
        
        public override string ToString()
        {
            // Doubled braces print as literal braces, so an identifier x at row 0, column 5 shows
            // as {IDENTIFIER, "x", @(0, 5)}; a null lexeme, as on EOF, prints as empty quotes.
            return string.Format("{{{0}, \"{1}\", @({2}, {3})}}",
                                  category, lexeme, row, column);
        }
    }
}
