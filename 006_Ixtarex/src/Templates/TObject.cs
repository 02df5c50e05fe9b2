using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtarex.Templates
{
    /// <summary>
    /// A node of named children: an object's members, child objects and components. Its type is
    /// DeclaredType, or else its base's (ExtendedType).
    /// </summary>
    public class TObject : TNode
    {
        readonly List<TNode> nodes = new List<TNode>();

        internal TemplateExtensions.LoadError LoadError;

        public TObject()
        {
        }

        public TObject(TName name)
        {
            Name = name;
        }

        public TObject(params TNode[] nodes)
        {
            foreach (var node in nodes)
                Add(node, true);
        }

        public string DeclaredType { get; set; }

        public override string ExtendedType
        {
            get { return DeclaredType ?? (Base as TObject)?.ExtendedType; }
        }

        /// <summary>
        /// Adds the node as a child; one of the same name is replaced when overwrite is set.
        /// </summary>
        public void Add(TNode node, bool overwrite)
        {
            var index = nodes.FindIndex(n => n.Name == node.Name);
            if (index >= 0 && !overwrite)
                throw new TemplateException("Duplicate node " + node.Name + " in " + Path);
            node.Parent = this;
            if (index >= 0)
                nodes[index] = node;
            else
                nodes.Add(node);
        }

        internal void Remove(TName name)
        {
            nodes.RemoveAll(n => n.Name == name);
        }

        public override TNode Node(TName name)
        {
            return nodes.FirstOrDefault(n => n.Name == name) ?? Base?.Node(name);
        }

        public override IEnumerable<TNode> Nodes()
        {
            return nodes;
        }

        public override IEnumerator<TNode> GetEnumerator()
        {
            var baseNode = Base;
            if (baseNode == null)
                return nodes.GetEnumerator();
            var inherited = baseNode.ToList();
            return inherited.Select(b => nodes.FirstOrDefault(n => n.Name == b.Name) ?? b)
                .Concat(nodes.Where(n => inherited.All(b => b.Name != n.Name)))
                .GetEnumerator();
        }

        public override TNode Copy()
        {
            var copy = CopyHeader(new TObject(nodes.Select(n => n.Copy()).ToArray()));
            copy.DeclaredType = DeclaredType;
            copy.LoadError = LoadError;
            return copy;
        }

        /// <summary>
        /// Merges a template over this one: its values replace these, its objects merge into the
        /// objects of the same name, and what this one alone holds stays.
        /// </summary>
        public void MergeWith(TObject other)
        {
            if (other.DeclaredType != null)
                DeclaredType = other.DeclaredType;
            if (other.DeclaredBase != null)
                DeclaredBase = other.DeclaredBase;
            foreach (var node in other.Nodes())
            {
                var own = nodes.FirstOrDefault(n => n.Name == node.Name) as TObject;
                if (own != null && node is TObject)
                    own.MergeWith((TObject)node);
                else
                    Add(node.Copy(), true);
            }
        }

        /// <summary>
        /// A copy of the part of this template that is in the given layer (null: in no layer), with
        /// the objects above it as bare containers; MergeWith puts the parts back together.
        /// </summary>
        public TNode ExtractLayer(string layer)
        {
            return ExtractLayerNode(layer) ?? new TObject(Name);
        }

        internal override TNode ExtractLayerNode(string layer)
        {
            var children = nodes.Select(n => n.ExtractLayerNode(layer)).Where(n => n != null).ToArray();
            if (Layer != layer)
                return children.Length == 0 ? null : new TObject(children) { Name = Name };
            var copy = CopyHeader(new TObject(children));
            copy.DeclaredType = DeclaredType;
            return copy;
        }

        /// <summary>
        /// Loads a template file through TemplateManager.Default, leaving out the listed layers.
        /// </summary>
        public static TObject FromFile(string path, IEnumerable<string> layers = null)
        {
            return TemplateManager.Default.Load(path, layers);
        }

        /// <summary>
        /// Reads a template from a stream; name is its file name, next to which its layer files are.
        /// </summary>
        public static TObject FromStream(Stream stream, string name, IEnumerable<string> layers = null)
        {
            using (var reader = new StreamReader(stream))
                return TemplateFormat.Read(reader, name, layers);
        }

        public static TObject FromObject(object instance)
        {
            var context = new TemplateContext(true);
            return (TObject)context.Run(instance, ApplyOptions.None, () => context.ConverterTo(instance).ConvertToTemplate(instance, context));
        }

        public T ToObject<T>(TemplateContext context = null)
        {
            context = context ?? new TemplateContext(true);
            return (T)context.Run(null, ApplyOptions.Default, () => context.ToObject(this, typeof(T)));
        }

        /// <summary>
        /// Applies this template's values, objects and components to an existing object.
        /// </summary>
        public void ApplyTo(object instance, ApplyOptions options = ApplyOptions.Default, TemplateContext ctx = null)
        {
            ctx = ctx ?? new TemplateContext(true);
            ctx["ExistingRoot"] = instance;
            ctx.Run(instance, options, () =>
            {
                ctx.ApplyToExisting(instance, this);
                return instance;
            });
        }

        public void Save(string path)
        {
            using (var writer = TemplateWriter.FromFile(path))
                writer.WriteDefaultTemplate(this, null);
        }

        public void Save(Stream stream, string fileName)
        {
            using (var writer = new TemplateWriter(new StreamWriter(stream, new System.Text.UTF8Encoding(false), 4096, true)))
                writer.WriteDefaultTemplate(this, null);
        }
    }
}
