using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Cached lookups by name: block types by their [SequenceBlock] name, over every loaded
    /// assembly, and events of scriptable types. ClearAllCaches makes the next lookup look again,
    /// so assemblies loaded since are seen.
    /// </summary>
    public class SequenceReflection
    {
        public static SequenceReflection Instance { get; } = new SequenceReflection();

        readonly object gate = new object();
        Dictionary<string, Type> blockTypes;
        readonly ConcurrentDictionary<KeyValuePair<Type, string>, EventInfo> events = new ConcurrentDictionary<KeyValuePair<Type, string>, EventInfo>();

        public Type GetBlockType(string name)
        {
            Type type;
            lock (gate)
            {
                if (blockTypes == null)
                    blockTypes = FindBlockTypes();
                blockTypes.TryGetValue(name, out type);
            }
            return type;
        }

        static Dictionary<string, Type> FindBlockTypes()
        {
            var found = new Dictionary<string, Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types;
                }
                foreach (var type in types)
                {
                    var attribute = type == null ? null : type.GetCustomAttribute<SequenceBlockAttribute>();
                    if (attribute != null && !type.IsAbstract && typeof(Block).IsAssignableFrom(type))
                        found.TryAdd(attribute.Name, type);
                }
            }
            return found;
        }

        /// <summary>
        /// The public event of that name, if it is [Scriptable] or <paramref name="anyEvent"/> is set.
        /// </summary>
        public EventInfo GetEvent(Type type, string name, bool anyEvent)
        {
            EventInfo info = events.GetOrAdd(new KeyValuePair<Type, string>(type, name), key => key.Key.GetEvent(key.Value));
            return info != null && (anyEvent || info.IsDefined(typeof(ScriptableAttribute), true)) ? info : null;
        }

        public void ClearAllCaches()
        {
            lock (gate)
                blockTypes = null;
            events.Clear();
        }
    }
}
