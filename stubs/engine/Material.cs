// Stand-in for the renderer's material: the render states, technique, technique modifiers and
// shader parameters a material holds, kept in managed memory under a handle. Handles that native
// code hands back (a mesh's materials) get their state the first time they are wrapped. Nothing
// is drawn.
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public enum DefaultMaterialType { Color }
    public enum BlendMode { Normal }
    public enum CullMode { }
    public enum CompareFunction { }
    public enum PolygonMode { }

    public interface IMaterialParameter
    {
        bool IsValid { get; }
        Vector4 GetVector4();
        void SetValue(float value);
        void SetValue(int value);
        void SetValue(Vector2 value);
        void SetValue(Vector3 value);
        void SetValue(Vector4 value);
        void SetValue(Color value);
        void SetValue(Color32 value);
        void SetValue(Texture value);
    }

    public class Material : IDisposable
    {
        class State
        {
            public string Name, Technique;
            public BlendMode BlendMode;
            public CullMode CullMode;
            public bool DepthTestEnabled = true, DepthWriteEnabled = true;
            public CompareFunction DepthFunction;
            public PolygonMode PolygonMode;
            public Dictionary<string, object> Parameters = new Dictionary<string, object>();
            public Dictionary<string, TechniqueModifier> Modifiers = new Dictionary<string, TechniqueModifier>();
        }

        static readonly Dictionary<IntPtr, State> states = new Dictionary<IntPtr, State>();
        static readonly Dictionary<string, object> globalParameters = new Dictionary<string, object>();
        static long lastHandle = 0x10000000;

        readonly State state;
        readonly bool owned;
        event Action dataChanged;

        public IntPtr Handle { get; private set; }

        Material(IntPtr handle, State state, bool owned)
        {
            Handle = handle;
            this.state = state;
            this.owned = owned;
        }

        static Material Create(State state)
        {
            var handle = new IntPtr(++lastHandle);
            lock (states)
                states[handle] = state;
            return new Material(handle, state, true);
        }

        public static Material FromFile(string fileName, string technique = "")
        {
            return Create(new State { Name = fileName, Technique = technique });
        }

        public static Material CreateDefault(DefaultMaterialType type)
        {
            return Create(new State { Name = type.ToString(), Technique = "" });
        }

        /// <summary>
        /// Wraps a handle; wrappers of one handle share its state. Only an owning wrapper forgets
        /// the state when disposed.
        /// </summary>
        public static Material FromHandle(IntPtr handle, bool owned = false)
        {
            if (handle == IntPtr.Zero)
                return null;
            State state;
            lock (states)
                if (!states.TryGetValue(handle, out state))
                    states[handle] = state = new State();
            return new Material(handle, state, owned);
        }

        public static IMaterialParameter GetGlobalParameter(string name)
        {
            return new Parameter(globalParameters, name);
        }

        public string Name { get { return state.Name; } }
        public string CurrentTechnique { get { return state.Technique; } set { state.Technique = value; } }
        public BlendMode BlendMode { get { return state.BlendMode; } set { state.BlendMode = value; } }
        public CullMode CullMode { get { return state.CullMode; } set { state.CullMode = value; } }
        public bool DepthTestEnabled { get { return state.DepthTestEnabled; } set { state.DepthTestEnabled = value; } }
        public bool DepthWriteEnabled { get { return state.DepthWriteEnabled; } set { state.DepthWriteEnabled = value; } }
        public CompareFunction DepthFunction { get { return state.DepthFunction; } set { state.DepthFunction = value; } }
        public PolygonMode PolygonMode { get { return state.PolygonMode; } set { state.PolygonMode = value; } }

        public IMaterialParameter GetParameter(string name)
        {
            return new Parameter(state.Parameters, name);
        }

        public ModifierList TechniqueModifiers { get { return new ModifierList(state.Modifiers); } }

        /// <summary>
        /// Takes the other material's parameter values; render states and technique stay.
        /// </summary>
        public void CopyFrom(Material other)
        {
            foreach (var p in other.state.Parameters)
                state.Parameters[p.Key] = p.Value;
        }

        public Material Clone(bool copyParameters)
        {
            var clone = Create(new State {
                Name = state.Name, Technique = state.Technique, BlendMode = state.BlendMode, CullMode = state.CullMode,
                DepthTestEnabled = state.DepthTestEnabled, DepthWriteEnabled = state.DepthWriteEnabled,
                DepthFunction = state.DepthFunction, PolygonMode = state.PolygonMode });
            if (copyParameters)
                clone.CopyFrom(this);
            return clone;
        }

        /// <summary>
        /// Raised when the file this material was loaded from changes on disk.
        /// </summary>
        public event Action DataChanged
        {
            add {
                if (dataChanged == null)
                    GameApplication.Instance.DataChanged += Application_DataChanged;
                dataChanged += value;
            }
            remove {
                dataChanged -= value;
                if (dataChanged == null)
                    GameApplication.Instance.DataChanged -= Application_DataChanged;
            }
        }

        void Application_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
        {
            if (string.Equals(e.FilePath, state.Name, StringComparison.OrdinalIgnoreCase))
                dataChanged?.Invoke();
        }

        public void Dispose()
        {
            if (dataChanged != null)
                GameApplication.Instance.DataChanged -= Application_DataChanged;
            dataChanged = null;
            if (owned)
                lock (states)
                    states.Remove(Handle);
            Handle = IntPtr.Zero;
        }

        public class TechniqueModifier
        {
            public bool Enabled { get; set; }
        }

        public struct ModifierList
        {
            readonly Dictionary<string, TechniqueModifier> modifiers;

            internal ModifierList(Dictionary<string, TechniqueModifier> modifiers) { this.modifiers = modifiers; }

            public TechniqueModifier this[string name]
            {
                get {
                    TechniqueModifier modifier;
                    if (!modifiers.TryGetValue(name, out modifier))
                        modifiers[name] = modifier = new TechniqueModifier();
                    return modifier;
                }
            }
        }

        /// <summary>
        /// A named value of a material (or of the global set); valid once a value is set.
        /// </summary>
        class Parameter : IMaterialParameter
        {
            readonly Dictionary<string, object> values;
            readonly string name;

            public Parameter(Dictionary<string, object> values, string name)
            {
                this.values = values;
                this.name = name;
            }

            public bool IsValid { get { lock (values) return values.ContainsKey(name); } }

            public Vector4 GetVector4()
            {
                object value;
                lock (values)
                    values.TryGetValue(name, out value);
                // Like the renderer's vector registers, smaller values fill the first components.
                if (value is Vector4) return (Vector4)value;
                if (value is Vector3) { var v = (Vector3)value; return new Vector4(v.X, v.Y, v.Z, 0); }
                if (value is float || value is int) return new Vector4(Convert.ToSingle(value), 0, 0, 0);
                if (value is Color) { var c = (Color)value; return new Vector4(c.R, c.G, c.B, c.A); }
                throw new InvalidOperationException(string.Format("Parameter '{0}' holds no vector.", name));
            }

            void Set(object value) { lock (values) values[name] = value; }

            public void SetValue(float value) { Set(value); }
            public void SetValue(int value) { Set(value); }
            public void SetValue(Vector2 value) { Set(value); }
            public void SetValue(Vector3 value) { Set(value); }
            public void SetValue(Vector4 value) { Set(value); }
            public void SetValue(Color value) { Set(value); }
            public void SetValue(Color32 value) { Set((Color)value); }
            public void SetValue(Texture value) { Set(value); }
        }
    }
}
