/*
 * Identifies a child in a template tree by a string plus a kind, so a member called "0" and the
 * array position 0 stay distinct keys. Equality, hashing and display all take the kind into
 * account.
 */
using System;

namespace Ixtarex.Templates
{
    public enum TNameType
    {
        Name,
        /// <summary>
        /// The position of an item in an array ("0", "1", ...).
        /// </summary>
        Index,
    }

    /// <summary>
    /// The name of a node in a template tree: a plain name or an array index.
    /// </summary>
    public struct TName : IEquatable<TName>
    {
        public TName(string name, TNameType type = TNameType.Name)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public TNameType Type { get; }

        public static TName IndexName(string index)
        {
            return new TName(index, TNameType.Index);
        }

        /// <summary>
        /// A bare string always converts to the Name kind, so "0" compared with IndexName("0") is
        /// unequal.
        /// </summary>
        public static implicit operator TName(string name)
        {
            return new TName(name);
        }

        public bool Equals(TName other)
        {
            // Names compare ordinally, case included, and a null Name equals only another null of
            // the same kind.
            return Type == other.Type && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is TName && Equals((TName)obj);
        }

        public override int GetHashCode()
        {
            return (Name == null ? 0 : Name.GetHashCode()) ^ (int)Type;
        }

        public static bool operator ==(TName a, TName b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TName a, TName b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // An index prints as "[2]", the form that ResolveReferences in TemplateContext splits
            // back into an index name.
            return Type == TNameType.Index ? "[" + Name + "]" : Name;
        }
    }
}
