/*
 * Provides the abstract base for components that live on a GameObject. Each instance takes its
 * owner from the top of a per-thread constructor stack, names itself after its type, and keeps its
 * lifecycle in a byte of status bits. The engine drives the lifecycle through the internal Invoke
 * methods. These check those bits, bracket the hooks in World Begin/End calls and dispatch through
 * the shared delegates in Events to the virtual On hooks. UpdateActive then recomputes the Active
 * bit from Created, Enabled and the owner's own activity. Property changes flow through NotifySet
 * or OnPropertyChanged into PropertyChanged and then Changed, and AwaitPredicate waits on that
 * stream. Static caches hold default names, parsed path queries and the fast-access token map,
 * while extensions, template overrides, routed handlers and the cancellation source are created
 * per instance on first use.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq.Expressions;
using Ixtarex.Util;
using Ixtarex.Logs;
using System.Threading;
using Ixtarex.Templates;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [FastAccess]
    [DebuggerDisplay("{Path}")]
    public abstract class Component : IGameNode, ITemplatable, IVolatileObject, IEngineFriendComponent, IRoutedEventNode, IFastAccess{
        /// <summary>
        /// Caches GetDefaultName results per runtime type for every thread, so the suffix check and
        /// substring run once per component type.
        /// </summary>
        static ConcurrentDictionary<Type, string> defaultNames = new ConcurrentDictionary<Type, string>();

        /// <summary>
        /// Each thread has its own stack, whose top the constructor reads as the owning GameObject.
        /// Code that creates a component must push the owner on the same thread before
        /// construction, and it can pop the owner afterwards. A component built inside another
        /// component's construction sees the innermost owner.
        /// </summary>
        internal static ThreadLocal<Stack<GameObject>> ConstructorOwnerStack = new ThreadLocal<Stack<GameObject>>(() => new Stack<GameObject>());

        /// <summary>
        /// Shared by all components and keyed by the raw path text. Unsupported paths are stored
        /// with a null query so the support check is not repeated.
        /// </summary>
        static ConcurrentDictionary<string, PathQuery> queryCache = new ConcurrentDictionary<string, PathQuery>();

        /// <summary>
        /// Stays null until the first SetExtension, so components that never use extensions carry
        /// no dictionary.
        /// </summary>
        private Dictionary<string, object> extensions;

        /// <summary>
        /// Backing delegate for the explicitly implemented IVolatileObject.ReferenceChanged event.
        /// </summary>
        private ValueChangedEventHandler<object> referenceChanged;

        private string name;

        internal int cachedIndex = -1;

        /// <summary>
        /// Order matters: the group table is built from the runtime type first, then the owner is
        /// read, so that SetName can ask that owner for a unique name. CanSave is set last, so
        /// every new component starts with its CanSave flag on.
        /// </summary>
        protected Component() {
            InitializeGroupTable();
            // Peek leaves the owner on the stack for its pusher to remove; an empty stack makes
            // Peek throw InvalidOperationException, so constructing a component with no pushed
            // owner fails here.
            GameObject = ConstructorOwnerStack.Value.Peek();
            // With renameDuplicate set, a second CameraComponent on the same owner receives
            // whatever GetUniqueName returns for Camera rather than reusing the exact name.
            SetName(GetDefaultName(GetType()), true);
            CanSave = true;
        }

        /// <summary>
        /// Gets the default name for a component type, which is the type name without a "Component" suffix.
        /// </summary>
        public static string GetDefaultName(Type type) {
            // The suffix test is ordinal and case sensitive. CameraComponent gives Camera, while
            // Cameracomponent and Transform are returned unchanged. The result is stored per type
            // and reused on later calls.
            return defaultNames.GetOrAdd(type, t => {
                string typeName = t.Name;
                if (typeName.EndsWith("Component", StringComparison.Ordinal)) {
                    typeName = typeName.Substring(0, typeName.Length - "Component".Length);
                }
                return typeName;
            });
        }

        #region Group Support

        private void InitializeGroupTable() {
            // Uses the runtime type, so the table matches the most derived class rather than
            // Component itself.
            GroupTable = ComponentGroupTable.FromType(GetType());
        }

        /// <summary>
        /// Gets the group-cached data provided by <see cref="ComponentGroup"/>.
        /// </summary>
        public ComponentGroupTable GroupTable { get; private set; }

        #endregion

        #region Logging

        /// <summary>
        /// Returns the runtime type's short name, so in a subclass this gives the subclass name,
        /// not Component.
        /// </summary>
        protected string GetCallerClass() {
            return GetType().Name;
        }

        /// <summary>
        /// The member argument is filled in at the call site. Calling GetCaller() inside an
        /// OnUpdate override returns OnUpdate.
        /// </summary>
        protected string GetCaller([CallerMemberName] string member = "") {
            return member;
        }

        /// <summary>
        /// Logs a generic message from the calling method.
        /// </summary>
        private void LogGeneric(
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0) {
        }

        /// <summary>
        /// Logs a generic message from the calling method.
        /// </summary>
        /// <param name="ex">The exception to report.</param>
        protected void LogGeneric(Exception ex,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0) {
            var info = $"{member}, {ex?.Message}";
        }

        /// <summary>
        /// Logs a generic message from the calling method.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="ex">An optional exception to report.</param>
        protected void LogGeneric(string message = null, Exception ex = null,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0) {
            if (string.IsNullOrEmpty(message)) {
                if (ex == null) {
                    LogGeneric(file, member, line);
                } else {
                    LogGeneric(ex, file, member, line);
                }
                return;
            }
            message = $"{member}, {message}";
        }

        internal static bool HandleConstructionException(GameObject gameObject, Type type, Exception exception) {
            return true;
        }

        /// <summary>
        /// Gets the <see cref="ComponentLog"/> object to use when logging.
        /// </summary>
        [PassCheckSum]
        public ComponentLog Log {
            get {
                // Created on first access and reused afterwards, so components that never log
                // allocate no ComponentLog.
                return log ?? (log = new ComponentLog(this));
            }
        }

        ComponentLog log;

        /// <summary>
        /// Each method forwards to the static Ixtarex.Log with the file, member and line captured
        /// at the caller's call site. Each passes the weak reference held in data as the context
        /// object, not the component itself.
        /// </summary>
        public class ComponentLog {
            /// <summary>
            /// Holding the VolatileReference strongly here keeps the target of the weak reference
            /// in data alive for as long as this log object exists.
            /// </summary>
            object dataRef;
            WeakReference data;

            /// <summary>
            /// Wraps the component in a VolatileReference and then in a WeakReference, so the log
            /// entries refer to the wrapper rather than to the component directly.
            /// </summary>
            public ComponentLog(Component component) {
                dataRef = VolatileReference.Create(component);
                data = new WeakReference(dataRef);
            }

            #region Custom Methods

            #region -Assert-
            /// <summary>
            /// With Conditional, calls to this and the other attributed methods are removed from
            /// calling code unless ENABLE_LOGGER is defined there, and their argument expressions
            /// are then not evaluated either.
            /// </summary>
            [Conditional("ENABLE_LOGGER")]
            public void Assert(bool test, string text = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                // Unlike the other methods, Assert passes null as the context, so assert entries
                // carry no reference to the component.
                Ixtarex.Log.Assert(test, text, null, file, member, line);
            }
            #endregion

            #region -Debug-
            [Conditional("ENABLE_LOGGER")]
            public void Debug(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Debug(message, category, data, exception, file, member, line);
            }

            /// <summary>
            /// When no category is given, the short name of T becomes the category:
            /// Debug&lt;World&gt;("x") logs under World, while an explicit category still wins.
            /// </summary>
            [Conditional("ENABLE_LOGGER")]
            public void Debug<T>(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Debug(message, category ?? typeof(T).Name, data, exception, file, member, line);
            }

            #endregion

            #region -Server-
            /// <summary>
            /// Server entries are written at LogLevel.Notice through the general Write call rather
            /// than a level-specific method.
            /// </summary>
            [Conditional("ENABLE_LOGGER")]
            public void Server(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Write(LogLevel.Notice, message, category, data, exception, file, member, line);
            }

            [Conditional("ENABLE_LOGGER")]
            public void Server<T>(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Write(LogLevel.Notice, message, category ?? typeof(T).Name, data, exception, file, member, line);
            }

            #endregion

            #region -Info-
            [Conditional("ENABLE_LOGGER")]
            public void Info(string message,
               string category = null,
               Exception exception = null,
               [CallerFilePath] string file = "",
               [CallerMemberName] string member = "",
               [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Info(message, category, data, exception, file, member, line);
            }

            [Conditional("ENABLE_LOGGER")]
            public void Info<T>(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Info(message, category ?? typeof(T).Name, data, exception, file, member, line);
            }
            #endregion

            #region -Warning-
            [Conditional("ENABLE_LOGGER")]
            public void Warning(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Warning(message, category, data, exception, file, member, line);
            }

            [Conditional("ENABLE_LOGGER")]
            public void Warning<T>(string message,
               string category = null,
               Exception exception = null,
               [CallerFilePath] string file = "",
               [CallerMemberName] string member = "",
               [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Warning(message, category ?? typeof(T).Name, data, exception, file, member, line);
            }

            #endregion

            #region -Error-

            [Conditional("ENABLE_LOGGER")]
            public void Error(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Error(message, category, data, exception, file, member, line);
            }

            [Conditional("ENABLE_LOGGER")]
            public void Error<T>(string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                Ixtarex.Log.Error(message, category ?? typeof(T).Name, data, exception, file, member, line);
            }

            /// <summary>
            /// ErrorWhen and the other When methods carry no Conditional attribute. They are
            /// compiled into every build, and the bool from Ixtarex.Log is always returned to the
            /// caller.
            /// </summary>
            public bool ErrorWhen(bool condition, string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                return Ixtarex.Log.ErrorWhen(condition, message, category, data, exception, file, member, line);
            }
            #endregion

            public bool WarningWhen(bool condition, string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                return Ixtarex.Log.WarningWhen(condition, message, category, data, exception, file, member, line);
            }
            public bool DebugWhen(bool condition, string message,
                string category = null,
                Exception exception = null,
                [CallerFilePath] string file = "",
                [CallerMemberName] string member = "",
                [CallerLineNumber] int line = 0) {
                return Ixtarex.Log.DebugWhen(condition, message, category, data, exception, file, member, line);
            }

            public bool InfoWhen(bool condition, string message,
               string category = null,
               Exception exception = null,
               [CallerFilePath] string file = "",
               [CallerMemberName] string member = "",
               [CallerLineNumber] int line = 0) {
                return Ixtarex.Log.InfoWhen(condition, message, category, data, exception, file, member, line);
            }

            #endregion
        }

        #endregion

        #region Exported Properties

        /// <summary>
        /// Gets or sets the name of this component. This name is not necessarily
        /// unique when being constructed.
        /// </summary>
        /// <remarks>
        /// Component names are case insensitive and are used by the engine to
        /// identify the owner of an object. If more than one owner uses the same
        /// name, they will collide.
        /// </remarks>
        /// <seealso cref="GameObject.GetComponent{T}(string)" />
        [NodeName, TemplateIgnore(true)]
        [Browsable(true)]
        [Category("000.Component")]
        public virtual string Name {
            get {
                return name;
            }
            set {
                // The comparison is ordinal, so changing only the case, Foo to foo, still counts
                // as a change and raises Changed. Assigning the same text does nothing.
                if (name != value) {
                    name = value;
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Goes through the virtual Name setter, so subclass overrides of Name also see names set
        /// here.
        /// </summary>
        public void SetName(string newName, bool renameDuplicate = false) {
            var parent = GameObject;
            // Uniqueness is only sought when asked for and when there is an owner; otherwise the
            // name is applied exactly as given.
            if (renameDuplicate && parent != null) {
                newName = parent.GetUniqueName(newName);
            }
            Name = newName;
        }

        GameObject IGameNode.ParentNode {
            // The owning GameObject is this node's parent in the game tree.
            get { return GameObject; }
        }

        [Browsable(false)]
        public GameObject GameObject {
            get;
            private set;
        }

        [PassCheckSum]
        public IEnumerable<GameObject> Parents {
            get {
                yield return GameObject;
                foreach (var parent in GameObject.Parents) {
                    yield return parent;
                }
            }
        }

        /// <summary>
        /// Attach and Detach hand this component to the owner's friend interface; the owner does
        /// the actual bookkeeping.
        /// </summary>
        void IEngineFriendComponent.Attach() {
            ((IEngineFriendObject)GameObject).AttachComponent(this);
        }

        void IEngineFriendComponent.Detach() {
            ((IEngineFriendObject)GameObject).DetachComponent(this);
        }

        public World World {
            get {
                // A component with no owner has no World, so this returns null instead of reaching
                // through a null GameObject.
                if (GameObject == null) {
                    return null;
                } else {
                    return GameObject.World;
                }
            }
        }

        [Category("000.Component")]
        public bool Enabled {
            get {
                return GetStatus(StatusFlags.Enabled);
            }
            set {
                if (GetStatus(StatusFlags.Enabled) != value) {
                    SetStatus(StatusFlags.Enabled, value);
                    UpdateActive();
                }
            }
        }

        /// <summary>
        /// IsLocked and IsEditorOnly ask the owner; the component keeps no lock or editor-only
        /// state of its own for these checks.
        /// </summary>
        public bool IsLocked() {
            return GameObject.IsLocked();
        }

        public bool IsEditorOnly() {
            return GameObject.IsEditorOnly();
        }

        #endregion

        /// <summary>
        /// Joins the owner's path and this name with a colon: an owner path P and a component named
        /// Camera give P:Camera. ToString and the debugger display both use it.
        /// </summary>
        [PassCheckSum]
        public string Path => GameObject.Path + ":" + Name;

        public override string ToString() {
            return Path;
        }

        /// <summary>
        /// A lock change on the owner is reported to listeners as an ordinary Changed notification.
        /// </summary>
        internal void OnLockedChanged() {

            OnChanged();
        }

        public bool IsGameSpecific {
            get {
                // Decided by ComponentAssemblies from the runtime type, not from anything stored
                // on the instance.
                return ComponentAssemblies.IsGameSpecific(GetType());
            }
        }

        #region Other Component Access

        /// <summary>
        /// GetComponent and GetComponents search the owner, not this component, so they find other
        /// components on the same GameObject.
        /// </summary>
        public T GetComponent<T>() where T : Component {
            return GameObject.GetComponent<T>();
        }

        public IEnumerable<T> GetComponents<T>() where T : Component {
            return GameObject.GetComponents<T>();
        }

        #endregion

        #region Extensions

        /// <summary>
        /// Sets an extension value. This value is not serialized or cloned.
        /// </summary>
        public void SetExtension(string key, object value) {
            if (extensions == null) {
                extensions = new Dictionary<string, object>();
            }
            // Overwrites any earlier value for the same key. A null key makes the dictionary throw
            // ArgumentNullException.
            extensions[key] = value;
        }

        /// <summary>
        /// Gets an extension value. Returns null if none was set.
        /// </summary>
        public object GetExtension(string key) {
            object value;
            // A key that was never set and a key set to null both return null, so callers cannot
            // tell these apart.
            if (extensions != null && extensions.TryGetValue(key, out value)) {
                return value;
            }
            return null;
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// Reached through Events.Start, which InvokeStart calls once per start after the component
        /// has been created. The other lifecycle hooks follow the same pattern through their
        /// matching Events delegate.
        /// </summary>
        public virtual void OnStart() {
        }

        public virtual void OnPostStart() {
        }

        public virtual void OnStop() {
        }

        protected virtual void OnCreate() {
        }

        protected virtual void OnDestroy() {
        }

        public virtual void OnActivate() {
        }

        public virtual void OnDeactivate() {
        }

        /// <summary>
        /// The per-frame and render hooks are marked CachedOverride. The three render hooks receive
        /// World.RenderInfo from the Events delegates.
        /// </summary>
        [CachedOverride]
        public virtual void OnEditorUpdate() {
        }

        [CachedOverride]
        public virtual void OnUpdate() {
        }

        [CachedOverride]
        public virtual void OnConstantUpdate() {
        }

        [CachedOverride]
        public virtual void OnPhysicsUpdate() {
        }

        [CachedOverride]
        public virtual void OnPostUpdate() {
        }

        [CachedOverride]
        public virtual void OnRender(RenderInfo renderInfo) {
        }

        [CachedOverride]
        public virtual void OnBefore3DRender(RenderInfo renderInfo) {
        }

        [CachedOverride]
        public virtual void OnAfter3DRender(RenderInfo renderInfo) {
        }

        #endregion

        #region Property Paths

        /// <summary>
        /// Parses each distinct path once across all components. A path whose query cannot go from
        /// Component to Property is stored as null, so later calls return null without parsing
        /// again.
        /// </summary>
        PathQuery GetPathQuery(string path) {
            PathQuery query;
            if (!queryCache.TryGetValue(path, out query)) {
                query = new PathQuery(path);
                if (!query.IsSupported(PathObjectType.Component, PathObjectType.Property)) {
                    query = null;
                }
                queryCache[path] = query;
            }
            return query;
        }

        /// <summary>
        /// Creates references to the properties matched by the given path, or null if the path is not supported.
        /// </summary>
        public PropertyReference[] CreatePropertyReferences(string path) {
            PathQuery query = GetPathQuery(path);
            if (query == null) {
                return null;
            }
            // Materialises the matches into an array at call time. A supported path that matches
            // nothing gives an empty array, while an unsupported path gives null.
            return query.FindProperties(this).ToArray();
        }

        #endregion

        #region Change Notification

        /// <summary>
        /// Name, Flags, activity changes, template overrides and property notifications all funnel
        /// through here to raise Changed.
        /// </summary>
        protected virtual void OnChanged() {
            if (Changed != null) {
                Changed(this, EventArgs.Empty);
            }
        }

        public event EventHandler Changed;

        public void CreateEditors() {
            // Runs the virtual OnQueryCreateEditors hook, which subclasses override to supply
            // their editors.
            OnQueryCreateEditors();
        }

        protected virtual void OnQueryCreateEditors() {
        }

        /// <summary>
        /// Implemented explicitly, so ReferenceChanged is only reachable through an IVolatileObject
        /// reference.
        /// </summary>
        event ValueChangedEventHandler<object> IVolatileObject.ReferenceChanged {
            add {
                referenceChanged += value;
            }
            remove {
                referenceChanged -= value;
            }
        }

        void IVolatileObject.OnReferenceChanged(object newReference) {
            if (referenceChanged != null) {
                // Raised with this component as both the sender and the event's source object,
                // together with the new reference.
                referenceChanged(this, new ValueChangedEventArgs<object>(this, newReference));
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Event IDs that can be received by components.
        /// </summary>
        public static class Events {
            /// <summary>
            /// One shared delegate per lifecycle step, each invoking the matching virtual hook on
            /// the component passed in. The Invoke methods call these rather than the hooks
            /// directly.
            /// </summary>
            public static readonly Action<Component> Create, Start, PostStart, Activate, Deactivate, Update, EditorUpdate, ConstantUpdate, PhysicsUpdate,
                                                     PostUpdate, Render, Before3DRender, After3DRender, Stop, Destroy;

            static Events() {
                Create = GetSafeAction((c) => {
                    c.OnCreate();
                }, ComponentEventType.Create);
                Start = GetSafeAction((c) => {
                    c.OnStart();
                }, ComponentEventType.Start);
                PostStart = GetSafeAction((c) => {
                    c.OnPostStart();
                }, ComponentEventType.PostStart);
                Activate = GetSafeAction((c) => {
                    c.OnActivate();
                }, ComponentEventType.Activate);
                Deactivate = GetSafeAction((c) => {
                    c.OnDeactivate();
                }, ComponentEventType.Deactivate);
                Update = GetSafeAction((c) => {
                    c.OnUpdate();
                }, ComponentEventType.Update);
                EditorUpdate = GetSafeAction((c) => {
                    c.OnEditorUpdate();
                }, ComponentEventType.EditorUpdate);
                ConstantUpdate = GetSafeAction((c) => {
                    c.OnConstantUpdate();
                }, ComponentEventType.ConstantUpdate);
                PhysicsUpdate = GetSafeAction((c) => {
                    c.OnPhysicsUpdate();
                }, ComponentEventType.PhysicsUpdate);
                PostUpdate = GetSafeAction((c) => {
                    c.OnPostUpdate();
                }, ComponentEventType.PostUpdate);
                Render = GetSafeAction((c) => {
                    // The render delegates read c.World.RenderInfo at call time, so they need a
                    // component whose owner belongs to a World.
                    c.OnRender(c.World.RenderInfo);
                }, ComponentEventType.Render);
                Before3DRender = GetSafeAction((c) => {
                    c.OnBefore3DRender(c.World.RenderInfo);
                }, ComponentEventType.Before3DRender);
                After3DRender = GetSafeAction((c) => {
                    c.OnAfter3DRender(c.World.RenderInfo);
                }, ComponentEventType.After3DRender);
                Stop = GetSafeAction((c) => {
                    c.OnStop();
                }, ComponentEventType.Stop);
                Destroy = GetSafeAction((c) => {
                    // Destroying handlers run before OnDestroy. If the CancellationToken was ever
                    // requested, its source is therefore already cancelled when OnDestroy runs.
                    if (c.Destroying != null) {
                        c.Destroying(c);
                    }
                    c.OnDestroy();
                }, ComponentEventType.Destroy);
            }

            static Action<Component> GetSafeAction(Action<Component> action, ComponentEventType eventType) {
                return action;
            }

            [DebuggerHidden]
            static void TryBreakBeforeEvent(Component component, ComponentEventType eventType) {
                if (DebugBeforeEvent != null) {
                    DebugBeforeEvent(component, eventType);
                }
            }

            /// <summary>
            /// Debug event called before a component event is triggered.
            /// </summary>
            public static event Action<Component, ComponentEventType> DebugBeforeEvent;
        }
        #endregion

        #region Components

        [Browsable(false)]
        [TemplateIgnore(false)]
        public FlagsType Flags {
            // Every change to flags goes through this setter, including SetFlag and the three bool
            // properties below. Each real change raises Changed.
            get { return flags; }
            set {
                if (flags != value) {
                    flags = value;
                    OnChanged();
                }
            }
        }

        public void SetFlag(FlagsType flag, bool value) {
            // Setting ORs the bit in, and clearing masks it out through byte arithmetic. With
            // Flags 0x6 (CanSave and UpdateOnLoad), clearing CanSave gives 0x6 & ~0x2 = 0x4.
            if (value) {
                Flags |= flag;
            } else {
                Flags = (FlagsType)((byte)Flags & ~(byte)flag);
            }
        }

        public bool GetFlag(FlagsType flag) {
            // With a combined mask the result is true if any of its bits is set: GetFlag(CanSave |
            // UpdateOnLoad) is true when either flag is on.
            return (Flags & flag) != 0;
        }

        /// <summary>
        /// Status changes do not raise Changed. Each call raises OnStatusChanged with the bits
        /// before and after, even when the bit already had that value, so OldFlags can equal
        /// NewFlags.
        /// </summary>
        public void SetStatus(StatusFlags flag, bool value) {
            StatusFlags oldFlags = status;
            if (value) {
                status |= flag;
            } else {
                // Clearing Active from 0x3 gives 0x3 & ~0x2 = 0x1, leaving Enabled set.
                status = (StatusFlags)((byte)status & ~(byte)flag);
            }
            if (OnStatusChanged != null) {
                OnStatusChanged(this, new StatusChangedArgs {
                    OldFlags = oldFlags,
                    NewFlags = status,
                });
            }
        }

        public bool GetStatus(StatusFlags flag) {
            return (status & flag) != 0;
        }

        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        public bool CanSave {
            // CanSave, UpdateOnLoad and UpdateOnPause are views over single FlagsType bits, so
            // setting them raises Changed through Flags when the bit actually flips.
            get {
                return GetFlag(FlagsType.CanSave);
            }
            set {
                SetFlag(FlagsType.CanSave, value);
            }
        }

        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        public bool UpdateOnLoad {
            get {
                return GetFlag(FlagsType.UpdateOnLoad);
            }
            set {
                SetFlag(FlagsType.UpdateOnLoad, value);
            }
        }

        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        public bool UpdateOnPause {
            get {
                return GetFlag(FlagsType.UpdateOnPause);
            }
            set {
                SetFlag(FlagsType.UpdateOnPause, value);
            }
        }

        /// <summary>
        /// flags holds the FlagsType bits behind CanSave, UpdateOnLoad and UpdateOnPause. status
        /// holds the lifecycle and activity bits and changes only through SetStatus.
        /// </summary>
        FlagsType flags;
        StatusFlags status;

        /// <summary>
        /// Internal flag values.
        /// </summary>
        [Flags]
        public enum FlagsType : byte {
            /// <summary>
            /// Each value is one bit of a byte. EditorOnly has no property in this class and is
            /// only reachable through SetFlag and GetFlag.
            /// </summary>
            EditorOnly = 0x1,
            CanSave = 0x2,
            UpdateOnLoad = 0x4,
            UpdateOnPause = 0x8,
        }

        /// <summary>
        /// Status flags that can be changed on a component.
        /// </summary>
        [Flags]
        public enum StatusFlags : byte {
            /// <summary>
            /// Enabled setting. <see cref="Enabled"/>
            /// </summary>
            Enabled = 0x1,
            /// <summary>
            /// Activation status. <see cref="Active"/>
            /// </summary>
            Active = 0x2,
            /// <summary>
            /// Start flag. <see cref="Started"/>
            /// </summary>
            Started = 0x4,
            /// <summary>
            /// Post start flag. <see cref="Started"/>
            /// </summary>
            PostStarted = 0x8,
            /// <summary>
            /// Create flag. <see cref="Created"/>
            /// </summary>
            Created = 0x10,
            /// <summary>
            /// Destroy flag. <see cref="Destroyed"/>
            /// </summary>
            Destroyed = 0x20,
        }

        /// <summary>
        /// Active is derived, never set directly: it is Created and Enabled and owner active. An
        /// enabled component on an active owner stays inactive until InvokeCreate sets Created, and
        /// then it becomes active. The owner's Active is only read when both local bits are set.
        /// </summary>
        internal void UpdateActive() {
            var lastActive = GetStatus(StatusFlags.Active);
            SetStatus(
                StatusFlags.Active,
                GetStatus(StatusFlags.Created)
                && GetStatus(StatusFlags.Enabled)
                && GameObject.Active
                );
            // Hooks fire only on a real transition. Calling UpdateActive again with nothing
            // changed raises OnStatusChanged but not Activate or Deactivate.
            if (lastActive != GetStatus(StatusFlags.Active)) {
                OnActiveChanged();
            }
        }

        /// <summary>
        /// Runs the Activate or Deactivate hook first, then tells the World, then raises Changed,
        /// so World and listeners see the hook's effects.
        /// </summary>
        void OnActiveChanged() {
            if (GetStatus(StatusFlags.Active)) {
                Events.Activate(this);
                World.OnComponentActiveChanged(this);
            } else {
                Events.Deactivate(this);
                World.OnComponentActiveChanged(this);
            }
            OnChanged();
        }

        internal void InvokeCreate() {
            // Runs at most once in a component's life: a destroyed component can never be created
            // again because Destroyed is never cleared.
            if (!GetStatus(StatusFlags.Created) && !GetStatus(StatusFlags.Destroyed)) {
                World.BeginCreate();
                // The finally ensures World.EndCreate runs even if OnCreate throws. In that case
                // the exception propagates before Created is set, so a later call can try again.
                try {
                    Events.Create(this);
                } finally {
                    World.EndCreate();
                }
                // Created is set only after OnCreate returns. UpdateActive then may fire
                // OnActivate, so activation always follows creation.
                SetStatus(StatusFlags.Created, true);
                UpdateActive();
            }
        }

        internal void InvokeDestroy() {
            // Requires a prior successful create; a component that was never created skips destroy
            // entirely and never gets Destroyed set.
            if (GetStatus(StatusFlags.Created) && !GetStatus(StatusFlags.Destroyed)) {
                World.BeginDestroy();
                try {
                    Events.Destroy(this);
                } finally {
                    World.EndDestroy();
                }
                // Created is cleared and Destroyed set after the hooks. This blocks further
                // InvokeCreate, InvokeStart and InvokePostStart calls.
                SetStatus(StatusFlags.Created, false);
                SetStatus(StatusFlags.Destroyed, true);
            }
        }

        internal void InvokeStart() {
            // Start needs Created and runs once until InvokeStop clears Started, after which it
            // may run again.
            if (!GetStatus(StatusFlags.Started) && GetStatus(StatusFlags.Created)) {
                World.BeginStart();
                try {
                    Events.Start(this);
                } finally {
                    World.EndStart();
                }
                SetStatus(StatusFlags.Started, true);
            }
        }

        internal void InvokePostStart() {
            // PostStart needs both Created and Started and runs once per start cycle, because
            // InvokeStop clears PostStarted as well.
            if (GetStatus(StatusFlags.Created) && GetStatus(StatusFlags.Started) && !GetStatus(StatusFlags.PostStarted)) {
                World.BeginPostStart();
                try {
                    Events.PostStart(this);
                } finally {
                    World.EndPostStart();
                }
                SetStatus(StatusFlags.PostStarted, true);
            }
        }

        internal void InvokeStop() {
            // Stop runs only for a started component and has no World Begin/End bracket. Clearing
            // both Started and PostStarted lets InvokeStart and InvokePostStart run again later.
            if (GetStatus(StatusFlags.Started)) {
                Events.Stop(this);
                SetStatus(StatusFlags.Started, false);
                SetStatus(StatusFlags.PostStarted, false);
            }
        }

        /// <summary>
        /// Carries the whole status byte before and after a SetStatus call. Old 0x1 and new 0x3
        /// give ActiveChanged true and EnableChanged false.
        /// </summary>
        public class StatusChangedArgs : EventArgs {
            public StatusFlags OldFlags { get; set; }
            public StatusFlags NewFlags { get; set; }

            public bool EnableChanged {
                get {
                    return WasEnabled != IsEnabled;
                }
            }
            public bool WasEnabled {
                get {
                    return (OldFlags & StatusFlags.Enabled) != 0;
                }
            }
            public bool IsEnabled {
                get {
                    return (NewFlags & StatusFlags.Enabled) != 0;
                }
            }

            public bool ActiveChanged {
                get {
                    return WasActive != IsActive;
                }
            }
            public bool WasActive {
                get {
                    return (OldFlags & StatusFlags.Active) != 0;
                }
            }
            public bool IsActive {
                get {
                    return (NewFlags & StatusFlags.Active) != 0;
                }
            }
        }

        /// <summary>
        /// Event called when component status changes.
        /// </summary>
        public event EventHandler<StatusChangedArgs> OnStatusChanged;

        /// <summary>
        /// Gets the activation state.
        /// </summary>
        [TemplateIgnore(true)]
        public bool Active {
            get {
                return GetStatus(StatusFlags.Active);
            }
        }

        /// <summary>
        /// Gets the create flag.
        /// </summary>
        [TemplateIgnore(true)]
        public bool Created {
            get {
                return GetStatus(StatusFlags.Created);
            }
        }

        /// <summary>
        /// Gets the started flag.
        /// </summary>
        public bool Started {
            get {
                return GetStatus(StatusFlags.Started);
            }
        }

        /// <summary>
        /// Gets the destroy flag.
        /// </summary>
        public bool Destroyed {
            get {
                return GetStatus(StatusFlags.Destroyed);
            }
        }

        #endregion

        #region Property Changed
        /// <summary>
        /// Represents a method that handles the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="sender">The method that raised the event.</param>
        /// <param name="propertyName">The name of the property that was changed.</param>
        public delegate void PropertyChangedDelegate(Component sender, string propertyName);
        /// <summary>
        /// Occurs when the value of a property is changed.
        /// </summary>
        public event PropertyChangedDelegate PropertyChanged;

        /// <summary>
        /// Triggers what is required when the calling property is changed.
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        protected void OnPropertChanged([CallerMemberName] string propertyName = null) {
            // The caller's member name is filled in, so calling this from a Speed setter reports
            // Speed.
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// <para>
        /// Triggers what is required when a property is changed.
        /// For internal use only.
        /// </para>

        /// <para>
        /// This typically sets the game object to be updated on save and invokes the PropertyChanged event.
        /// </para>
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        protected virtual void OnPropertyChanged(string propertyName) {
            // Subscribers to PropertyChanged run before Changed. AwaitPredicate relies on this
            // event to re-check its condition.
            PropertyChanged?.Invoke(this, propertyName);
            OnChanged();
        }

        /// <summary>
        /// <para>
        /// Sets and triggers what is required when a property is changed.
        /// For internal use only.
        /// </para>

        /// <para>
        /// This typically sets the game object to be updated on save and invokes the PropertyChanged event.
        /// </para>
        /// </summary>
        /// <typeparam name="T">The type of the property.</typeparam>
        /// <param name="field">The stored property value.</param>
        /// <param name="value">The new property value.</param>
        /// <param name="name">The name of the property that has changed.</param>
        /// <returns>True if the property has changed.</returns>
        protected bool NotifySet<T>(ref T field, T value, [CallerMemberName] string name = null) {
            // Uses the default equality comparer for T. With a field of 5 and a value of 5,
            // nothing is stored or raised and false is returned; with a value of 6, the field
            // becomes 6, notifications fire and true is returned.
            if (!EqualityComparer<T>.Default.Equals(value, field)) {
                field = value;
                OnPropertyChanged(name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// <para>
        /// Check the current value of a property against a specific condition.
        /// For internal use only.
        /// </para>
        /// </summary>
        /// <typeparam name="T">The type of the property.</typeparam>
        /// <param name="name">The name of the property that is checked.</param>
        /// <param name="predicate">The condition to check.</param>
        /// <returns>True if the property value satisfies the condition.</returns>
        private bool CheckPredicate<T>(string name, Func<T, bool> predicate) {
            // Looks the member up by reflection on every call, by exact name among public instance
            // and static fields and properties.
            var fieldInfo = MoreReflection.GetFieldOrProperty(GetType(), name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);

            if (fieldInfo == null) {
                throw new InvalidOperationException("Property doesn't exist");
            }

            // The member's declared type must give a T.
            if (!typeof(T).IsAssignableFrom(fieldInfo.FieldOrPropertyType)) {
                // T may be wider than the member type: T of object accepts any member, while T of
                // int against a long member throws here.
                throw new InvalidOperationException("Property doesn't have a matching type");
            }


            // Reads the current value on this instance and hands it to the predicate; exceptions
            // from the predicate propagate to the caller.
            var value = (T)fieldInfo.GetValue(this);
            return predicate(value);   
        }

        /// <summary>
        /// Completes when the named member satisfies the predicate. It returns at once if that is
        /// already so, and otherwise re-checks on each PropertyChanged notification for that name.
        /// A member changed without such a notification is never re-checked, so only cancellation
        /// ends the wait then.
        /// </summary>
        public async Task AwaitPredicate<T>(string name, Func<T, bool> predicate, CancellationToken ct) {
            // Check the predicate first
            if (CheckPredicate(name, predicate)) {
                return;
            }

            // The handler completes this task with true, and cancellation moves it to the canceled
            // state; TrySet calls make whichever happens second a no-op.
            var tcs = new TaskCompletionSource<bool>();

            // Register a delegate that checks when the property is changed
            PropertyChangedDelegate propertyChanged = (sender, propertyName) => {
                    // The name match is ordinal, so only notifications for exactly this member
                    // cause a re-check; other properties changing are ignored.
                    if (propertyName == name) {
                        if (CheckPredicate(name, predicate)) {
                            tcs.TrySetResult(true);
                        }
                    }
                };

            try {
                PropertyChanged += propertyChanged;

                // Cancellation makes the awaited task canceled, so the await throws an
                // OperationCanceledException. Disposing the registration at the end of the block
                // detaches the callback however the wait ends.
                using (ct.Register(() => tcs.TrySetCanceled())) {
                    await tcs.Task;
                    // Covers a predicate that completed the task while the token was also
                    // cancelled: cancellation still wins and throws.
                    ct.ThrowIfCancellationRequested();
                }
            } finally {
                // The handler is removed in every outcome, whether success, cancellation or an
                // exception, so no subscription outlives the wait.
                PropertyChanged -= propertyChanged;
            }
        }

        /// <summary>
        /// <para>Triggers what is required when a property is changed. For internal use only.</para>
        /// <para>This typically sets the game object to be updated on save.</para>
        /// </summary>
        /// <typeparam name="T">The type of the property.</typeparam>
        /// <param name="value">The new property value.</param>
        /// <param name="name">The name of the property that has changed.</param>
        protected void Notify<T>(T value, [CallerMemberName] string name = null) {
            OnPropertyChanged(name);
        }
        #endregion

        #region Handling of Events

        /// <summary>
        /// Created only when GetRoutedEventNodeHandlers is asked with create set, so components
        /// without routed handlers keep it null.
        /// </summary>
        RoutedEventNodeHandlers handlers;
        /// <summary>
        /// Routed events travel from this component to its owning GameObject.
        /// </summary>
        IRoutedEventNode IRoutedEventNode.Parent { get { return GameObject; } }

        IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers(bool create) {
            // With create false and no handlers yet, this returns null; callers that only read can
            // use that to skip work.
            if (handlers == null && create) {
                handlers = new RoutedEventNodeHandlers();
            }
            return handlers;
        }

        /// <summary>
        /// AddHandler, RemoveHandler and RaiseEvent all hand this component to RoutedEvents as the
        /// node to act on.
        /// </summary>
        public void AddHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs {
            RoutedEvents.AddHandler(this, routedEvent, handler);
        }

        public void RemoveHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs {
            RoutedEvents.RemoveHandler(this, routedEvent, handler);
        }

        public void RaiseEvent<T>(RoutedEvent<T> routedEvent, T args) where T : RoutedEventArgs {
            RoutedEvents.RaiseEvent(this, routedEvent, args);
        }

        #endregion

        #region Cancellation Token

        CancellationTokenSource source;

        /// <summary>
        /// The source is created on first access only, so components that never ask for a token
        /// allocate nothing.
        /// </summary>
        public CancellationToken CancellationToken {
            get {
                if (source == null) {
                    source = new CancellationTokenSource();
                    // Subscribed only when the source is first created, so each component
                    // registers this handler once. It fires from Events.Destroy before OnDestroy.
                    Destroying += c => {
                        if (source != null) {
                            MoreAsync.CancelAndDispose(ref source);
                        }
                    };
                }
                return source.Token;
            }
        }

        /// <summary>
        /// Raised by Events.Destroy with this component as the argument, ahead of the OnDestroy
        /// hook.
        /// </summary>
        public event Action<Component> Destroying;

        #endregion

        #region Templates and Overrides
        /// <summary>
        /// A collection of cached overridden properties.
        /// </summary>
        HashSet<TName> overrides;

        /// <summary>
        /// Gets the type's default template.
        /// </summary>
        [TemplateIgnore(true)]
        [Browsable(false)]
        TObject ITemplatable.DefaultTemplate {
            // Components report no default template.
            get { return null; }
        }

        /// <summary>
        /// Gets the component's template.
        /// </summary>
        [Browsable(false)]
        public TObject Template {
            // The public getter exposes the explicitly implemented ITemplatable.Template, which
            // has no public setter of its own.
            get { return ((ITemplatable)this).Template; }
        }

        /// <summary>
        /// Gets or sets the component's template.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        TObject ITemplatable.Template {
            get;
            set;
        }

        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        ITemplateConverter ITemplatable.TemplateConverter {
            get;
            set;
        }

        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        string ITemplatable.TemplateLayer {
            get;
            set;
        }

        /// <summary>
        /// Marks or unmarks the name, including its children, to be overriden.
        /// </summary>
        public void SetTemplateOverride(TName name, bool value) {
            // Adding raises Changed only when the name was not already marked, and removing only
            // when it was, so repeated calls with the same value are silent.
            if (value) {
                if (overrides == null) {
                    overrides = new HashSet<TName>();
                }
                if (overrides.Add(name)) {
                    OnChanged();
                }
            } else if (overrides != null) {
                if (overrides.Remove(name)) {
                    OnChanged();
                }
                // The set is dropped once empty, so GetTemplateOverride and GetTemplateOverrides
                // fall back to their no-set paths.
                if (overrides.Count == 0) {
                    overrides = null;
                }
            }
        }

        /// <summary>
        /// Checks if the name has been marked to be overriden.
        /// </summary>
        public bool GetTemplateOverride(TName name) {
            if (overrides == null || overrides.Count == 0) {
                return false; // no override is marked
            }
            // Membership uses the TName equality rules of the set.
            return overrides.Contains(name);
        }

        /// <summary>
        /// Gets an enumerable of names that have been marked as overrides.
        /// </summary>
        public IEnumerable<TName> GetTemplateOverrides() {
            // Returns the live set, not a copy: changing overrides while a caller enumerates it
            // makes that enumeration throw.
            return overrides ?? Enumerable.Empty<TName>();
        }

        /// <summary>
        /// Returns an enumerable list of available children.
        /// </summary>
        IEnumerable<string> ITemplatable.GetTemplateChildren() {
            // Components have no template children, so the child getter returns nothing and the
            // child setter ignores its input.
            yield break;
        }

        /// <summary>
        /// Gets the child ITemplatable for the given name or null.
        /// </summary>
        ITemplatable ITemplatable.GetTemplateChild(string name) {
            return null;
        }

        /// <summary>
        /// Gets the parent game object.
        /// </summary>
        /// <returns></returns>
        ITemplatable ITemplatable.GetTemplateParent() {
            // The owning GameObject is the template parent.
            return GameObject;
        }

        /// <summary>
        /// Sets the child ITemplatable for the given name or null to clear it.
        /// </summary>
        void ITemplatable.SetTemplateChild(string name, ITemplatable child) {
            // no children. 
        }

        static ConcurrentDictionary<Type, TObject> defaultTemplates = new ConcurrentDictionary<Type, TObject>();

        internal void InitTemplate() {
        }
        #endregion

        #region Fast Access
        /// <summary>
        /// Built on first request and then shared by all Component instances and subclasses that
        /// reach this map.
        /// </summary>
        static Dictionary<FastTokenKey, int> fastTokens;

        /// <summary>
        /// Component's token map: its own fields and properties in declaration order, token 1
        /// upward, with the level in the top byte; a key it does not know gives token 0. The
        /// other names are the ones the subclasses' maps hand unknown keys on to.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetComponentFastToken(FastTokenKey fastTokenKey, int level) {
            // The lazy build runs under the type-wide lock from MethodImplOptions.Synchronized, so
            // two threads cannot build the map at once.
            if (fastTokens == null) {
                var members = FastAccessChain.Members(typeof(Component));
                var tokens = new Dictionary<FastTokenKey, int>(members.Length);
                for (int i = 0; i < members.Length; i++) {
                    // Tokens start at 1 so that 0 can mean unknown. The third member in
                    // declaration order gets token 3.
                    tokens[FastAccessChain.Key(typeof(Component), members[i].Name)] = i + 1;
                }
                fastTokens = tokens;
            }
            // TryGetValue leaves token at 0 for a key this map does not know.
            fastTokens.TryGetValue(fastTokenKey, out int token);
            // The level sits in the top byte above the token. Token 3 at level 1 gives 3 |
            // 0x01000000 = 16777219, and an unknown key at level 1 gives 16777216.
            return token | (level << 24);
        }

        /// <summary>
        /// Each of these names forwards to GetComponentFastToken with the same arguments, so
        /// subclasses may call any of them and get the same result.
        /// </summary>
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int GetFastToken2(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int FastGetTokenInternal(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int FastTokenAccess(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int ResolveFastToken(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int FastTokenFactory_GetFieldToken(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int __NameToNum(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);
        protected static int GetFastAccessToken(FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);

        /// <summary>
        /// Reached when the object's own type does not implement IFastAccess itself: the level
        /// counts from the object's type.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value) {
            // The level is passed to FastAccessChain.Reach as given, unlike the protected helpers,
            // which first add an offset found from the caller's helper name.
            FastAccessChain.Reach(this, typeof(Component), level, token, true, value);
        }

        object IFastAccess.GetFastValue(int token, int level) {
            return FastAccessChain.Reach(this, typeof(Component), level, token, false, null);
        }

        /// <summary>
        /// The base helpers a subclass calls, under each of the names the subclasses write, with
        /// the level counted from the class above the caller.
        /// </summary>
        protected void SetFastValue(int token, int level, object value) => SetFastValueFrom(nameof(SetFastValue), token, level, value);
        protected void SetFastValueAtLevel(int token, int level, object value) => SetFastValueFrom(nameof(SetFastValueAtLevel), token, level, value);
        protected void SetFastValueInternal(int token, int level, object value) => SetFastValueFrom(nameof(SetFastValueInternal), token, level, value);
        protected void Set_FastValue(int token, int level, object value) => SetFastValueFrom(nameof(Set_FastValue), token, level, value);
        protected void SetBaseFastValue(int token, int level, object value) => SetFastValueFrom(nameof(SetBaseFastValue), token, level, value);
        protected object GetFastValue(int token, int level) => GetFastValueFrom(nameof(GetFastValue), token, level);
        protected object GetFastValueAtLevel(int token, int level) => GetFastValueFrom(nameof(GetFastValueAtLevel), token, level);
        protected object GetFastValueInternal(int token, int level) => GetFastValueFrom(nameof(GetFastValueInternal), token, level);
        protected object GetBaseFastValue(int token, int level) => GetFastValueFrom(nameof(GetBaseFastValue), token, level);

        /// <summary>
        /// The same base helpers reached as base.FastAccess.SetFastValue / GetFastValue.
        /// </summary>
        protected FastAccessHelpers FastAccess => new FastAccessHelpers(this);

        /// <summary>
        /// A lightweight wrapper, so base.FastAccess.SetFastValue and GetFastValue work without a
        /// separate allocation on the heap.
        /// </summary>
        protected struct FastAccessHelpers {
            readonly Component component;

            internal FastAccessHelpers(Component component) {
                this.component = component;
            }

            /// <summary>
            /// get_FastAccess is the accessor name of the FastAccess property, and it is handed on
            /// as the helper name through which this call arrived.
            /// </summary>
            public void SetFastValue(int token, int level, object value) => component.SetFastValueFrom("get_FastAccess", token, level, value);

            public object GetFastValue(int token, int level) => component.GetFastValueFrom("get_FastAccess", token, level);
        }

        /// <summary>
        /// Finds the runtime type's chain, asks FastAccessChain.CallerIndex where the named helper
        /// sits in it, then adds one and the caller's level. If CallerIndex returns 2 for a level
        /// of 0, Reach receives level 3.
        /// </summary>
        void SetFastValueFrom(string helper, int token, int level, object value) {
            var chain = FastAccessChain.Chain(GetType());
            FastAccessChain.Reach(this, typeof(Component), FastAccessChain.CallerIndex(chain, typeof(Component), helper) + 1 + level, token, true, value);
        }

        /// <summary>
        /// Mirrors SetFastValueFrom for reads: it computes the same level, passes false and null to
        /// Reach, and returns what Reach gives back.
        /// </summary>
        object GetFastValueFrom(string helper, int token, int level) {
            var chain = FastAccessChain.Chain(GetType());
            return FastAccessChain.Reach(this, typeof(Component), FastAccessChain.CallerIndex(chain, typeof(Component), helper) + 1 + level, token, false, null);
        }
        #endregion
    }
}
