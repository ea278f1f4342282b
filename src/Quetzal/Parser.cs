/*
 * Turns the token stream into a Node tree with one method per grammar rule; each method consumes
 * the tokens of its rule and returns the subtree. The only state is one enumerator, read one token
 * ahead through CurrentToken. Expect checks a token and consumes it, Advance consumes without
 * checking, and Make wraps an anchor token and children into a typed node. Program is the one
 * public entry, and the constructor has already moved to the first token. Expressions pass down a
 * precedence ladder built from Binary, from Or (loosest) to Unary and Primary (tightest).
 */
using System;
using System.Collections.Generic;

namespace Quetzal
{
    /// <summary>
    /// Recursive-descent parser over the Scanner's tokens; it builds the tree the visitors read and
    /// throws SyntaxError at the first token the grammar does not allow there.
    /// </summary>
    class Parser
    {
        /// <summary>
        /// Current is the lookahead token every rule inspects, and only Advance moves it.
        /// </summary>
        private readonly IEnumerator<Token> tokenStream;

        public Parser(IEnumerator<Token> tokenStream)
        {
            this.tokenStream = tokenStream;
            // Primes the enumerator, since Current means nothing before the first MoveNext.
            Advance();
        }

        private TokenCategory CurrentToken => tokenStream.Current.Category;

        /// <summary>
        /// Moves to the next token, skipping TAB tokens; the last token, EOF, is never passed.
        /// </summary>
        private void Advance()
        {
            do
            {
                // An exhausted stream ends the loop at once; otherwise TAB tokens are stepped
                // over, so no grammar rule ever sees one.
                if (!tokenStream.MoveNext()) return;
            } while (CurrentToken == TokenCategory.TAB);
        }

        /// <summary>
        /// On a match, returns the token so callers can anchor nodes on it. On a mismatch, throws
        /// with the offending token and consumes nothing.
        /// </summary>
        private Token Expect(TokenCategory category)
        {
            Token token = tokenStream.Current;
            if (token.Category != category)
            {
                throw new SyntaxError(token);
            }
            Advance();
            return token;
        }

        /// <summary>
        /// Children are added in argument order, which fixes their indexes; for example,
        /// Make&lt;Assign&gt;(t, target, value) puts the target at 0 and the value at 1.
        /// </summary>
        private static T Make<T>(Token anchor, params Node[] children) where T : Node, new()
        {
            T node = new T { AnchorToken = anchor };
            foreach (Node child in children)
            {
                node.Add(child);
            }
            return node;
        }

        // program → def* EOF
        public Node Program()
        {
            DefList defList = new DefList();
            // A VAR token picks VarDef, and anything else is tried as a function, so a stray token
            // fails at FunDef's first Expect.
            while (CurrentToken != TokenCategory.EOF)
            {
                defList.Add(CurrentToken == TokenCategory.VAR ? VarDef() : FunDef());
            }
            // The loop ends only on EOF, so this check always passes and just consumes it.
            Expect(TokenCategory.EOF);
            return Make<Program>(null, defList);
        }

        // var-def → "var" id-list ";"
        private Node VarDef()
        {
            Expect(TokenCategory.VAR);
            Node list = IdentifierList();
            Expect(TokenCategory.SEMICOLON);
            // Returns the IdentifierList itself: "var a, b;" becomes an IdentifierList with two
            // Identifier children, and the "var" and ";" leave no node.
            return list;
        }

        // id-list → id ("," id)*
        private Node IdentifierList()
        {
            IdentifierList list = new IdentifierList();
            list.Add(Make<Identifier>(Expect(TokenCategory.IDENTIFIER)));
            // A trailing comma, as in "var a,;", fails at the next Expect on the token after it.
            while (CurrentToken == TokenCategory.COMMA)
            {
                Advance();
                list.Add(Make<Identifier>(Expect(TokenCategory.IDENTIFIER)));
            }
            return list;
        }

        // fun-def → id "(" id-list? ")" "{" var-def* stmt* "}"
        private Node FunDef()
        {
            Token name = Expect(TokenCategory.IDENTIFIER);
            Expect(TokenCategory.PARENTHESIS_L);
            // Gets at most one child, the IdentifierList, so "()" leaves it empty and parameter
            // names sit one level deeper.
            ParamList paramList = new ParamList();
            if (CurrentToken == TokenCategory.IDENTIFIER)
            {
                paramList.Add(IdentifierList());
            }
            Expect(TokenCategory.PARENTHESIS_R);
            Expect(TokenCategory.CURLY_L);
            VarDefList varDefList = new VarDefList();
            // Locals must come before any statement: a later "var" reaches Stmt, whose default
            // case throws.
            while (CurrentToken == TokenCategory.VAR)
            {
                varDefList.Add(VarDef());
            }
            Node stmtList = StmtList();
            Expect(TokenCategory.CURLY_R);
            // Children are the parameters, the locals and the statements, in that order; the name
            // token is the anchor.
            return Make<FunDef>(name, paramList, varDefList, stmtList);
        }

        // stmt* up to the closing "}"
        private Node StmtList()
        {
            StmtList list = new StmtList();
            // An unclosed block reaches EOF, which Stmt rejects, so this loop cannot run past the
            // end.
            while (CurrentToken != TokenCategory.CURLY_R)
            {
                list.Add(Stmt());
            }
            return list;
        }

        /// <summary>
        /// Returns the StmtList directly; no block node is made.
        /// </summary>
        private Node Block()
        {
            Expect(TokenCategory.CURLY_L);
            Node list = StmtList();
            Expect(TokenCategory.CURLY_R);
            return list;
        }

        private Node Stmt()
        {
            // Captured before any Advance so each statement node anchors on its first token.
            Token token = tokenStream.Current;
            switch (CurrentToken)
            {
                case TokenCategory.IDENTIFIER:
                    Advance();
                    Node result;
                    // One token of lookahead decides the statement. "=" makes an assignment;
                    // anything else is parsed as a call, so Arguments demands "(". With "x = 1 }",
                    // the value 1 parses and the ';' check fails at '}'.
                    if (CurrentToken == TokenCategory.ASSIGN)
                    {
                        Advance();
                        // The identifier token anchors the Assign and also becomes its first
                        // child.
                        result = Make<Assign>(token, Make<Identifier>(token), Expression());
                    }
                    else
                    {
                        result = Make<StmtFunCall>(token, Arguments());
                    }
                    Expect(TokenCategory.SEMICOLON);
                    return result;
                case TokenCategory.INC:
                case TokenCategory.DEC:
                    Advance();
                    Node identifier = Make<Identifier>(Expect(TokenCategory.IDENTIFIER));
                    Expect(TokenCategory.SEMICOLON);
                    return token.Category == TokenCategory.INC
                        ? Make<Inc>(token, identifier) : (Node) Make<Dec>(token, identifier);
                case TokenCategory.IF:
                    return If();
                case TokenCategory.LOOP:
                    Advance();
                    return Make<Loop>(token, Block());
                case TokenCategory.BREAK:
                    Advance();
                    Expect(TokenCategory.SEMICOLON);
                    return Make<Break>(token);
                case TokenCategory.RETURN:
                    Advance();
                    // An expression is required, so "return;" fails in Primary at ';'.
                    Node expression = Expression();
                    Expect(TokenCategory.SEMICOLON);
                    return Make<Return>(token, expression);
                case TokenCategory.SEMICOLON:
                    Advance();
                    // A lone ";" stays in the list as an Empty node.
                    return Make<Empty>(token);
                default:
                    // Also catches EOF and stray '}' tokens.
                    throw new SyntaxError(token);
            }
        }

        // "if" "(" expr ")" block ("elif" "(" expr ")" block)* ("else" block)?
        private Node If()
        {
            Token token = Expect(TokenCategory.IF);
            Node condition = Condition();
            Node body = Block();
            ElifList elifList = new ElifList();
            while (CurrentToken == TokenCategory.ELIF)
            {
                Token elif = Expect(TokenCategory.ELIF);
                Node elifCondition = Condition();
                elifList.Add(Make<Elif>(elif, elifCondition, Block()));
            }
            // An unanchored Empty stands for a missing else, so every If has exactly four
            // children: condition, body, ElifList (possibly empty) and else part.
            Node elseNode = new Empty();
            if (CurrentToken == TokenCategory.ELSE)
            {
                elseNode = Make<Else>(Expect(TokenCategory.ELSE), Block());
            }
            return Make<If>(token, condition, body, elifList, elseNode);
        }

        /// <summary>
        /// Also serves parenthesized expressions in Primary. No node is made for the parentheses,
        /// so "(a + b) * c" is a Multiplication over a Plus.
        /// </summary>
        private Node Condition()
        {
            Expect(TokenCategory.PARENTHESIS_L);
            Node condition = Expression();
            Expect(TokenCategory.PARENTHESIS_R);
            return condition;
        }

        // "(" (expr ("," expr)*)? ")" as an ExpressionList
        private Node Arguments()
        {
            Expect(TokenCategory.PARENTHESIS_L);
            Node list = ExpressionList(TokenCategory.PARENTHESIS_R);
            Expect(TokenCategory.PARENTHESIS_R);
            return list;
        }

        private Node ExpressionList(TokenCategory closing)
        {
            ExpressionList list = new ExpressionList();
            // The list is empty only when the closing token comes first; "f(1,)" fails because the
            // Expression after the comma sees ')'.
            if (CurrentToken != closing)
            {
                list.Add(Expression());
                while (CurrentToken == TokenCategory.COMMA)
                {
                    Advance();
                    list.Add(Expression());
                }
            }
            return list;
        }

        private Node Expression()
        {
            return Or();
        }

        /// <summary>
        /// Parses one left-associative precedence level: operands from next, joined by any of ops.
        /// </summary>
        private Node Binary(Func<Node> next, params TokenCategory[] ops)
        {
            // Builds left-associative trees: for "1 - 2 - 3" it makes Substraction(1, 2), then
            // wraps that as the left child of Substraction(_, 3).
            Node left = next();
            while (Array.IndexOf(ops, CurrentToken) >= 0)
            {
                // Operator consumes the operator token before the right operand is parsed.
                Node node = Operator();
                node.Add(left);
                node.Add(next());
                left = node;
            }
            return left;
        }

        /// <summary>
        /// Each level takes its operands from the next tighter level, so "a or b and c == d" groups
        /// as Or(a, And(b, Equal(c, d))). Comparisons also chain to the left: "a &lt; b &lt; c" is
        /// Less(Less(a, b), c).
        /// </summary>
        private Node Or() => Binary(And, TokenCategory.OR);
        private Node And() => Binary(Equality, TokenCategory.AND);
        private Node Equality() => Binary(Relational, TokenCategory.EQUAL, TokenCategory.NOT_EQUAL);
        private Node Relational() => Binary(Additive, TokenCategory.LESS, TokenCategory.LESS_EQUAL,
            TokenCategory.GREAT, TokenCategory.GREAT_EQUAL);
        private Node Additive() => Binary(Multiplicative, TokenCategory.PLUS, TokenCategory.SUBSTRACTION);
        private Node Multiplicative() => Binary(Unary, TokenCategory.MULTIPLICATION,
            TokenCategory.DIVISION, TokenCategory.REMAINDER);

        // ("not" | "+" | "-")* expr-primary, each prefix operator a node with one child
        private Node Unary()
        {
            if (CurrentToken != TokenCategory.NOT && CurrentToken != TokenCategory.PLUS &&
                CurrentToken != TokenCategory.SUBSTRACTION)
            {
                return Primary();
            }
            // Prefix operators reuse the Not, Plus and Substraction nodes with a single child; in
            // infix use they have two. Unary binds tighter than "%", so "-total % 7" is
            // Remainder(Substraction(total), 7).
            Node node = Operator();
            // Recursion stacks prefixes: "- - x" becomes Substraction(Substraction(x)).
            node.Add(Unary());
            return node;
        }

        /// <summary>
        /// Consumes the current operator token and returns its node, anchored on it.
        /// </summary>
        private Node Operator()
        {
            Token token = tokenStream.Current;
            Advance();
            Node node;
            switch (token.Category)
            {
                case TokenCategory.OR: node = new Or(); break;
                case TokenCategory.AND: node = new And(); break;
                case TokenCategory.NOT: node = new Not(); break;
                case TokenCategory.EQUAL: node = new Equal(); break;
                case TokenCategory.NOT_EQUAL: node = new NotEqual(); break;
                case TokenCategory.LESS: node = new Less(); break;
                case TokenCategory.LESS_EQUAL: node = new LessEqual(); break;
                case TokenCategory.GREAT: node = new Great(); break;
                case TokenCategory.GREAT_EQUAL: node = new GreatEqual(); break;
                case TokenCategory.PLUS: node = new Plus(); break;
                case TokenCategory.SUBSTRACTION: node = new Substraction(); break;
                case TokenCategory.MULTIPLICATION: node = new Multiplication(); break;
                case TokenCategory.DIVISION: node = new Division(); break;
                // Callers pass only the categories listed above or REMAINDER, so the default case
                // sees REMAINDER alone.
                default: node = new Remainder(); break;
            }
            // Set here because these nodes are built with new rather than Make.
            node.AnchorToken = token;
            return node;
        }

        private Node Primary()
        {
            Token token = tokenStream.Current;
            switch (CurrentToken)
            {
                case TokenCategory.IDENTIFIER:
                    Advance();
                    // An identifier followed by "(" is a call whose single child is its argument
                    // list; otherwise it is a variable read.
                    return CurrentToken == TokenCategory.PARENTHESIS_L
                        ? Make<ExprFunCall>(token, Arguments()) : (Node) Make<Identifier>(token);
                case TokenCategory.INTEGER:
                    Advance();
                    return Make<Integer>(token);
                case TokenCategory.CHAR:
                    Advance();
                    return Make<Char>(token);
                case TokenCategory.STRING:
                    Advance();
                    return Make<String>(token);
                case TokenCategory.TRUE:
                    Advance();
                    return Make<True>(token);
                case TokenCategory.FALSE:
                    Advance();
                    return Make<False>(token);
                case TokenCategory.PARENTHESIS_L:
                    return Condition();
                // A braced list such as "{10, 20, 30}" becomes a bare ExpressionList, the same
                // node type as call arguments; "{}" gives an empty list.
                case TokenCategory.CURLY_L:
                    Advance();
                    Node list = ExpressionList(TokenCategory.CURLY_R);
                    Expect(TokenCategory.CURLY_R);
                    return list;
                default:
                    throw new SyntaxError(token);
            }
        }
    }
}
