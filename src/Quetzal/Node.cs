/*
 * Builds the syntax tree from nodes that keep their children in the order they were added, plus an
 * optional anchor token; node kinds differ only by subclass. The Parser fills nodes through Add,
 * and readers walk them with the indexer, by enumeration or with ChildrenLength. ToStringTree
 * applies ToString to every node in pre-order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Quetzal
{
    /// <summary>
    /// A node of the tree the Parser builds. The visitors dispatch on the runtime type, so each node
    /// kind is an empty subclass named after it.
    /// </summary>
    class Node : IEnumerable<Node>
    {
        private readonly IList<Node> children = new List<Node>();

        /// <summary>
        /// Zero-based over the children in the order they were added; an index outside
        /// 0..ChildrenLength()-1 throws from the underlying list.
        /// </summary>
        public Node this[int index] => children[index];

        /// <summary>
        /// Null on nodes built without a token, such as the list nodes, Program, and the Empty that
        /// stands in for a missing else.
        /// </summary>
        public Token AnchorToken { get; set; }

        public void Add(Node node)
        {
            children.Add(node);
        }

        public int ChildrenLength()
        {
            return children.Count;
        }

        public IEnumerator<Node> GetEnumerator()
        {
            return children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // An unanchored StmtList prints just "StmtList", while an anchored Assign prints
            // "Assign", a space, then the token's own text.
            return AnchorToken == null ? GetType().Name : $"{GetType().Name} {AnchorToken}";
        }

        /// <summary>
        /// One node a line, each child indented two spaces deeper than its parent.
        /// </summary>
        public string ToStringTree()
        {
            StringBuilder sb = new StringBuilder();
            TreeTraversal(this, "", sb);
            return sb.ToString();
        }

        private static void TreeTraversal(Node node, string indent, StringBuilder sb)
        {
            // Each line ends with a bare '\n' whatever the platform.
            sb.Append(indent).Append(node).Append('\n');
            foreach (Node child in node)
            {
                TreeTraversal(child, indent + "  ", sb);
            }
        }
    }

    class Program : Node { }
    class DefList : Node { }
    class IdentifierList : Node { }
    class Identifier : Node { }
    class FunDef : Node { }
    class ParamList : Node { }
    class VarDefList : Node { }
    class StmtList : Node { }
    class Assign : Node { }
    class Inc : Node { }
    class Dec : Node { }
    class StmtFunCall : Node { }
    class ExprFunCall : Node { }
    class If : Node { }
    class ElifList : Node { }
    class Elif : Node { }
    class Else : Node { }
    class Loop : Node { }
    class Break : Node { }
    class Return : Node { }
    class Empty : Node { }
    class ExpressionList : Node { }
    class Or : Node { }
    class And : Node { }
    class Not : Node { }
    class Equal : Node { }
    class NotEqual : Node { }
    class Less : Node { }
    class LessEqual : Node { }
    class Great : Node { }
    class GreatEqual : Node { }
    class Plus : Node { }
    class Substraction : Node { }
    class Multiplication : Node { }
    class Division : Node { }
    class Remainder : Node { }
    class Integer : Node { }
    /// <summary>
    /// Inside namespace Quetzal the names Char and String refer to these node classes, so code here
    /// that means the system types must write char, string or the System prefix.
    /// </summary>
    class Char : Node { }
    class String : Node { }
    class True : Node { }
    class False : Node { }
}
