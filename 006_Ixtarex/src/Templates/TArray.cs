using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Templates
{
    /// <summary>
    /// An ordered list of nodes named by their index. An array is a value as a whole: a derived
    /// template that holds one replaces its base's.
    /// </summary>
    public class TArray : TNode
    {
        readonly List<TNode> items = new List<TNode>();

        public TArray()
        {
        }

        public TArray(TName name, params TNode[] items)
        {
            Name = name;
            foreach (var item in items)
                Add(item, true);
        }

        /// <summary>
        /// Appends the node under the next index name; the flag is the one TObject.Add takes and
        /// changes nothing here, an index being always new.
        /// </summary>
        public void Add(TNode node, bool overwrite)
        {
            node.Name = TName.IndexName(items.Count.ToString());
            node.Parent = this;
            items.Add(node);
        }

        public override TNode Node(TName name)
        {
            int index;
            if (name.Type != TNameType.Index || !int.TryParse(name.Name, out index) || index < 0 || index >= items.Count)
                return null;
            return items[index];
        }

        public override IEnumerable<TNode> Nodes()
        {
            return items;
        }

        public override TNode Copy()
        {
            return CopyHeader(new TArray(Name, items.Select(i => i.Copy()).ToArray()));
        }
    }
}
