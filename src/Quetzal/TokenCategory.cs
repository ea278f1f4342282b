/*
 * Lists the categories a scanned token can belong to: layout, comments, keywords, literals,
 * operators, brackets, punctuation, identifiers, and end-of-input or illegal-character markers.
 */
using System.CodeDom.Compiler;

namespace Quetzal
{
    enum TokenCategory
    {   
        /// <summary>
        /// Values are implicit and count up from zero in declaration order, so reordering members
        /// changes their integers.
        /// </summary>
        COMMENT,
        COMMENT_ML,        
        NEWLINE,
        TAB,
        WHITESPACE,

        AND,
        FALSE,
        OR,
        BREAK,
        IF,
        RETURN,
        DEC,
        INC,
        TRUE,
        ELIF,
        LOOP,
        VAR,
        ELSE,
        NOT,

        INTEGER,

        EQUAL,
        LESS_EQUAL,
        GREAT_EQUAL,
        NOT_EQUAL,
        LESS,
        GREAT,

        PARENTHESIS_L,
        PARENTHESIS_R,
        BRACKET_L,
        BRACKET_R,
        CURLY_L,
        CURLY_R,

        ASSIGN,
        SEMICOLON,
        COMMA,

        PLUS,
        SUBSTRACTION,
        MULTIPLICATION,
        DIVISION,
        REMAINDER,

        CHAR,
        STRING,

        IDENTIFIER,   
        OTHER,
        EOF,

        ILLEGAL_CHAR
    }
}
