/*
 * Converts between live objects and template trees, in both directions. Public entry points wrap
 * their work in Run, whose outermost call fixes Root and Options and, only after the whole body
 * succeeds, sets each collected reference on its target. Each object gets a converter: its own, a
 * registered one, or a DefaultConverter. While children are built, the parent sits on a stack that
 * converters read through PeekInstance. Types, members and references that cannot be resolved go
 * to the error handler, or throw when there is none.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Templates
{
    /// <summary>
    /// One conversion between objects and templates: named values for the converters, the stack
    /// of objects being built, the converters and error handler in use, and the references left
    /// to set once the whole tree is built.
    /// </summary>
    public class TemplateContext
    {
        /// <summary>
        /// Shared by every context and thread, it caches each looked-up type name, a null result
        /// included, so a name not found once stays unresolved for the process.
        /// </summary>
        static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();

        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Stack<object> instances = new Stack<object>();
        readonly List<ITemplateConverter> converters;
        readonly ITemplateErrorHandler errorHandler;
        /// <summary>
        /// Each entry pairs a setter with a slash path from Root. Entries are added during
        /// building, then applied and cleared by the outermost Run.
        /// </summary>
        readonly List<Tuple<Action<object>, string>> references = new List<Tuple<Action<object>, string>>();
        /// <summary>
        /// The instance that ApplyToExisting hands to its converter; TakeExisting empties it, so
        /// only the first converter to ask reuses it.
        /// </summary>
        object existing;
        /// <summary>
        /// Counts the open Run calls; only the call that raises it from zero sets Root and Options
        /// and resolves references.
        /// </summary>
        int depth;

        internal ApplyOptions Options;
        /// <summary>
        /// Objects linked to a template give only the values they override.
        /// </summary>
        internal bool OverridesOnly;
        /// <summary>
        /// The object references are relative to.
        /// </summary>
        internal object Root;

        /// <summary>
        /// With useDefaultConverters, the converters and error handler are those registered in
        /// TemplateManager.Default; without, objects convert by reflection alone and errors throw.
        /// </summary>
        public TemplateContext(bool useDefaultConverters)
        {
            // The registered converters are copied into a new list, so later changes to
            // TemplateManager.Default's list do not reach this context.
            converters = useDefaultConverters ? TemplateManager.Default.Converters.ToList() : new List<ITemplateConverter>();
            errorHandler = useDefaultConverters ? TemplateManager.Default.ErrorHandler : null;
        }

        public object this[string key]
        {
            get
            {
                object value;
                values.TryGetValue(key, out value);
                return value;
            }
            set { values[key] = value; }
        }

        /// <summary>
        /// The object whose children are being built, or null at the top.
        /// </summary>
        public object PeekInstance()
        {
            return instances.Count == 0 ? null : instances.Peek();
        }

        internal object Run(object root, ApplyOptions options, Func<object> body)
        {
            // Nested runs, such as a converter calling back in, leave the outer Root and Options
            // in place.
            var outermost = depth++ == 0;
            if (outermost)
            {
                Root = root;
                Options = options;
            }
            try
            {
                var result = body();
                // References are resolved only when the body returns; if it throws, the finally
                // block drops them unresolved.
                if (outermost)
                    ResolveReferences();
                return result;
            }
            finally
            {
                depth--;
                if (outermost)
                {
                    references.Clear();
                    Root = null;
                }
            }
        }

        internal ITemplateConverter ConverterTo(object instance)
        {
            // Precedence is the object's own converter, then the first registered one that accepts
            // it, then reflection through DefaultConverter.
            return (instance as ITemplatable)?.TemplateConverter
                ?? converters.FirstOrDefault(c => c.CanConvertToTemplate(instance))
                ?? new DefaultConverter(instance.GetType());
        }

        ITemplateConverter ConverterFrom(Type type, TNode node)
        {
            return converters.FirstOrDefault(c => c.CanConvertFromTemplate(type, node));
        }

        /// <summary>
        /// Builds an object of the node's type, which must be one of the expected type.
        /// </summary>
        internal object ToObject(TNode node, Type expected)
        {
            var type = expected;
            // A type named on the node, declared or inherited from its base, overrides the
            // expected type; for example, expected ITemplatable with an ExtendedType naming a
            // concrete class builds that class.
            var typeName = (node as TObject)?.ExtendedType;
            if (typeName != null)
                type = types.GetOrAdd(typeName, FindType);
            // A type that cannot be found, does not fit the expected one, or cannot be
            // instantiated is reported; with an error handler that does not throw, the result is
            // null.
            if (type == null || !expected.IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                NodeTypeNotFound(node);
                return null;
            }
            return (ConverterFrom(type, node) ?? new DefaultConverter(type)).ConvertFromTemplate(type, node, this);
        }

        internal object ToChildObject(object parent, TNode node)
        {
            // The parent stays on top of the stack while the child builds, and the finally pops it
            // even when building throws.
            instances.Push(parent);
            try
            {
                return ToObject(node, typeof(ITemplatable));
            }
            finally
            {
                instances.Pop();
            }
        }

        internal void ApplyToExisting(object instance, TNode node)
        {
            var type = instance.GetType();
            // Held only for this call: the finally clears it so a later, unrelated conversion does
            // not pick up this instance.
            existing = instance;
            try
            {
                ((instance as ITemplatable)?.TemplateConverter ?? ConverterFrom(type, node) ?? new DefaultConverter(type)).ConvertFromTemplate(type, node, this);
            }
            finally
            {
                existing = null;
            }
        }

        internal void ApplyToChild(object parent, object child, TNode node)
        {
            instances.Push(parent);
            try
            {
                ApplyToExisting(child, node);
            }
            finally
            {
                instances.Pop();
            }
        }

        /// <summary>
        /// The object a template is being applied to, once; null when a new one is to be made.
        /// </summary>
        internal object TakeExisting()
        {
            var instance = existing;
            existing = null;
            return instance;
        }

        internal TNode ToTemplate(ITemplatable instance)
        {
            var node = ConverterTo(instance).ConvertToTemplate(instance, this);
            // Only when saving the overrides of a linked object is its node given, as base, the
            // root template it finally comes from, so the node need hold only what differs.
            if (OverridesOnly && instance.Template != null && node is TObject)
            {
                var declaring = instance.GetDeclaringTemplate();
                if (declaring != null && declaring.IsRoot)
                    node.DeclaredBase = declaring;
            }
            return node;
        }

        internal TNode ToNode(object value)
        {
            if (value == null)
                return new TValue(null);
            // An ITemplatable is written as a path to it, through Reference, instead of as its
            // contents.
            if (value is ITemplatable)
                return Reference((ITemplatable)value);
            var converter = converters.FirstOrDefault(c => c.CanConvertToTemplate(value));
            if (converter != null)
                return converter.ConvertToTemplate(value, this);
            var type = value.GetType();
            // Strings are tested here, before the IEnumerable case below, so they stay single
            // values rather than lists of characters.
            if (value is string || value is decimal || type.IsPrimitive || type.IsEnum)
                return new TValue(value);
            if (value is IDictionary)
            {
                var tobject = new TObject();
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    var node = ToNode(entry.Value);
                    // Keys become strings in the invariant culture; two keys with the same text
                    // leave the later value, since Add overwrites.
                    node.Name = Convert.ToString(entry.Key, CultureInfo.InvariantCulture);
                    tobject.Add(node, true);
                }
                return tobject;
            }
            if (value is IEnumerable)
            {
                var tarray = new TArray();
                foreach (var item in (IEnumerable)value)
                    tarray.Add(ToNode(item), true);
                return tarray;
            }
            return new DefaultConverter(type).ConvertToTemplate(value, this);
        }

        internal object FromNode(TNode node, Type type)
        {
            if (node == null)
                return null;
            var converter = ConverterFrom(type, node);
            if (converter != null)
                return converter.ConvertFromTemplate(type, node, this);
            if (node is TValue)
                return ((TValue)node).GetValue(type);
            if (node is TArray)
            {
                // The item type comes from the array element or the first generic argument, else
                // object. An array is first filled as a List of that type and copied at the end;
                // for example, int[] fills a List<int>, then a new int[] of its count.
                var itemType = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
                var list = (IList)Activator.CreateInstance(type.IsArray ? typeof(List<>).MakeGenericType(itemType) : type);
                var items = node.Nodes().ToList();
                foreach (var item in items)
                    list.Add(IsReference(item) ? null : FromNode(item, itemType));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(itemType, list.Count);
                    list.CopyTo(array, 0);
                    list = array;
                }
                // A reference item is set in its place once the whole tree is built.
                for (var index = 0; index < items.Count; index++)
                {
                    // The loop index is copied so each setter closes over its own slot.
                    var at = index;
                    if (IsReference(items[at]))
                        AddReference(target => list[at] = target, (string)((TValue)items[at]).Value);
                }
                return list;
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(type);
                var valueType = type.IsGenericType ? type.GetGenericArguments()[1] : typeof(object);
                // Enumerating the node goes through its GetEnumerator, which for a TObject
                // includes inherited children; each key is the child's bare name, without index
                // brackets.
                foreach (var item in node)
                    dictionary[item.Name.Name] = FromNode(item, valueType);
                return dictionary;
            }
            return ToObject(node, type);
        }

        static bool IsReference(TNode node)
        {
            return (node as TValue)?.IsReference == true;
        }

        /// <summary>
        /// A reference to an object of the tree: the names of the children leading to it from Root.
        /// </summary>
        TNode Reference(ITemplatable target)
        {
            var names = new List<string>();
            // Walks up from the target to Root, putting in front at each step the parent's child
            // name that holds the current object; for example, Root holding child "a", which holds
            // "b", gives "a/b". Reaching an object with no parent first is reported and written as
            // a null value.
            for (var current = target; current != Root; current = current.GetTemplateParent())
            {
                var parent = current?.GetTemplateParent();
                if (parent == null)
                {
                    ReferenceNotFound(target.ToString());
                    return new TValue(null);
                }
                names.Insert(0, parent.GetTemplateChildren().First(n => parent.GetTemplateChild(n) == current));
            }
            return new TValue(string.Join("/", names)) { IsReference = true };
        }

        internal void AddReference(object instance, FieldOrPropertyInfo member, string path)
        {
            AddReference(target => member.SetValue(instance, target), path);
        }

        void AddReference(Action<object> set, string path)
        {
            // Without ResolveReferences in Options the reference is dropped, and the slot or
            // member keeps what it was given.
            if ((Options & ApplyOptions.ResolveReferences) != 0)
                references.Add(Tuple.Create(set, path));
        }

        void ResolveReferences()
        {
            foreach (var reference in references)
            {
                var target = Root;
                // Empty parts from doubled or edge slashes are skipped; "items/[2]/x" steps
                // through the name items, the index 2 and the name x, each taken from the object
                // reached before.
                foreach (var part in reference.Item2.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var name = part.StartsWith("[") && part.EndsWith("]") ? TName.IndexName(part.Substring(1, part.Length - 2)) : (TName)part;
                    var converter = ConverterTo(target) as DefaultConverter ?? new DefaultConverter(target.GetType());
                    target = converter.GetNodeValue(target, name);
                    // A missing step stops the walk and reports the whole path, and the setter is
                    // not called.
                    if (target == null)
                        break;
                }
                if (target == null)
                    ReferenceNotFound(reference.Item2);
                else
                    reference.Item1(target);
            }
        }

        static Type FindType(string name)
        {
            // Tries Type.GetType first, then each loaded assembly in order, taking the first
            // match.
            return Type.GetType(name)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
        }

        internal void NodeTypeNotFound(TNode node)
        {
            // With no error handler each of these reports throws a TemplateException; with one,
            // the handler is told and the conversion goes on.
            if (errorHandler == null)
                throw new TemplateException("Template node type is unresolvable: " + node.Path);
            errorHandler.OnNodeTypeNotFound(node);
        }

        internal void PropertyNotFound(object instance, TName name)
        {
            if (errorHandler == null)
                throw new TemplateException("No member " + name + " on " + instance.GetType().Name);
            errorHandler.OnPropertyNotFound(instance, name);
        }

        void ReferenceNotFound(string path)
        {
            if (errorHandler == null)
                throw new TemplateException("Reference not found: " + path);
            errorHandler.OnReferenceNotFound(path);
        }
    }
}
