/*
 * First semantic pass that fills a global function table, seeded with the built-in API functions
 * and their arities, and a global variable set from the program's top-level definitions. Calls
 * pass through dynamic dispatch, so the node's runtime type picks the Visit overload. Repeated
 * names raise SemanticError. Once main is confirmed to exist with no parameters, both tables go to
 * SecondPassVisitor.
 */
using System;
using System.Collections.Generic;

namespace Quetzal
{
    class FirstPassVisitor
    {
        public FirstPassVisitor()
        {
            FGST = new Dictionary<string, paramsFGST>();
            VGST = new HashSet<string>();
            // API names go in before any user definition, so a user function named like one, such
            // as "printi", is rejected as a duplicate.
            CreateAPIFuncions();
        }

        public IDictionary<string, paramsFGST> FGST { get; private set; }
        public HashSet<string> VGST { get; private set; }

        public void Visit(Program node)
        {
            // Only the first child, the definition list, is walked here.
            Visit((dynamic)node[0]);
            checkMainSemanticRules();

            //Luego de recorrer la primera vez, creamos un nuevo visitador para la segunda vez
            SecondPassVisitor v = new SecondPassVisitor(FGST, VGST);
            // The second pass runs only if the main checks above did not throw, and it receives
            // the whole program.
            v.Visit((dynamic)node);
        }

        //Reglas que deben ser sekected del programa principal
        public void checkMainSemanticRules()
        {
            //Si no hay una funcion llamada "main", hay un error
            if(!FGST.ContainsKey("main"))
                throw new SemanticError("There is no main function :)");

            paramsFGST main = FGST["main"];
            if(main.arity != 0)
                throw new SemanticError("Am I seeing argument in the 'main' function? That shouldn't be there :D");
        }

        public void Visit(DefList node){
            VisitChildren(node);
        }

        public void Visit(IdentifierList node){
            VisitChildren(node);
        }

        public void Visit(Identifier node){
            string s = node.AnchorToken.Lexeme;
            if(VGST.Contains(s))
                throw new SemanticError($"I found '{s}' as a variable name more than once. " +
                                        $"How am I supposed to tell them apart? Did you consider that?", node.AnchorToken);
            VGST.Add(s);
        }

        public void Visit(FunDef node){
            string s = node.AnchorToken.Lexeme;
            if(FGST.ContainsKey(s))
                throw new SemanticError($"I found '{s}' as a function name more than once. " +
                                        $"How am I supposed to tell them apart? Did you consider that?", node.AnchorToken);

            // The arity is the number of children of node[0][0], and 0 when node[0] has no
            // children; for example, two children under node[0][0] give arity 2.
            int arity = (node[0].ChildrenLength() > 0) ? node[0][0].ChildrenLength() : 0;
            // User functions get an empty set, while API entries store null, so readers of refLST
            // must handle null.
            FGST[s] = new paramsFGST(false, arity, new HashSet<string>());
        }

        public void VisitChildren(Node node){
            foreach(Node item in node){
                // A child type with no matching Visit overload fails at runtime in the dynamic
                // binder.
                Visit((dynamic) item);
            }
        }

        //Crea las diferentes funciones API
        public void CreateAPIFuncions(){

            Dictionary<string, int> APIFunctions = new Dictionary<string, int>() {
            {"printi", 1}, {"printc", 1}, {"prints", 1},
            {"println", 0}, {"readi", 0}, {"reads", 0},
            {"new", 1}, {"size", 1}, {"add", 2}, {"get", 2}, {"set", 3}
            };

            foreach(KeyValuePair<string, int> item in APIFunctions){
                APIFunctionHelper(item.Key, item.Value);
            }
        }

        //Esta funcion ayuda a crear cada funcion en para la API
        public void APIFunctionHelper(string name, int arity){
            FGST[name] = new paramsFGST(true, arity, null);
        }
    }

     //Esta clase ayuda a guardar informacion inicial de cada funcion
    class paramsFGST
    {
        public paramsFGST(bool isPrimary, int arity, HashSet<string> refLST)
        {
            this.isPrimary = isPrimary;
            this.arity = arity;
            this.refLST = refLST;
        }

        public bool isPrimary;
        public int arity;
        public HashSet<string> refLST { get; private set; }
    }

}
