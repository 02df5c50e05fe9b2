using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A node of a sequence. It declares its ports (connections) and properties in its
    /// constructor; the loader then sets the properties a file gives and links the ports.
    /// </summary>
    public abstract partial class Block
    {
        readonly List<Connection> connections = new List<Connection>();
        readonly Dictionary<string, Action<string>> sequenceProperties = new Dictionary<string, Action<string>>();

        /// <summary>
        /// The id the file gives the block.
        /// </summary>
        public string Id { get; internal set; }

        public string Text { get; set; }

        internal bool Breakpoint { get; set; }

        public event EventHandler Changed;

        /// <summary>
        /// Port types, optional and visible describe the block to an editor; running does not
        /// check them.
        /// </summary>
        protected Connection AddParameter(string name, Type type, bool optional)
        {
            return Add(new Connection(this, name, ConnectionKind.Parameter));
        }

        protected Connection AddResult(string name, Type type)
        {
            return Add(new Connection(this, name, ConnectionKind.Result));
        }

        protected SequenceProperty<T> AddProperty<T>(string name, bool visible)
        {
            var property = new SequenceProperty<T>();
            sequenceProperties[name] = text => property.Set((T)Convert(text, typeof(T)));
            return property;
        }

        private protected Connection Add(Connection connection)
        {
            connections.Add(connection);
            return connection;
        }

        protected void RemoveConnection(Connection connection)
        {
            connections.Remove(connection);
        }

        internal Connection GetConnection(string name)
        {
            return connections.Find(c => c.Name == name);
        }

        /// <summary>
        /// Sets a property added with AddProperty, else a public property marked [BlockProperty].
        /// </summary>
        internal void SetProperty(string name, string text)
        {
            Action<string> set;
            if (sequenceProperties.TryGetValue(name, out set))
            {
                set(text);
                return;
            }
            PropertyInfo property = GetType().GetProperty(name);
            if (property == null || !property.CanWrite || !property.IsDefined(typeof(BlockPropertyAttribute), true))
                throw new SequenceException(this, "no property " + name);
            property.SetValue(this, Convert(text, property.PropertyType));
        }

        static object Convert(string text, Type type)
        {
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        /// <summary>
        /// Called once after loading, when the block's properties are set.
        /// </summary>
        public virtual void Init()
        {
        }

        /// <summary>
        /// Called when a context starts running the sequence.
        /// </summary>
        public virtual void Init(IScriptContext context)
        {
        }

        /// <summary>
        /// Called when a context stops; drops the values the block's ports hold for it.
        /// </summary>
        public virtual void OnStop(IScriptContext context)
        {
            if (context != null)
            {
                foreach (var connection in connections)
                    connection.Forget(context);
            }
        }

        internal void ForgetAll()
        {
            foreach (var connection in connections)
                connection.Forget(null);
        }

        protected virtual void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }
}
