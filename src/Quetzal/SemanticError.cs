using System;

namespace Quetzal
{
    /// <summary>
    /// Thrown by the semantic passes at the first broken rule; with a token, the message ends with
    /// its position.
    /// </summary>
    class SemanticError : Exception
    {
        public SemanticError(string message)
            : base($"Semantic Error: {message}")
        {
        }

        public SemanticError(string message, Token token)
            : base($"Semantic Error: {message} (row {token.Row}, column {token.Column})")
        {
        }
    }
}
