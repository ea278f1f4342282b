using System;

namespace Quetzal
{
    /// <summary>
    /// Thrown by the Parser at the first token the grammar doesn't allow where it stands.
    /// </summary>
    class SyntaxError : Exception
    {
        public SyntaxError(Token token)
            : base($"Syntax Error: Unexpected {token.Category} '{token.Lexeme}' at row {token.Row}, column {token.Column}")
        {
        }
    }
}
