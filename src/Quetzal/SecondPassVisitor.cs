/*
 * Checks a parsed syntax tree for semantic errors, using the function table (FGST) and global
 * variable set (VGST) built by the first pass. Each overloaded Visit is chosen by the node's
 * runtime type through dynamic dispatch, and the walk runs top-down from Program. A function
 * definition sets currentFunc and adds its parameters and locals to that function's refLST before
 * its body is visited, so identifier lookups in the body can find them. loopLevel counts enclosing
 * loops for break checks, and any violation throws SemanticError at the offending token, ending
 * the walk.
 */
using System;
using System.Collections.Generic;

namespace Quetzal {
    class SecondPassVisitor {
        // The first pass will use the FGST that contains only the header of functions & the VGST that contains globally defined variables.
        public IDictionary<string,paramsFGST> FGST { get; private set;}
        public HashSet<string> VGST { get; private set;}
        // The current function we are visiting
        public string currentFunc;
        // if we are in a loop of form loop(id){} we need to know if we are in a loop to declare the break statement as meaningful
        public int loopLevel;

        /// <summary>
        /// The dictionaries are stored as given; DeclareVariables adds names to the refLST sets
        /// inside the caller's FGST entries.
        /// </summary>
        public SecondPassVisitor(IDictionary<string,paramsFGST> FGST, HashSet<string> VGST) {
            this.FGST = FGST;
            this.VGST = VGST;
        }

        public void Visit(Program node) {
            // Only the first child of Program is visited; it holds the definition list.
            Visit((dynamic) node[0]);
        }

        public void Visit(DefList node) {
            for (int i = 0; i < node.ChildrenLength(); i++) {
                // Global variable lists are skipped by type name, so their names are never checked
                // as uses here.
                if (node[i].GetType().Name=="IdentifierList")
                    continue;
                Visit((dynamic) node[i]);
            }
        }

        public void Visit(FunDef node) {
            // We save the funciton we are visiting
            currentFunc = node.AnchorToken.Lexeme;
            
            // The parameter list must be declared before it is visited: visiting it checks each
            // Identifier against refLST, which would throw for parameters not yet added.
            var paramDefList = node[0];
            
            // Check if there are any local variables declared at VarDefList and put them in the function scope
            if ( paramDefList.ChildrenLength() > 0)
                DeclareVariables(paramDefList[0]);

            Visit((dynamic) node[0]);
            // Local variable definitions are visited only when present; the statement list is
            // always visited last, after every parameter and local is in scope.
            if (node[1].ChildrenLength() > 0) {
                Visit((dynamic) node[1]);
            }
            Visit((dynamic) node[2]);
        }

        public void Visit(ParamList node) {
            VisitChildren(node);
        }

        public void Visit(VarDefList node) {
            // Each definition is declared before VisitChildren re-walks the same identifiers, so
            // those checks pass.
            foreach (var varDef in node) {
                if( varDef.ChildrenLength() > 0)
                    DeclareVariables(varDef);
            }
            VisitChildren(node);
        }

        public void Visit(StmtList node) {
            VisitChildren(node);
        }

        public void Visit(IdentifierList node) {
            VisitChildren(node);
        }

        public void Visit(Identifier node) {
            var varName = node.AnchorToken.Lexeme;
            // A name counts as defined if it is in the current function's locals or in the
            // globals, so locals and globals are both visible in a body.
            var fgstEntry = FGST[currentFunc];
            if (!fgstEntry.refLST.Contains(varName) && !VGST.Contains(varName)){
                throw new SemanticError($"Have you thought of creating the variable '{varName}'? Maybe it would be a good idea :)))))", node.AnchorToken);
            }
        }

        #region Statements
        public void Visit(Dec node) {
            Visit((dynamic) node[0]);
        }

        public void Visit(Inc node) {
            Visit((dynamic) node[0]);
        }

        public void Visit(If node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
            Visit((dynamic) node[2]);
            Visit((dynamic) node[3]);
        }

        public void Visit(Elif node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(ElifList node) {
            if (node.ChildrenLength() > 0) {
                VisitChildren(node);
            }
        }

        public void Visit(Else node) {
            if (node.ChildrenLength() > 0) {
                VisitChildren(node);
            }
        }

        public void Visit(Loop node) {
            // The counter goes up and down around the body, so nesting works: in loop{ loop{}
            // break; } the level is back to 1 after the inner loop, and the break is accepted.
            loopLevel++;
            Visit((dynamic) node[0]);
            loopLevel--;
        }

        public void Visit(Break node) {
            // A level of 0 means no enclosing loop in the current walk.
            if(loopLevel == 0) {
                throw new SemanticError("break not inside a loop? The only thing breaking is your program", node.AnchorToken);
            }
        }

        public void Visit(Return node) {
            VisitChildren(node);
        }
        #endregion

        #region Expressions
        public void Visit(ExpressionList node) {
            if (node.ChildrenLength() > 0) {
                VisitChildren(node);
            }
        }

        public void Visit(And node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(False node) {
        }

        public void Visit(Or node) {
            VisitChildren(node);
        }

        public void Visit(True node) {
        }

        public void Visit(Not node) {
            Visit((dynamic) node[0]);
        }

        public void Visit(Integer node) {
            var intVal = node.AnchorToken.Lexeme;
            // The lexeme must fit a 32-bit signed int: "2147483647" parses, "2147483648" does not
            // and throws.
            if (!int.TryParse(intVal, out int result))
                throw new SemanticError("The documentation specified that only 32 bit integers are accepted. Did you even read it? :)", node.AnchorToken);
        }

        public void Visit(Equal node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(LessEqual node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(GreatEqual node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(NotEqual node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(Less node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(Great node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(Plus node) {
            Visit((dynamic) node[0]);
            // A single child means the operator is used in unary form, so the second operand is
            // optional.
            if (node.ChildrenLength() > 1) {
                Visit((dynamic) node[1]);
            }
        }
        public void Visit(Substraction node) {
            // Same unary case as Plus.
            Visit((dynamic) node[0]);
            if (node.ChildrenLength() > 1) {
                Visit((dynamic) node[1]);
            }
        }

        public void Visit(Multiplication node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(Division node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(Remainder node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        public void Visit(Char node) {
            // just to be consistent with the public api
        }
        public void Visit(String node) {
            // just to be consistent with the public api
        }

        public void Visit(Empty node) {
            // this is just a hack for statements,  exprfunccall and such :)
        }

        public void Visit(ExprFunCall node) {
            var paramExprList = node[0];

            // An unknown function name throws before the arguments are looked at.
            if (FGST.ContainsKey(node.AnchorToken.Lexeme)) {
                var funcRef = FGST[node.AnchorToken.Lexeme];

                // The argument count must equal the arity from the first pass: a two-parameter
                // function called with three arguments throws.
                if (funcRef.arity != paramExprList.ChildrenLength()) {
                    throw new SemanticError($"You should know '{node.AnchorToken.Lexeme}' takes {funcRef.arity} arguments not {paramExprList.ChildrenLength()} :)", node.AnchorToken);
                }
            }
            else {
                throw new SemanticError($"Have you thought of creating the function '{node.AnchorToken.Lexeme}'? Maybe it would be a good idea :)))))", node.AnchorToken);
            }
            // The argument expressions are visited only after the call is validated, so variables
            // inside them are checked too.
            VisitChildren(node);
        }

        /// <summary>
        /// Applies the same existence and arity checks as ExprFunCall, for a call used as a
        /// statement.
        /// </summary>
        public void Visit(StmtFunCall node) {
            var paramExprList = node[0];

            if ( FGST.ContainsKey(node.AnchorToken.Lexeme) ){
                var funcRef = FGST[node.AnchorToken.Lexeme];

                if ( funcRef.arity != paramExprList.ChildrenLength() ) {
                    throw new SemanticError($"You should know '{node.AnchorToken.Lexeme}' takes {funcRef.arity} arguments not {paramExprList.ChildrenLength()} :)", node.AnchorToken);
                }
            }
            else {
                throw new SemanticError($"Have you thought of creating the function '{node.AnchorToken.Lexeme}'? Maybe it would be a good idea :)))))", node.AnchorToken);
            }
            VisitChildren(node);
        }

        public void Visit(Assign node) {
            Visit((dynamic) node[0]);
            Visit((dynamic) node[1]);
        }

        #endregion

        public void VisitChildren(Node node){
            // Each child is dispatched by its runtime type, so a node type with no matching Visit
            // overload fails at runtime binding.
            foreach(var c in node)
                Visit((dynamic) c);
        }

        /// <summary>
        /// Parameters and locals share one refLST per function, so a local that repeats a parameter
        /// name throws just like a repeated parameter. Only the local set is checked, so a local
        /// may reuse a global's name.
        /// </summary>
        public void DeclareVariables(Node node){
            foreach(var c in node) {
                var localVGST = FGST[currentFunc].refLST;
                string varName = c.AnchorToken.Lexeme;
                if (!localVGST.Contains(varName)) {
                    localVGST.Add(varName);
                }
                else {
                    throw new SemanticError($"I found '{varName}' as a variable name more than once. How am I supposed to tell them apart? Did you consider that?", c.AnchorToken);
                }   
            }
        }
    }
}
