using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Templates
{
    /// <summary>
    /// A node of a template tree. A node inherits from its Base: the DeclaredBase it names, or else
    /// the node of the same name under its parent's base. What a node holds itself overrides what
    /// it inherits; the rest comes from the base.
    /// </summary>
    public abstract class TNode : IEnumerable<TNode>
    {
        /// <summary>
        /// The child value that names the layer a node and its descendants belong to.
        /// </summary>
        public static readonly TName LayerName = "$layer";

        TNode declaredBase;
        string sourceName;

        public TName Name { get; set; }

        public TNode Parent { get; internal set; }

        public bool IsRoot { get { return Parent == null; } }

        /// <summary>
        /// The file the node was read from; nodes inside a file answer their root's.
        /// </summary>
        public string SourceName
        {
            get { return sourceName ?? Parent?.SourceName; }
            set { sourceName = value; }
        }

        public string Path
        {
            get { return Parent == null ? Name.ToString() : string.IsNullOrEmpty(Parent.Path) ? Name.ToString() : Parent.Path + "/" + Name; }
        }

        /// <summary>
        /// Raised with the old and the new base when DeclaredBase changes.
        /// </summary>
        public event Action<TNode, TNode> BaseChanged;

        /// <summary>
        /// Raised on a root template with the old and the new template when the TemplateManager
        /// replaces it under its name.
        /// </summary>
        public event Action<TNode, TNode> ReferenceChanged;

        /// <summary>
        /// The type name of the object the node describes, declared or inherited; null for values.
        /// </summary>
        public virtual string ExtendedType
        {
            get { return null; }
        }

        public TNode DeclaredBase
        {
            get { return declaredBase; }
            set
            {
                if (declaredBase == value)
                    return;
                var old = declaredBase;
                declaredBase = value;
                BaseChanged?.Invoke(old, value);
            }
        }

        public TNode Base
        {
            get { return declaredBase ?? Parent?.Base?.Node(Name); }
        }

        /// <summary>
        /// This node or the nearest ancestor that declares a base, or null.
        /// </summary>
        public TNode DeclaringBase()
        {
            for (var node = this; node != null; node = node.Parent)
                if (node.declaredBase != null)
                    return node;
            return null;
        }

        /// <summary>
        /// The end of the base chain: the node everything here is finally declared by.
        /// </summary>
        public TNode LastBase()
        {
            var node = this;
            while (node.Base != null)
                node = node.Base;
            return node;
        }

        /// <summary>
        /// The child of the given name, its own or inherited, or null.
        /// </summary>
        public virtual TNode Node(TName name)
        {
            return null;
        }

        /// <summary>
        /// The children this node holds itself, without inherited ones.
        /// </summary>
        public virtual IEnumerable<TNode> Nodes()
        {
            return Enumerable.Empty<TNode>();
        }

        public IEnumerable<TNode> DescendantsAndSelf()
        {
            yield return this;
            foreach (var child in Nodes())
                foreach (var node in child.DescendantsAndSelf())
                    yield return node;
        }

        public abstract TNode Copy();

        /// <summary>
        /// Gives a copy this node's name, own source name and declared base.
        /// </summary>
        protected T CopyHeader<T>(T copy) where T : TNode
        {
            copy.Name = Name;
            copy.sourceName = sourceName;
            copy.declaredBase = declaredBase;
            return copy;
        }

        /// <summary>
        /// The children, own and inherited, in the base's order first.
        /// </summary>
        public virtual IEnumerator<TNode> GetEnumerator()
        {
            return Nodes().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void RaiseReferenceChanged(TNode newReference)
        {
            ReferenceChanged?.Invoke(this, newReference);
        }

        /// <summary>
        /// The layer of the node: its own $layer value or its parent's.
        /// </summary>
        internal string Layer
        {
            get
            {
                var own = Nodes().FirstOrDefault(n => n.Name == LayerName) as TValue;
                return own != null ? own.Value as string : Parent?.Layer;
            }
        }

        /// <summary>
        /// Copies this node's own part of the given layer (null: no layer), or returns null when
        /// nothing of it is in that layer. Ancestors of layered nodes are kept as bare containers.
        /// </summary>
        internal virtual TNode ExtractLayerNode(string layer)
        {
            return Layer == layer ? Copy() : null;
        }
    }
}
