/*
 * Runs one game world: a GameObject tree under Root, backed by a native world handle, together
 * with its frame loop, level loading and unloading, object pools, collision queries and render
 * callbacks. Level loads take turns through a one-slot semaphore and run on the loading thread
 * pool. Meanwhile the update loop ticks only the UpdateOnLoad components of keep-on-load objects,
 * such as the loading menu. A normal update first runs the work queued on the world's Context. It
 * then dispatches OnUpdate, fixed-step OnConstantUpdate, native animation, physics and
 * OnPostUpdate to components taken from per-group caches, which are built lazily and kept current
 * by the add, remove and active-change notifications. Global service components are found by type
 * in the scene and level component containers and cached until those containers change.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Collections;
using Ixtarex.OnlinePlatform;
using Ixtarex.Sequences;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine {

    [Scriptable]
    public partial class World : IRoutedEventNode, IDisposable, INativeReference {

        /// <summary>
        /// Layer names left out of every level template that ExecuteLoadLevel parses.
        /// LayersToExclude merges them with the headless exclusions, and the static constructor
        /// starts the list empty.
        /// </summary>
        public static List<string> GlobalExcludeLayers;
        /// <summary>
        /// UpdateOnLoad components of keep-on-load objects, gathered by OnLoadingScene. While
        /// PlayMode is Loading these are the only components UpdateUnhandled ticks. OnLoadedScene
        /// sets the field back to null.
        /// </summary>
        List<Component> componentsToUpdateOnLoad;

        /// <summary>
        /// Component hook methods that InitializeOrdering looks up by reflection. Each one is
        /// turned into a ComponentGroup key, so EnumerateActiveComponents(method) yields the active
        /// components in that hook's group.
        /// </summary>
        MethodInfo componentUpdateMethod;
        MethodInfo componentPhysicsUpdateMethod;
        MethodInfo componentPostUpdateMethod;
        MethodInfo componentConstantUpdateMethod;
        MethodInfo componentEditorUpdateMethod;
        MethodInfo componentRenderMethod;
        MethodInfo componentBefore3DRenderMethod;
        MethodInfo componentAfter3DRenderMethod;
        /// <summary>
        /// Number of fixed physics steps the regulator granted for the current update. It is
        /// non-zero only inside UpdatePhysics, between the regulator call and the reset, which is
        /// the only time PhysicsDeltaTime is non-zero.
        /// </summary>
        int physicsFrame;

        SoundListenerComponent currentSoundListener;
        /// <summary>
        /// Set by PauseNow. While it is true, the OnUpdate loop in _Update stops calling components
        /// and parks the rest in resumeComponents for ResumeNow.
        /// </summary>
        bool pauseNow;
        RenderInfo renderInfo;
        GameObject levelComponents;
        GameObject sceneComponents;
        CameraComponent mainCamera;

        /// <summary>
        /// Public hooks called from the native render-layer callbacks with the layer number. They
        /// are read on every call, so they can be reassigned at any time without registering
        /// anything again.
        /// </summary>
        public static RenderLayerHandlerCallback OnBeginRenderLayer;
        public static RenderLayerHandlerCallback OnEndRenderLayer;
        /// <summary>
        /// The delegates actually handed to native code. Keeping them in static fields keeps them
        /// reachable, so the garbage collector cannot collect a callback the native side still
        /// holds.
        /// </summary>
        static RenderLayerHandlerCallback BeginRenderLayerCallback;
        static RenderLayerHandlerCallback EndRenderLayerCallback;

        /// <summary>
        /// totalTime adds up scaled seconds while playing. time is the scaled delta of the current
        /// update and is set to zero whenever the world is not playing, so DeltaTime then reads
        /// zero.
        /// </summary>
        double totalTime;
        double time;
        int totalConstantFrames;
        int totalFrames;
        /// <summary>
        /// Callback that ResumeNow runs once, before the parked components are updated; it is
        /// cleared after use.
        /// </summary>
        ResumeDelegate resumeDelegate;

        /// <summary>
        /// Nesting depths of the lifecycle phases. Each Begin call increments its counter and each
        /// End call decrements it. The matching In* property is true while any Begin still lacks
        /// its End.
        /// </summary>
        int inCreate;
        int inDestroy;
        int inPostStart;
        int inStart;
        int inStop;

        /// <summary>
        /// Native world pointer returned by World_Construct. CloseHandle sets it back to
        /// IntPtr.Zero, and every native wrapper checks for that value before calling in.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr self;
        bool disposed;
        /// <summary>
        /// When false, CloseHandle leaves the native object alone and InitSelf has already
        /// suppressed the finalizer.
        /// </summary>
        bool autoDestroy = true;

        /// <summary>
        /// Components whose OnUpdate was held back because pauseNow was set partway through the
        /// loop. ResumeNow updates them in their original order.
        /// </summary>
        List<Component> resumeComponents = new List<Component>();
        /// <summary>
        /// Exceptions caught while PlayMode is Loading and handlers are attached.
        /// ProcessQueuedException passes them to HandleException on the first update after loading
        /// ends.
        /// </summary>
        Queue<Exception> exceptionQueue = new Queue<Exception>();

        /// <summary>
        /// P/Invoke entry points of the native engine. Each takes the world handle as its first
        /// argument and is called only through the checked wrappers in the Native region.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "World_Destruct", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_Destruct(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "World_Construct", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr World_Construct();

        [DllImport("nativeengine", EntryPoint = "World_SetActiveCamera_private", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_SetActiveCamera_private(IntPtr self, IntPtr camera);

        [DllImport("nativeengine", EntryPoint = "World_GetActiveCamera", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr World_GetActiveCamera(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "World_SetRootVisible_private", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_SetRootVisible_private(IntPtr self, IntPtr gameObject, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport("nativeengine", EntryPoint = "World_IsRootVisible_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool World_IsRootVisible_private(IntPtr self, IntPtr gameObject);

        [DllImport("nativeengine", EntryPoint = "World_SetZeroOpacityCheckHack", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_SetZeroOpacityCheckHack(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

        [DllImport("nativeengine", EntryPoint = "World_GetRenderListsSceneNodesCount", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_GetRenderListsSceneNodesCount(IntPtr self, IntPtr count);

        [DllImport("nativeengine", EntryPoint = "World_GetRenderListsSceneNodes", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_GetRenderListsSceneNodes(IntPtr self, IntPtr sceneNodes);

        [DllImport("nativeengine", EntryPoint = "World_SetRenderLayerHandlerCallbacks", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_SetRenderLayerHandlerCallbacks(IntPtr self, RenderLayerHandlerCallback onBeginRenderLayerCallback, RenderLayerHandlerCallback onEndRenderLayerCallback);

        [DllImport("nativeengine", EntryPoint = "World_GetPvsManagerHandle", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr World_GetPvsManagerHandle(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "World_UpdateAnimations_private", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_UpdateAnimations_private(IntPtr self, double dt);

        [DllImport("nativeengine", EntryPoint = "World_UpdateTransformations_private", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_UpdateTransformations_private(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "World_FlushAnimationCallbacks_private", CallingConvention = CallingConvention.Cdecl)]
        static extern void World_FlushAnimationCallbacks_private(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "World_GetAnimSystemHandle", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr World_GetAnimSystemHandle(IntPtr self);

        /// <summary>
        /// Forwards the same args to AnyObjectAdded subscribers; when nobody subscribed, nothing
        /// happens.
        /// </summary>
        internal void OnAnyObjectAdded(GameObjectListItemArgs e) {
            if (AnyObjectAdded != null) {
                AnyObjectAdded(e);
            }
        }

        public event ChildItemDelegate AnyObjectAdded;

        internal void OnAnyObjectRemoved(GameObjectListItemArgs e) {
            if (AnyObjectRemoved != null) {
                AnyObjectRemoved(e);
            }
        }

        public event ChildItemDelegate AnyObjectRemoved;

        /// <summary>
        /// The first camera added while MainCamera is empty becomes the main camera, and the first
        /// sound listener added while none is set becomes the current one. Later additions do not
        /// replace either. The component then enters any existing group caches, so group-added
        /// handlers run before AnyComponentAdded subscribers.
        /// </summary>
        internal void OnAnyComponentAdded(ComponentListItemArgs e) {
            if (MainCamera == null) {
                if (e.Component is CameraComponent) {
                    MainCamera = e.Component as CameraComponent;
                }
            }

            if (CurrentSoundListener == null) {
                if (e.Component is SoundListenerComponent) {
                    CurrentSoundListener = e.Component as SoundListenerComponent;
                }
            }

            OnGroupComponentAdded(e.Component);

            if (AnyComponentAdded != null) {
                AnyComponentAdded(e);
            }
        }

        public event ComponentItemDelegate AnyComponentAdded;

        /// <summary>
        /// Clears MainCamera or CurrentSoundListener only when the component being removed is the
        /// current one. Afterwards _Update picks or creates a new camera on the next update of a
        /// non-headless world. Group caches were already updated in OnBeforeAnyComponentRemoved.
        /// </summary>
        internal void OnAnyComponentRemoved(ComponentListItemArgs e) {
            if (MainCamera == e.Component) {
                MainCamera = null;
            }

            if (CurrentSoundListener == e.Component) {
                CurrentSoundListener = null;
            }

            if (AnyComponentRemoved != null) {
                AnyComponentRemoved(e);
            }
        }

        public event ComponentItemDelegate AnyComponentRemoved;

        /// <summary>
        /// Called from the CurrentSoundListener setter before the field changes, so handlers
        /// receive both the old and the new listener.
        /// </summary>
        internal void OnCurrentSoundListenerChanged(ValueChangingEventArgs<SoundListenerComponent> value) {
            CurrentSoundListenerChanged?.Invoke(this, value);
        }

        internal void OnBeforeAnyObjectAdded(GameObjectListItemArgs e) {
            BeforeAnyObjectAdded?.Invoke(e);
        }

        internal void OnBeforeAnyObjectRemoved(GameObjectListItemArgs e) {
            BeforeAnyObjectRemoved?.Invoke(e);
        }

        internal void OnBeforeAnyComponentAdded(ComponentListItemArgs e) {
            BeforeAnyComponentAdded?.Invoke(e);
        }

        /// <summary>
        /// The component leaves the group caches, and group-removed handlers run, before
        /// BeforeAnyComponentRemoved subscribers are told.
        /// </summary>
        internal void OnBeforeAnyComponentRemoved(ComponentListItemArgs e) {
            OnGroupComponentRemoved(e.Component);
            BeforeAnyComponentRemoved?.Invoke(e);
        }

        public event ChildItemDelegate BeforeAnyObjectAdded;
        public event ChildItemDelegate BeforeAnyObjectRemoved;
        public event ComponentItemDelegate BeforeAnyComponentAdded;
        public event ComponentItemDelegate BeforeAnyComponentRemoved;
        public event ValueChangingEventHandler<SoundListenerComponent> CurrentSoundListenerChanged;

        /// <summary>
        /// The Conditional attribute drops every call to this method unless ENABLE_PROFILER is
        /// defined. In other builds the NativeProfilingStrings fields keep their default
        /// IntPtr.Zero.
        /// </summary>
        [Conditional("ENABLE_PROFILER")]
        static void CreateNativeProfilingStrings() {
            NativeProfilingStrings.OnAnyObjectAdded = Profiler.CreateNativeProfilerEvent("OnAnyObjectAdded");
            NativeProfilingStrings.OnAnyObjectRemoved = Profiler.CreateNativeProfilerEvent("OnAnyObjectRemoved");
            NativeProfilingStrings.OnAnyComponentAdded = Profiler.CreateNativeProfilerEvent("OnAnyComponentAdded");
            NativeProfilingStrings.OnAnyComponentRemoved = Profiler.CreateNativeProfilerEvent("OnAnyComponentRemoved");
        }

        public event System.Action AppResumed;

        /// <summary>
        /// Application lifecycle notifications are posted to the world's Context rather than raised
        /// directly on the thread that reports them. The same holds for the three handlers below.
        /// </summary>
        void OnAppResumed() {
            Context.Post(_ => {
                AppResumed?.Invoke();
            }, null);
        }

        public event System.Action AppFocusGained;

        void OnAppFocusGained() {
            Context.Post(_ => {
                AppFocusGained?.Invoke();
            }, null);
        }

        public event System.Action AppMinimized;

        void OnAppMinimized() {
            Context.Post(_ => {
                AppMinimized?.Invoke();
            }, null);
        }

        public event System.Action AppFocusLost;

        void OnAppFocusLost() {
            Context.Post(_ => {
                AppFocusLost?.Invoke();
            }, null);
        }

        /// <summary>
        /// Per-group subscriber lists behind ComponentGroupEvents. A list is created on the first
        /// subscription and is never removed. The handlers fire only for groups that already have a
        /// cache in componentGroupCaches.
        /// </summary>
        Dictionary<ComponentGroup, List<Action<Component, ComponentGroup>>> groupAddedHandlers = new Dictionary<ComponentGroup, List<Action<Component, ComponentGroup>>>();
        Dictionary<ComponentGroup, List<Action<Component, ComponentGroup>>> groupRemovedHandlers = new Dictionary<ComponentGroup, List<Action<Component, ComponentGroup>>>();
        /// <summary>
        /// Semaphore with one slot: only one LoadLevelAsync runs its body at a time, and later
        /// calls wait in WaitAsync.
        /// </summary>
        SemaphoreSlim levelLoading = new SemaphoreSlim(1);
        /// <summary>
        /// Asynchronous object creations still in flight, registered through
        /// RegisterObjectCreationTask. World_Disposing waits until this set is empty.
        /// </summary>
        Collections.HashSet<Task> objectCreationTasks = new Collections.HashSet<Task>();
        /// <summary>
        /// UpdateOnLoad components that belong to a before-3D or after-3D render group. While
        /// loading, the 3D render callbacks draw these instead of the group caches. Readers and the
        /// loading thread lock this list.
        /// </summary>
        List<Component> componentsToRenderOnLoad = new List<Component>();

        public event ExceptionOccuredEventHandler ExceptionOccured;

        /// <summary>
        /// Returns a small struct whose event accessors forward to this world's handler
        /// dictionaries, so the subscriptions live in the world and not in the struct. Subscribing
        /// the same handler twice makes it run twice.
        /// </summary>
        public ComponentGroupEvents GroupEvents(ComponentGroup group) { return new ComponentGroupEvents(this, group); }

        /// <summary>
        /// Appends to the group's list, creating the list on first use. Duplicates are kept.
        /// </summary>
        void AddGroupComponentAddedHandler(ComponentGroup group, Action<Component, ComponentGroup> handler) {
            List<Action<Component, ComponentGroup>> handlers;
            if (!groupAddedHandlers.TryGetValue(group, out handlers)) {
                handlers = new List<Action<Component, ComponentGroup>>();
                groupAddedHandlers.Add(group, handlers);
            }
            handlers.Add(handler);
        }

        /// <summary>
        /// Removes one occurrence of the handler. An unknown group or handler is ignored.
        /// </summary>
        void RemoveGroupComponentAddedHandler(ComponentGroup group, Action<Component, ComponentGroup> handler) {
            List<Action<Component, ComponentGroup>> handlers;
            if (groupAddedHandlers.TryGetValue(group, out handlers)) {
                handlers.Remove(handler);
            }
        }

        /// <summary>
        /// Removal-side counterpart of AddGroupComponentAddedHandler, with the same rules.
        /// </summary>
        void AddGroupComponentRemovedHandler(ComponentGroup group, Action<Component, ComponentGroup> handler) {
            List<Action<Component, ComponentGroup>> handlers;
            if (!groupRemovedHandlers.TryGetValue(group, out handlers)) {
                handlers = new List<Action<Component, ComponentGroup>>();
                groupRemovedHandlers.Add(group, handlers);
            }
            handlers.Add(handler);
        }

        void RemoveGroupComponentRemovedHandler(ComponentGroup group, Action<Component, ComponentGroup> handler) {
            List<Action<Component, ComponentGroup>> handlers;
            if (groupRemovedHandlers.TryGetValue(group, out handlers)) {
                handlers.Remove(handler);
            }
        }

        #region IRoutedEventHandler Implementation
        /// <summary>
        /// Routed-event handler storage, created only on the first request that passes create as
        /// true. Parent is null, so routing stops at the world.
        /// </summary>
        RoutedEventNodeHandlers handlers;
        IRoutedEventNode IRoutedEventNode.Parent { get { return null; } }
        IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers(bool create) {
            if (handlers == null && create) {
                handlers = new RoutedEventNodeHandlers();
            }
            return handlers;
        }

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

        /// <summary>
        /// Loads a level from a template.
        /// </summary>
        public Task LoadLevelFromTemplate(TObject template, CancellationToken ct = default(CancellationToken))
            => LoadLevel(LevelArguments.FromTemplate(template), ct);

        /// <summary>
        /// The LoadLevelFrom* wrappers only build LevelArguments. Menu handling, serialization of
        /// loads and play mode all come from LoadLevel.
        /// </summary>
        public Task LoadLevelFromStream(Stream stream, CancellationToken ct)
            => LoadLevel(LevelArguments.FromStream(stream), ct);

        [Scriptable]
        public Task LoadLevelFromFile(string path, CancellationToken ct = default(CancellationToken))
            => LoadLevel(LevelArguments.FromFile(path), ct);

        [Scriptable]
        public Task LoadLevelFromIndex(int levelIndex, CancellationToken ct = default(CancellationToken))
            => LoadLevel(LevelArguments.FromIndex(levelIndex), ct);

        /// <summary>
        /// The index is CurrentLevelPath's position in the game definition's level list, so this
        /// loads the entry after the current one.
        /// </summary>
        [Scriptable]
        public Task LoadNextLevel(CancellationToken ct = default(CancellationToken)) {
            return LoadLevelFromIndex(CurrentLevelIndex + 1, ct);
        }

        /// <summary>
        /// Yields the topmost KeepOnLoad objects below Root and does not descend into them. For
        /// Root→A→B(keep)→C(keep), only B is yielded; C moves along with B.
        /// </summary>
        IEnumerable<GameObject> EnumerateKeepOnLoadRoots() {
            return Root.Children.SelectMany(X => EnumerateKeepOnLoadRoots(X));
        }

        static IEnumerable<GameObject> EnumerateKeepOnLoadRoots(GameObject go) {
            if (go.KeepOnLoad) {
                yield return go;
            } else {
                foreach(var child in go.Children) {
                    foreach (var root in EnumerateKeepOnLoadRoots(child))
                        yield return root;
                }
            }
        }

        List<GameObject> gameObjectsToDispose;
        /// <summary>
        /// First half of a level teardown, paired with EndUnload. ExecuteLoadLevel applies the new
        /// template between the two calls, so objects are only detached here and destroyed
        /// afterwards.
        /// </summary>
        void BeginUnload() {
            // ResetPools clears Mandatory on every pool. CleanPools, which runs right after it,
            // therefore disposes every pool that reports no used objects and only cleans the
            // others.
            LogGameObjectPools();
            // releases gameobject pools and references to GameObject templates
            ResetPools();
            
            CleanPools();

            // Place all keep on load roots in the root
            foreach (var r in EnumerateKeepOnLoadRoots().ToList())
                r.Parent = Root;

            // The keep-on-load roots were moved directly under Root just above, so they no longer
            // sit inside objects about to be torn down; ToList fixes the list before that
            // reparenting changes the children. The teardown list comes from a recursive walk of
            // Root's children with a KeepOnLoad filter, reversed. The loops below and EndUnload
            // all process it in this reversed order.
            gameObjectsToDispose = Root.Children.SelectMany(X => X.EnumerateRecursively(Y => !Y.KeepOnLoad)).Reverse().ToList();

            // stops components
            foreach (GameObject child in gameObjectsToDispose) {
                // Every object is stopped before any of them is detached, so OnStop runs while the
                // hierarchy is still whole.
                child.OnStop();
            }

            // removing from parent - otherwise params parametrs may be resolved to objects are they will be destroyed
            foreach (GameObject child in gameObjectsToDispose) {
                // Each object is disabled as it is detached. Destroying it is left to EndUnload.
                child.Enabled = false;
                child.Parent = null;
            }

            // Level components go away with the level, so every cached lookup is dropped. The
            // global cache and all group caches are cleared, and group caches are rebuilt lazily
            // on their next enumeration.
            levelComponents = null;
            ClearGlobalComponentCache();
            componentGroupCaches.Clear();
        }

        /// <summary>
        /// Destroys the detached objects in the same reversed order, then clears the list so that a
        /// second EndUnload does nothing.
        /// </summary>
        void EndUnload() {
            if (gameObjectsToDispose != null) {
                foreach (GameObject child in gameObjectsToDispose) {
                    child.Destroy();
                }
            }
            gameObjectsToDispose = null;

            LogUnrootedObjects();
        }

        /// <summary>
        /// Looks for the loading provider on the Root child named "Loading Menu". Returns null when
        /// that child is missing or has no ILoadingScreenProvider component.
        /// </summary>
        public ILoadingScreenProvider LoadingMenu {
            get {
                GameObject menu = Root.GetChildByName("Loading Menu");
                if (menu == null) return null;
                return menu.AllComponents.OfType<ILoadingScreenProvider>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Reuses the existing loading menu or instantiates the given template under that name. A
        /// new menu is marked KeepOnLoad so the unload keeps it, CanSave false so saves leave it
        /// out, and UpdateOnLoad so it ticks during the load. LoadLevelAsync calls this before
        /// OnLoadingScene so that the snapshot taken there includes the menu. Returns null when
        /// headless or when the template has no provider.
        /// </summary>
        public ILoadingScreenProvider ShowLoadingMenu(string file) {
            if (Headless)
                return null;

            var menu = LoadingMenu;
            if (menu == null) {
                menu = Root.AddGameObjectFromFile(file, "Loading Menu").AllComponents.OfType<ILoadingScreenProvider>().FirstOrDefault();
                if (menu != null) {
                    menu.GameObject.KeepOnLoad = true;
                    menu.GameObject.CanSave = false;
                    menu.UpdateOnLoad = true;
                }
            }
            return menu;
        }

        /// <summary>
        /// Destroys the whole menu object; does nothing when there is no menu.
        /// </summary>
        public void HideLoadingMenu() {
            LoadingMenu?.GameObject.Destroy();
        }

        /// <summary>
        /// Builds the template context for applying a level. It exposes this world as "World", and
        /// for headless worlds whose game definition asks for it, it sets InhibitCollada. A missing
        /// game definition or component counts as false through GetValueOrDefault.
        /// </summary>
        public TemplateContext CreateTemplateContext() {
            var context = new TemplateContext(true) {
                ["World"] = this
            };
            if (Headless) {
                if ((GameApplication.Instance.GameDefinition?.GetComponent<GameDefinitionComponent>().HeadlessInhibitCollada).GetValueOrDefault()) {
                    context["InhibitCollada"] = true;
                }
            }

            return context;
        }

        /// <summary>
        /// Starts the load under the application's context scope and returns the task. The same
        /// task is also handed to MoreAsync.FireAndForgetTask, so callers do not have to await it.
        /// </summary>
        public Task LoadLevel(LevelArguments parameters = null, CancellationToken cancellationToken = default(CancellationToken)) {
            using (GameApplication.Instance.Context.Scope()) {
                var task = LoadLevelAsync(parameters, cancellationToken);
                MoreAsync.FireAndForgetTask(task);
                return task;
            }
        }

        /// <summary>
        /// Task.Yield returns control to LoadLevel before any work starts; the semaphore then
        /// serializes loads. A cancelled wait throws before the try block, so Release runs only for
        /// a slot that was actually taken.
        /// </summary>
        async Task LoadLevelAsync(LevelArguments parameters = null, CancellationToken cancellationToken = default(CancellationToken)) {
            await Task.Yield();
            await levelLoading.WaitAsync(cancellationToken);
            try {
                parameters = parameters ?? new LevelArguments();

                var menuFile = parameters.Menu;
                // When no menu is requested, the generic loading template is shown only if no
                // active loading provider already updates during loads.
                if (string.IsNullOrEmpty(menuFile)) {
                    // Not forcing a menu, gating on current model
                    if (!Root.AllActiveComponents.OfType<ILoadingScreenProvider>().Any(m => m.UpdateOnLoad)) {
                        menuFile = "Templates/LoadingGeneric.tx";
                    }
                }
                if (!string.IsNullOrEmpty(menuFile)) {
                    var menu = ShowLoadingMenu(menuFile);
                    if (menu != null) {
                        menu.VisibleInAllViews = parameters.MenuVisibleInAllViews;
                    }
                }

                // The order matters. OnLoadingScene takes the update-on-load snapshot and disables
                // Context, and only then does PlayMode switch to Loading, which makes
                // UpdateUnhandled tick just that snapshot. The heavy work then runs on the loading
                // pool.
                OnLoadingScene();
                CurrentLevelArguments = parameters;
                PlayMode = Engine.PlayMode.Loading;
                try {
                    await RunTask(() => ExecuteLoadLevel(parameters));
                } catch {
                    OnLoadedScene();
                    PlayMode = parameters.Play ? Engine.PlayMode.Playing : Engine.PlayMode.Paused;
                    CurrentLevelArguments = null;
                    throw;
                }
                OnLoadedScene();

                // Only a menu this call chose or was asked for is hidden. A provider that was
                // already present and updates during loads is left alone.
                if (!string.IsNullOrEmpty(menuFile)) {
                    HideLoadingMenu();
                }

                // Play selects Playing, otherwise Paused. If the world has not started yet, the
                // switch to Playing starts it through OnPlayModeChanged.
                PlayMode = parameters.Play ? Engine.PlayMode.Playing : Engine.PlayMode.Paused;
                CurrentLevelArguments = null;
            } finally {
                levelLoading.Release();
            }
        }

        /// <summary>
        /// In a headless world, removes the game definition's excluded layers from the list;
        /// otherwise returns the list unchanged.
        /// </summary>
        List<string> LayersToLoad(List<string> layers) {
            if (!Headless)
                return layers;
            return layers.Except(GameApplication.Instance.GameDefinition.GetComponent<GameDefinitionComponent>().HeadlessLayersToExclude).ToList();
        }

        /// <summary>
        /// Union of the headless exclusions (only when headless) and GlobalExcludeLayers, with
        /// duplicates removed by Union.
        /// </summary>
        IEnumerable<string> LayersToExclude() {
            IEnumerable<string> toExclude = Enumerable.Empty<string>();
            if (Headless) {
                toExclude = toExclude.Union(GameApplication.Instance.GameDefinition.GetComponent<GameDefinitionComponent>().HeadlessLayersToExclude);
            }
            return toExclude.Union(GlobalExcludeLayers);
        }

        /// <summary>
        /// Runs on a loading pool thread through RunTask. Renewing levelCancellationTokenSource
        /// first cancels work tied to the outgoing level's LevelCancellationToken.
        /// </summary>
        private void ExecuteLoadLevel(LevelArguments parameters, IProgress<float> progress = null) {
            MoreAsync.CancelAndRenew(ref levelCancellationTokenSource);

            // A template is parsed only when the arguments carry none: from the stream if one is
            // given, otherwise from the file. For a file, a sibling user layer is merged in when
            // it exists; for example, Levels/Arena.tx picks up Levels/Arena.User.layer. The result
            // is registered with the TemplateManager under the file path.
            if (parameters.Template == null) {
                var layers = LayersToExclude().ToList();
                if (parameters.TemplateStream != null) {
                    parameters.Template = Ixtarex.Templates.TObject.FromStream(parameters.TemplateStream, parameters.TemplateFile, layers);
                } else if (!string.IsNullOrEmpty(parameters.TemplateFile)) {
                    parameters.Template = Ixtarex.Templates.TObject.FromFile(parameters.TemplateFile, layers);
                    var userLayer = Path.Combine(Path.GetDirectoryName(parameters.TemplateFile), Path.GetFileNameWithoutExtension(parameters.TemplateFile) + ".User.layer");
                    if (TalrolinStream.Exists(userLayer)) {
                        var userTemplate = Ixtarex.Templates.TObject.FromFile(userLayer);
                        parameters.Template.MergeWith(userTemplate);
                        // After the merge, SourceName is set to the level file, so
                        // CurrentLevelPath below records the level file.
                        parameters.Template.SourceName = parameters.TemplateFile;
                        TemplateManager.Default.ReleaseTemplate(userTemplate);
                    }
                    TemplateManager.Default.SetTemplate(parameters.TemplateFile, parameters.Template);
                }
            }

            // An empty SourceName keeps the previous CurrentLevelPath.
            if (!string.IsNullOrEmpty(parameters.Template.SourceName)) {
                CurrentLevelPath = parameters.Template.SourceName;
            }

            SequenceReflection.Instance.ClearAllCaches();

            // Here to be safe, if somewhere is still started, this will stop it
            Stop();

            // Uncreate here is balanced by FinishCreate in the finally block. That block runs even
            // when loading fails, and Start follows it when Play is set.
            Root.Uncreate();

            try {
                BeginUnload();
                // Scene components are rebuilt only on request. Their entries leave the update and
                // render lists before the old container is destroyed, CancellationToken is
                // cancelled and renewed, and the new container's UpdateOnLoad components are added
                // back. This way the lists never point at destroyed components. The locks keep the
                // lists consistent while the main thread reads them.
                if (parameters.ReloadSceneComponents) {
                    lock (componentsToUpdateOnLoad) {
                        var removedComponents = sceneComponents.AllComponents.Where(c => c.UpdateOnLoad).ToList();
                        componentsToUpdateOnLoad.RemoveAll(c => removedComponents.Contains(c));
                    }

                    lock (componentsToRenderOnLoad) {
                        var removedComponents = GetComponentsToRenderOnLoad(sceneComponents.AllComponents).ToList();
                        componentsToRenderOnLoad.RemoveAll(c => removedComponents.Contains(c));
                    }

                    MoreAsync.CancelAndRenew(ref cancellationTokenSource);
                    sceneComponents.Destroy();
                    sceneComponents = null;
                    InitSceneComponents();
                    lock (componentsToUpdateOnLoad) {
                        componentsToUpdateOnLoad.AddRange(sceneComponents.AllComponents.Where(c => c.UpdateOnLoad));
                    }

                    lock (componentsToRenderOnLoad) {
                        componentsToRenderOnLoad.AddRange(GetComponentsToRenderOnLoad(sceneComponents.AllComponents));
                    }

                }

                var context = CreateTemplateContext();

                // Only persistent object components are applied, onto the existing Root.
                // Keep-on-load objects stay in place. The level's references to its own objects
                // are set once they all exist.
                parameters.Template.ApplyTo(Root, options: ApplyOptions.ObjectComponents | ApplyOptions.PersistentOnly | ApplyOptions.Create | ApplyOptions.ResolveReferences, ctx: context);

                // Breaks Root's link to the level's top-level template once the template has been
                // applied.
                Root.BreakTopLevelTemplate();

                // Releases the level template and each TObject in its Base chain; the loop stops
                // at the first Base that is null or not a TObject.
                for (TObject td = parameters.Template; td != null; td = td.Base as TObject) {
                    TemplateManager.Default.ReleaseTemplate(td);
                }
                parameters.Template = null;

                // The old level's objects are destroyed only now, after the new content exists.
                EndUnload();

                // Uses a "Level Components" child if the template created one; otherwise builds it
                // from LevelComponents.tx.
                InitLevelComponents();

                // Timing starts over for the new level: unpaused, zero total time, zero frame
                // counters and normal speed.
                Paused = false;
                totalTime = 0.0;
                totalConstantFrames = 0;
                totalFrames = 0;
                TimeSpeed = 1.0f;
            } finally {
                Root.FinishCreate();

                if (parameters.Play) {
                    Start();
                }
            }
        }
       
        /// <summary>
        /// Keeps the UpdateOnLoad components that belong to the before-3D or the after-3D render
        /// group.
        /// </summary>
        private IEnumerable<Component> GetComponentsToRenderOnLoad(IEnumerable<Component> components) {
            return components.Where(c => c.UpdateOnLoad && (c.GroupTable.IsInGroup(ComponentGroup.FromMethodInfo(componentBefore3DRenderMethod)) || c.GroupTable.IsInGroup(ComponentGroup.FromMethodInfo(componentAfter3DRenderMethod))));
        }

        /// <summary>
        /// Takes fresh snapshots of the keep-on-load UpdateOnLoad components, hides the keyboard,
        /// adds a glue state, turns on 3D scene rendering and disables the world Context.
        /// OnLoadedScene removes the glue state and re-enables Context.
        /// </summary>
        private void OnLoadingScene() {
            LoadingScene?.Invoke(this, null);
            componentsToUpdateOnLoad = EnumerateKeepOnLoadRoots().SelectMany(r => r.AllComponents.Where(c => c.UpdateOnLoad)).ToList();
            componentsToRenderOnLoad = GetComponentsToRenderOnLoad(componentsToUpdateOnLoad).ToList();

            InputManager.ShowKeyboard(false);
            GameApplication.Instance.AddGlueState(1);
            GameApplication.Instance.RenderFilterMask |= (int)GameApplication.RenderFilter.Scene3D;
            Context.Enabled = false;
        }

        /// <summary>
        /// Drops the update snapshot by setting it to null. The render list is cleared in place
        /// instead, because the render callbacks lock on it. Also applies the definition's
        /// SkipRenderFrames and frees unused resources.
        /// </summary>
        private void OnLoadedScene() {
            LoadedScene?.Invoke(this, null);
            componentsToUpdateOnLoad = null;
            componentsToRenderOnLoad.Clear();
            GameApplication.Instance.RemoveGlueState(1);
            GameApplication.Instance.SkipRenderFrames = GameApplication.Instance.GameDefinition.GetComponent<GameDefinitionComponent>().SkipRenderFrames;
            GameApplication.Instance.RemoveUnusedGlitchResources();
            Context.Enabled = true;
        }

        /// <summary>
        /// Runs the function on the loading pool. The optional ThreadInit hook runs first, and the
        /// world's Context becomes that thread's SynchronizationContext, so awaits inside the
        /// function continue through the world's context.
        /// </summary>
        public Task<TResult> RunTask<TResult>(Func<TResult> function) {
            return GameApplication.LoadingThreadPool.Run(() => {
                ThreadInit?.Invoke();
                SynchronizationContext.SetSynchronizationContext(Context);
                return function();
            });
        }

        /// <summary>
        /// Non-generic form: wraps the action in a function that returns true.
        /// </summary>
        public Task RunTask(System.Action action) {
            return RunTask(() => {
                action();
                return true;
            });
        }

        /// <summary>
        /// Optional hook run on the loading pool thread before each RunTask body.
        /// </summary>
        public static System.Action ThreadInit;

        public GameSynchronizationContext Context { get; } = new GameSynchronizationContext();

        /// <summary>
        /// These sources are renewed, not just cancelled: levelCancellationTokenSource on every
        /// level load and on disposal, cancellationTokenSource on a scene component reload and on
        /// disposal. Read the token properties again after a renewal to get the live token.
        /// </summary>
        CancellationTokenSource levelCancellationTokenSource = new CancellationTokenSource();
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public CancellationToken LevelCancellationToken { get { return levelCancellationTokenSource.Token; } }

        public CancellationToken CancellationToken { get { return cancellationTokenSource.Token; } }

        /// <summary>
        /// Tracks the task while it runs and removes it once it ends, whether it completes or
        /// throws. The removal is what lets the wait loop in World_Disposing finish.
        /// </summary>
        internal async Task<GameObject> RegisterObjectCreationTask(Task<GameObject> task) {
            objectCreationTasks.Add(task);
            try {
                return await task;
            } finally {
                objectCreationTasks.Remove(task);
            }
        }

        public TObject SaveToTemplate() {
            return Root.CreateTemplateFromRoot();
        }

        public void SaveToStream(Stream stream, string fileName) {
            SaveToTemplate().Save(stream, fileName);
        }

        /// <summary>
        /// Writes each named layer to its own file next to the level, in sorted order; for example,
        /// Levels/Arena.tx with layer Lighting gives Levels/Arena.Lighting.layer. The unlayered
        /// rest goes into the level file together with the layer list minus User, whose file the
        /// loader merges separately.
        /// </summary>
        public void SaveToFile(string fileName) {
            TObject template = SaveToTemplate();
            List<string> layers = template.DescendantsAndSelf()
                .Select(n => n.Node(TNode.LayerName).GetValue<string>(null))
                .Where(l => l != null)
                .Distinct()
                .ToList();
            layers.Sort();

            string directory = Path.GetDirectoryName(fileName);
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string layerExtension = ".layer";
            foreach (string layer in layers) {
                TObject layerTemplate = (TObject)template.ExtractLayer(layer);
                string layerPath = Path.Combine(directory, baseName + "." + layer + layerExtension);
                layerTemplate.Save(layerPath);
            }

            template = (TObject)template.ExtractLayer(null);
            using (TemplateWriter writer = TemplateWriter.FromFile(fileName)) {
                writer.WriteDefaultTemplate(template, layers.Where(l => l != "User"));
            }

            // Records the saved file, relative to the data path, as the current level.
            CurrentLevelPath = GameApplication.GetRelativeToDataPath(fileName);
        }

        /// <summary>
        /// Runs from Dispose through the Disposing event. The order matters: stop the components,
        /// cancel level work and wait for every pending object creation, then cancel the general
        /// token. Only then are objects, pools, scene components and Root torn down inside the
        /// world Context, and that Context is disposed last. Any failure is logged and rethrown.
        /// </summary>
        public void World_Disposing() {
            try {
                Stop();
                MoreAsync.CancelAndRenew(ref levelCancellationTokenSource);
                // Each pass waits on the first pending task. That task's own finally removes it
                // from the set, so the loop ends when none are left.
                while (objectCreationTasks.Any()) {
                    objectCreationTasks.First().WaitLoading();
                }
                MoreAsync.CancelAndRenew(ref cancellationTokenSource);

                using (Context.Scope()) {
                    BeginUnload();
                    EndUnload();
                    DestroyPools();
                    sceneComponents?.Destroy();
                    sceneComponents = null;
                    Root?.Destroy();
                    Root = null;
                }
                Context.Dispose();

                GameApplication.Instance.RemoveUnusedGlitchResources();
                GameApplication.Instance.AppResumed -= OnAppResumed;
                GameApplication.Instance.AppFocusGained -= OnAppFocusGained;
                GameApplication.Instance.AppMinimized -= OnAppMinimized;
                GameApplication.Instance.AppFocusLost -= OnAppFocusLost;
            } catch (Exception x) {
                Log.ErrorWhen(true, "Failed to dispose world", null, null, x);
                throw;
            }
        }

        /// <summary>
        /// Type-to-component cache filled by CalculateGlobalComponent. It is cleared whenever the
        /// scene or level component containers change.
        /// </summary>
        ConcurrentCache<Type, Component> globalComponents = new ConcurrentCache<Type, Component>(null);

        #region BitStream Serialization
        public BitStream.SerializerSettings SceneSerializersSettings { get; private set; }
        #endregion

        public event EventHandler LoadingScene;
        public event EventHandler LoadedScene;

        public LevelArguments CurrentLevelArguments { get; private set; }

        /// <summary>
        /// Everything runs inside the world Context scope. The native world must exist before Root
        /// is created and Visible is set, because the native wrappers throw on a zero handle. Scene
        /// components load from the given file unless disabled. An explicit server flag enables the
        /// Server component and sets the Client to the opposite.
        /// </summary>
        public World(bool headless = false, bool createSceneComponents = true, bool? server = null, string sceneComponentsFile = "SceneComponents.tx") {
            using (Context.Scope()) {
                // Stored once so that GetGlobalComponent passes the same delegate every time
                // instead of allocating a new lambda per call.
                calculateGlobalComponents = t => CalculateGlobalComponent(t);
                Headless = headless;
                IsServer = server;
                IsCompiling = false;
                TimeSpeed = 1.0f;
                totalTime = 0.0;
                totalConstantFrames = 0;
                totalFrames = 0;
                // A fixed step of 0.05 s gives 20 constant updates per simulated second, with at
                // most 4 run in a single update.
                ConstantDeltaTime = Time.FromSeconds(0.05f);
                MaxConstantFramesInOneUpdate = 4;
                MinConstantFramesInOneUpdate = 0;
                CurrentSoundListener = null;

                ConstructNative();
                InitializeOrdering();

                string rootName = Headless ? "Headless World" : "World";
                Root = CreateObject(null, rootName);
                Root.IsSceneRoot = true;
                Visible = !Headless;
                Root.KeepOnLoad = true;
                Root.CanSave = false;

                Disposing += World_Disposing;
                GameApplication.Instance.AppResumed += OnAppResumed;
                GameApplication.Instance.AppFocusGained += OnAppFocusGained;
                GameApplication.Instance.AppMinimized += OnAppMinimized;
                GameApplication.Instance.AppFocusLost += OnAppFocusLost;
                pauseNow = false;

                // Serializer settings for scene traffic. Engine types map to custom serializers,
                // several of which are given this world to resolve objects.
                SceneSerializersSettings = new BitStream.SerializerSettings();
                SceneSerializersSettings.ResolvedSerializersCache = new Dictionary<Type, BitStream.Serializer>();
                var customSerializers = new Dictionary<Type, BitStream.Serializer>();
                SceneSerializersSettings.CustomSerializers = customSerializers;
                customSerializers.Add(typeof(GameObject), new BitStream.UnresolvedGameObjectSerializer(this));
                customSerializers.Add(typeof(Component), new BitStream.UnresolvedComponentSerializer());
                customSerializers.Add(typeof(BitStream.UnresolvedGameObject), new BitStream.UnresolvedGameObjectSerializer(this));
                customSerializers.Add(typeof(BitStream.UnresolvedComponent), new BitStream.UnresolvedComponentSerializer());
                customSerializers.Add(typeof(RPC), new BitStream.RPCSerializer(this));
                customSerializers.Add(typeof(RemoteRequestContext.Response), new BitStream.RemoteRequestResponseSerializer());
                customSerializers.Add(typeof(CommanderComponent.Frame), new BitStream.FrameSerializer());
                customSerializers.Add(typeof(ServerData), new BitStream.ServerDataSerializer(this));
                customSerializers.Add(typeof(object), new BitStream.ObjectSerializer(this));
                customSerializers.Add(typeof(CancellationToken), new BitStream.CancellationTokenSerializer(this));

                // Registers the static forwarding callbacks rather than the public hooks, so later
                // changes to OnBeginRenderLayer or OnEndRenderLayer take effect without
                // registering again.
                SetRenderLayerHandlerCallbacks(BeginRenderLayerCallback, EndRenderLayerCallback);

                SceneComponentsFile = sceneComponentsFile;
                if (createSceneComponents) {
                    InitSceneComponents();
                }

                if (Server != null && IsServer.HasValue) {
                    Server.Enabled = IsServer.Value;
                    if (Client != null) {
                        Client.Enabled = !IsServer.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Binds the callback fields once per process, before any instance passes them to native
        /// code.
        /// </summary>
        static World() {
            GlobalExcludeLayers = new List<string>();
            BeginRenderLayerCallback = BeginRenderLayer;
            EndRenderLayerCallback = EndRenderLayer;
        }

        /// <summary>
        /// Reuses a "Scene Components" child of Root, or creates it from SceneComponentsFile with
        /// creation suspended. The KeepOnLoad mark is set before FinishCreate. The global cache is
        /// cleared first because lookups search this container.
        /// </summary>
        void InitSceneComponents() {
            ClearGlobalComponentCache();
            sceneComponents = Root.GetChildByName("Scene Components");
            if (sceneComponents == null) {
                sceneComponents = Root.AddGameObject(TObject.FromFile(SceneComponentsFile), "Scene Components", null, null, CreateOptions.SuspendCreate);
                // They outlive each level load; only ReloadSceneComponents makes them anew.
                sceneComponents.KeepOnLoad = true;
                sceneComponents.FinishCreate();
            }
        }

        /// <summary>
        /// Same pattern for level components. This container is not KeepOnLoad, so BeginUnload
        /// detaches it with the rest of the level and clears the field.
        /// </summary>
        void InitLevelComponents() {
            ClearGlobalComponentCache();
            levelComponents = Root.GetChildByName("Level Components");
            if (levelComponents == null) {
                levelComponents = Root.AddGameObject(TObject.FromFile("LevelComponents.tx"), "Level Components", null, null, CreateOptions.SuspendCreate);
                levelComponents.FinishCreate();
            }
        }

        /// <summary>
        /// True for exactly the two containers that global component lookups search.
        /// </summary>
        public bool IsGlobalComponentContainer(IGameNode node) {
            return node == sceneComponents || node == levelComponents;
        }

        public string CurrentLevelPath { get; private set; }

        /// <summary>
        /// Position of CurrentLevelPath in the game definition's level list.
        /// </summary>
        public int CurrentLevelIndex {
            get { return GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>().Levels.IndexOf(CurrentLevelPath); }
        }

        /// <summary>
        /// The setter always raises the changing event, even when the new value equals the current
        /// one.
        /// </summary>
        public SoundListenerComponent CurrentSoundListener {
            get { return currentSoundListener; }
            set {
                OnCurrentSoundListenerChanged(new ValueChangingEventArgs<SoundListenerComponent>(currentSoundListener, value));
                currentSoundListener = value;
            }
        }

        /// <summary>
        /// Root visibility is held by the native world; reads and writes go through the checked
        /// wrappers.
        /// </summary>
        public bool Visible {
            get { return IsRootVisible_private(((INativeReference)Root).Self); }
            set { SetRootVisible_private(((INativeReference)Root).Self, value); }
        }

        #region Events
        /// <summary>
        /// Each accessor is a cached global lookup and returns null when neither container holds a
        /// matching component. LevelReplay looks up LevelReplayComponent and returns it typed as
        /// ReplayComponent.
        /// </summary>
        public GUIComponent GUI { get { return this.GetGlobalComponent<GUIComponent>(); } }
        public TechniqueMapManagerComponent TechniqueMap { get { return this.GetGlobalComponent<TechniqueMapManagerComponent>(); } }
        public SynchronizationComponent Synchronization { get { return this.GetGlobalComponent<SynchronizationComponent>(); } }
        public CommanderComponent Commander { get { return this.GetGlobalComponent<CommanderComponent>(); } }
        public ReplayComponent LevelReplay { get { return this.GetGlobalComponent<LevelReplayComponent>(); } }
        public ClientComponent Client { get { return this.GetGlobalComponent<ClientComponent>(); } }
        public ServerComponent Server { get { return this.GetGlobalComponent<ServerComponent>(); } }
        public MatchmakingComponent Matchmaking { get { return this.GetGlobalComponent<MatchmakingComponent>(); } }
        public ShadowMapComponent ShadowMapComponent { get { return this.GetGlobalComponent<ShadowMapComponent>(); } }
        public StaticBatchingComponent StaticBatchingComponent { get { return this.GetGlobalComponent<StaticBatchingComponent>(); } }

        public PhysicsComponent Physics { get { return this.GetGlobalComponent<PhysicsComponent>(); } }

        public DlcComponent Dlc { get { return this.GetGlobalComponent<DlcComponent>(); } }
        public CrmManager CRM { get { return this.GetGlobalComponent<CrmManager>(); } }
        public SocialManager Social { get { return this.GetGlobalComponent<SocialManager>(); } }
        public ClanManager Clan { get { return this.GetGlobalComponent<ClanManager>(); } }
        public TemporaryCacheComponent TemporaryCache { get { return this.GetGlobalComponent<TemporaryCacheComponent>(); } }
        public ProfileManagerComponentBase Profile { get { return this.GetGlobalComponent<ProfileManagerComponentBase>(); } }
        public OfflineStoreBase OfflineStore { get { return this.GetGlobalComponent<OfflineStoreBase>(); } }
        public NotificationComponent Notification { get { return this.GetGlobalComponent<NotificationComponent>(); } }
        public PvsManager VisibilityManager { get { return this.GetGlobalComponent<PvsManager>(); } }
        public FriendsComponent Friends { get { return this.GetGlobalComponent<FriendsComponent>(); } }
        public MessagingManager Messaging { get { return this.GetGlobalComponent<MessagingManager>(); } }
        public QAAutomationComponent QAAutomation { get { return this.GetGlobalComponent<QAAutomationComponent>(); } }
        public CrossPromoComponent CrossPromo { get { return this.GetGlobalComponent<CrossPromoComponent>(); } }
        public OnlinePlatformComponent OnlinePlatform { get { return this.GetGlobalComponent<OnlinePlatformComponent>(); } }
        public AuthenticationComponent Authentication { get { return this.GetGlobalComponent<AuthenticationComponent>(); } }
        public SoundManagerComponent Audio { get { return this.GetGlobalComponent<SoundManagerComponent>(); } }
        public TrackingHitsComponent TrackingHits { get { return this.GetGlobalComponent<TrackingHitsComponent>(); } }
        public TrackingComponent Tracking { get { return this.GetGlobalComponent<TrackingComponent>(); } }
        public BrowserComponent Browser { get { return this.GetGlobalComponent<BrowserComponent>(); } }
        public LocalStorageComponent LocalStorage { get { return this.GetGlobalComponent<LocalStorageComponent>(); } }
        public DeviceEventDispatcherComponent DeviceEventDispatcher { get { return this.GetGlobalComponent<DeviceEventDispatcherComponent>(); } }
        public LocalizationComponent Localization { get { return this.GetGlobalComponent<LocalizationComponent>(); } }
        public LocalizationFormatterComponent LocalizationFormatter { get { return this.GetGlobalComponent<LocalizationFormatterComponent>(); } }
        public CreditsComponent Credits { get { return this.GetGlobalComponent<CreditsComponent>(); } }
        public AntiCheatManagerComponent AntiCheatManager { get { return this.GetGlobalComponent<AntiCheatManagerComponent>(); } }
        public OutlineManagerComponent OutlineManager { get { return this.GetGlobalComponent<OutlineManagerComponent>(); } }
        public IBLManagerComponent IBLManager { get { return this.GetGlobalComponent<IBLManagerComponent>(); } }
        public IrradianceManagerComponent IrradianceManager { get { return this.GetGlobalComponent<IrradianceManagerComponent>(); } }
        public UserPreferencesComponent UserPreferences { get { return this.GetGlobalComponent<UserPreferencesComponent>(); } }

        /// <summary>
        /// Searches the scene components first, then the level components, and returns the first
        /// component assignable to t; null containers are skipped. A derived component satisfies a
        /// lookup by base type, as with ProfileManagerComponentBase.
        /// </summary>
        Component CalculateGlobalComponent(Type t) {
            var scene = new GameObject[] { sceneComponents, levelComponents }.Where(g => g != null);
            return scene.SelectMany(g => g.AllComponents).Where(x => t.IsInstanceOfType(x)).FirstOrDefault();
        }

        Func<Type, Component> calculateGlobalComponents;
        /// <summary>
        /// The cache computes a type's result with CalculateGlobalComponent and then reuses it
        /// until ClearGlobalComponentCache.
        /// </summary>
        public T GetGlobalComponent<T>() where T : Component {
            return (T)globalComponents.Get(typeof(T), calculateGlobalComponents);
        }

        void ClearGlobalComponentCache() {
            globalComponents.Clear();
        }

        #endregion
        /// <summary>
        /// Looks up the hook methods on Component by name. These become the group keys for update,
        /// physics, post, constant, editor, render and 3D-render dispatch.
        /// </summary>
        void InitializeOrdering() {
            componentUpdateMethod = typeof (Component).GetMethod("OnUpdate");
            componentPhysicsUpdateMethod = typeof(Component).GetMethod("OnPhysicsUpdate");
            componentPostUpdateMethod = typeof (Component).GetMethod("OnPostUpdate");
            componentConstantUpdateMethod = typeof (Component).GetMethod("OnConstantUpdate");
            componentEditorUpdateMethod = typeof (Component).GetMethod("OnEditorUpdate");
            componentRenderMethod = typeof (Component).GetMethod("OnRender");
            componentBefore3DRenderMethod = typeof(Component).GetMethod("OnBefore3DRender");
            componentAfter3DRenderMethod = typeof(Component).GetMethod("OnAfter3DRender");
        }

        /// <summary>
        /// For ActiveOnly groups, an existing cache gains or loses the component as it activates or
        /// deactivates, and the added or removed handlers fire to match; groups without a cache are
        /// skipped. For other groups membership does not change and only the enable and disable
        /// hooks are called.
        /// </summary>
        void OnGroupComponentActiveChanged(Component component) {
            foreach (ComponentGroup group in component.GroupTable.ExistingGroups) {
                if (group.ActiveOnly) {
                    IComponentGroupCache cache;
                    if (componentGroupCaches.TryGetValue(group, out cache)) {
                        if (component.Active) {
                            cache.Add(component);

                            OnGroupComponentAdded(component, group);
                            OnGroupComponentEnabled(component, group);
                        } else {
                            cache.Remove(component);

                            OnGroupComponentDisabled(component, group);
                            OnGroupComponentRemoved(component, group);
                        }
                    }
                } else {
                    if (component.Active) {
                        OnGroupComponentEnabled(component, group);
                    } else {
                        OnGroupComponentDisabled(component, group);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the component to each existing cache of its groups. An ActiveOnly group accepts it
        /// only if it is already active; otherwise OnGroupComponentActiveChanged adds it later.
        /// Groups without a cache are skipped, because a new cache is seeded from Root when it is
        /// created.
        /// </summary>
        void OnGroupComponentAdded(Component component) {
            foreach (ComponentGroup group in component.GroupTable.ExistingGroups) {
                if (!group.ActiveOnly || component.Active) {
                    IComponentGroupCache cache;
                    if (componentGroupCaches.TryGetValue(group, out cache)) {
                        cache.Add(component);

                        OnGroupComponentAdded(component, group);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the component from every existing cache of its groups, whatever their ActiveOnly
        /// setting, and fires the removed handlers for each.
        /// </summary>
        void OnGroupComponentRemoved(Component component) {
            foreach (ComponentGroup group in component.GroupTable.ExistingGroups) {
                IComponentGroupCache cache;
                if (componentGroupCaches.TryGetValue(group, out cache)) {
                    cache.Remove(component);

                    OnGroupComponentRemoved(component, group);
                }
            }
        }

        /// <summary>
        /// Handlers run in subscription order; if one throws, the rest do not run.
        /// </summary>
        void OnGroupComponentAdded(Component component, ComponentGroup group) {
            List<Action<Component, ComponentGroup>> handlers;
            if (groupAddedHandlers.TryGetValue(group, out handlers)) {
                foreach (var handler in handlers) {
                    handler(component, group);
                }
            }
        }

        void OnGroupComponentRemoved(Component component, ComponentGroup group) {
            List<Action<Component, ComponentGroup>> handlers;
            if (groupRemovedHandlers.TryGetValue(group, out handlers)) {
                foreach (var handler in handlers) {
                    handler(component, group);
                }
            }
        }

        void OnGroupComponentEnabled(Component component, ComponentGroup group) {

        }

        void OnGroupComponentDisabled(Component component, ComponentGroup group) {

        }

        /// <summary>
        /// Uses ComponentGroup.EqualityComparer, so equal groups built separately, such as the
        /// group built from the same MethodInfo on every frame, share one cache.
        /// </summary>
        Dictionary<ComponentGroup, IComponentGroupCache> componentGroupCaches = new Dictionary<ComponentGroup, IComponentGroupCache>(new ComponentGroup.EqualityComparer());

        /// <summary>
        /// Creates the cache on the first request. After that, the add, remove and active-change
        /// paths keep it current.
        /// </summary>
        private IComponentGroupCache GetActiveComponentsCache(ComponentGroup group) {
            IComponentGroupCache cache;
            if (!componentGroupCaches.TryGetValue(group, out cache)) {
                cache = CreateActiveComponentCache(group);
            }
            return cache;
        }

        /// <summary>
        /// The group is registered with ComponentGroupTable first. The cache is then seeded with
        /// Root's currently active members of the group, kept in scene order.
        /// </summary>
        private IComponentGroupCache CreateActiveComponentCache(ComponentGroup group) {
            // make sure the group is created in the table
            ComponentGroupTable.OnGroupCreated(group);

            IComponentGroupCache cache = new OrderedComponentCache(Root.AllActiveComponents.Where(c => c.GroupTable.IsInGroup(group)));
            componentGroupCaches[group] = cache;

            return cache;
        }

        public IEnumerable<Component> EnumerateGroupComponents(ComponentGroup group) {
            return GetActiveComponentsCache(group).Components;
        }

        public IEnumerable<Component> EnumerateActiveComponents(MethodInfo method) {
            return EnumerateGroupComponents(ComponentGroup.FromMethodInfo(method));
        }

        /// <summary>
        /// typeof(Component) skips the caches and returns every active component under Root. Any
        /// other type uses a group built from that type.
        /// </summary>
        public IEnumerable<Component> EnumerateActiveComponents(Type type) {
            if (type == typeof(Component))
                return Root.AllActiveComponents;

            return EnumerateGroupComponents(ComponentGroup.FromType(type));
        }

        /// <summary>
        /// Results are cast to T, so each member of the type's group must be a T.
        /// </summary>
        public IEnumerable<T> EnumerateActiveComponents<T>() where T : class {
            return EnumerateActiveComponents(typeof(T)).Cast<T>();
        }

        internal void OnComponentActiveChanged(Component component) {
            OnGroupComponentActiveChanged(component);
        }

        /// <summary>
        /// Hands the native PVS manager handle to the component. After disposal the wrapper throws
        /// ObjectDisposedException.
        /// </summary>
        internal void InitPvsManager(PvsManager pvsManager) {
            pvsManager.InitHandle(GetPvsManagerHandle());
        }

        #region Update

        /// <summary>
        /// Pauses at once. Setting pauseNow parks the rest of the current OnUpdate loop, the resume
        /// callback is stored, and the mode becomes PlayingPaused, which makes IsPlaying false.
        /// </summary>
        public void PauseNow(ResumeDelegate resumeDelegate) {
            pauseNow = true;
            this.resumeDelegate = resumeDelegate;
            PlayMode = PlayMode.PlayingPaused;
        }

        /// <summary>
        /// Clears the flag, runs the resume callback once and forgets it, then updates the parked
        /// components from a copy of the list. If one of them pauses again, the rest are parked
        /// anew, so a later resume carries on from there.
        /// </summary>
        public void ResumeNow() {
            pauseNow = false;
            if (resumeDelegate != null) {
                resumeDelegate();
                resumeDelegate = null;
            }

            var components = new List<Component>();
            components.AddRange(resumeComponents);
            resumeComponents.Clear();
            foreach (Component component in components) {
                if (!pauseNow) {
                    Component.Events.Update(component);
                } else {
                    resumeComponents.Add(component);
                }
            }
        }

        /// <summary>
        /// Leaves a debugging pause without running the resume callback or the parked components.
        /// </summary>
        public void StopDebugging() {
            resumeDelegate = null;
            pauseNow = false;
            resumeComponents.Clear();
        }

        public int ConstantFramesInThisUpdate { get; set; }

        /// <summary>
        /// With ExceptionOccured subscribers attached, exceptions go to HandleException and are
        /// rethrown only when it returns true. With none attached, they propagate directly.
        /// </summary>
        internal void Update(double dt) {
            if (ShouldHandleException) {
                try {
                    UpdateUnhandled(dt);
                } catch (Exception x) {
                    if (HandleException(x)) {
                        throw;
                    }
                }
            } else {
                UpdateUnhandled(dt);
            }
        }

        /// <summary>
        /// While loading, only the snapshot from OnLoadingScene is updated, under the application
        /// context, and the rest of the frame is skipped. Otherwise the work queued on Context runs
        /// before the frame.
        /// </summary>
        internal void UpdateUnhandled(double dt) {
            if (PlayMode == PlayMode.Loading) {
                using (GameApplication.Instance.Context.Scope()) {
                    lock (componentsToUpdateOnLoad) {
                        foreach (Component component in componentsToUpdateOnLoad) {
                            Component.Events.Update(component);
                        }
                    }
                }
                return;
            }

            using (Context.Scope()) {
                Context.ExecuteItems();
                _Update(dt);
            }
        }

        /// <summary>
        /// Replays exceptions queued during loading. Their handlers' results are not acted on here,
        /// so nothing is rethrown.
        /// </summary>
        public void ProcessQueuedException() {
            while (exceptionQueue.Count != 0) {
                HandleException(exceptionQueue.Dequeue());
            }
        }

        /// <summary>
        /// True as soon as one or more handlers are attached.
        /// </summary>
        public bool ShouldHandleException {
            get { return (ExceptionOccured?.GetInvocationList()?.Length ?? 0) != 0; }
        }

        /// <summary>
        /// Returns true when the caller should rethrow. While loading with handlers attached, the
        /// exception is queued and false is returned. Otherwise handlers run in order with one
        /// shared args object, and the first that sets Cancel ends the call with false. If no
        /// handler cancels, or none exists, the exception is logged as fatal and true is returned.
        /// </summary>
        public bool HandleException(Exception exception) {
            Delegate[] exceptionHandlers = ExceptionOccured?.GetInvocationList();
            if (exceptionHandlers != null) {
                if (PlayMode == PlayMode.Loading && exceptionHandlers.Length != 0) {
                    exceptionQueue.Enqueue(exception);
                    return false;
                }

                var args = new ExceptionOccuredArgs(exception);
                foreach (ExceptionOccuredEventHandler handler in exceptionHandlers) {
                    handler(this, args);
                    if (args.Cancel) {
                        return false;
                    }
                }
            }

            Log.Fatal("[Managed] An exception has occured while updating : Exception not handled (Throw). ", null, null, exception);
            return true;
        }

        /// <summary>
        /// While enabled, replaces the real frame delta with a fixed step, one-thirtieth of a
        /// second by default.
        /// </summary>
        internal bool ForceConstantUpdateEnabled { get; set; }

        internal Time ForceConstantUpdateTime { get; set; } = Time.FromSeconds(1.0f / 30.0f);

        /// <summary>
        /// Per-frame order: make sure a camera exists, derive the scaled time, replay load-time
        /// exceptions, run OnUpdate, run the due constant frames, then animations, physics and
        /// post-update.
        /// </summary>
        void _Update(double dt) {
            // A non-headless world always renders with some camera. The first camera not marked
            // EditorOnly is used, and when there is none a "Main Camera" object is created.
            if (!Headless && MainCamera == null) {
                MainCamera = Root.AllComponents.OfType<CameraComponent>().FirstOrDefault(X => !X.GameObject.EditorOnly);
                if (MainCamera == null) {
                    MainCamera = Root.AddGameObject(null, "Main Camera").AddComponent<CameraComponent>();
                }
            }

            // A single step runs one frame of one-thirtieth of a second as Playing and ends in
            // PlayingPaused below. Switching to Playing can start the world through
            // OnPlayModeChanged.
            bool step = PlayMode == PlayMode.PlayingStep;
            if (step) {
                dt = 1.0 / 30.0;
                PlayMode = PlayMode.Playing;
            }

            if (ForceConstantUpdateEnabled) {
                dt = ForceConstantUpdateTime.Seconds;
            }

            // Time is scaled: a 0.016 s frame at TimeSpeed 0.5 adds 0.008 s. When pauseNow is
            // still set while playing, the mode was switched back to Playing after PauseNow, so
            // the parked work resumes first.
            if (IsPlaying()) {
                time = dt * TimeSpeed;
                totalTime += time;
                if (pauseNow) {
                    ResumeNow();
                }
            } else {
                time = 0.0;
            }

            // Exceptions queued during loading are handled here, once loading has ended.
            ProcessQueuedException();

            // Due frames come from total time, not from summed deltas. TotalTime 0.37 s over 0.05
            // s floors to 7; with 5 already run, 2 are due this update, capped at
            // MaxConstantFramesInOneUpdate. The count starts at 0 so that a paused or stopped
            // world gets none unless a minimum is forced.
            ConstantFramesInThisUpdate = 0;
            if (PlayMode == PlayMode.Playing && Started) {
                if (!Paused) {
                    totalFrames++;
                    int constantFrames = GameMath.FloorInt(TotalTime / ConstantDeltaTime);
                    ConstantFramesInThisUpdate = constantFrames - totalConstantFrames;
                    if (ConstantFramesInThisUpdate > MaxConstantFramesInOneUpdate) {
                        ConstantFramesInThisUpdate = MaxConstantFramesInOneUpdate;
                    }

                    // Parked components from an earlier frame are dropped; each frame starts its
                    // own OnUpdate list.
                    resumeComponents.Clear();
                    GameApplication.Instance.PackManager.Update();
                    foreach (Component component in EnumerateActiveComponents(componentUpdateMethod)) {
                        if (!pauseNow) {
                            Component.Events.Update(component);
                        } else {
                            resumeComponents.Add(component);
                        }
                    }
                } else {
                    // While paused, only components that opted into UpdateOnPause receive
                    // OnUpdate, and no time passes.
                    foreach (Component component in EnumerateActiveComponents(componentUpdateMethod).Where(x => x.UpdateOnPause)) {
                        Component.Events.Update(component);
                    }
                }
            }

            // A forced minimum raises the count and is then used up. pendingMinFrames counts the
            // forced frames still owed, and any the loop below cannot run because the world
            // stopped playing are added back for the next update. Example: a minimum of 3 while
            // not playing runs nothing and carries 3 over.
            ConstantFramesInThisUpdate = System.Math.Max(ConstantFramesInThisUpdate, MinConstantFramesInOneUpdate);
            int pendingMinFrames = MinConstantFramesInOneUpdate;
            MinConstantFramesInOneUpdate = 0;

            // Forced frames run ahead of the clock. Advancing totalTime by the frames about to run
            // keeps floor(TotalTime / ConstantDeltaTime) from falling behind totalConstantFrames,
            // which would give negative due counts later. For example, 2 forced frames add 0.1 s.
            // The flag clears after one use.
            if (EnsureTotalTimeValidity) {
                EnsureTotalTimeValidity = false;
                totalTime += ConstantDeltaTime.Seconds * ConstantFramesInThisUpdate;
            }

            // The loop stops as soon as the world stops playing, for instance when a constant
            // update pauses it.
            while (ConstantFramesInThisUpdate > 0) {
                if (!IsPlaying()) {
                    break;
                }
                ConstantUpdate();
                ConstantFramesInThisUpdate--;
                totalConstantFrames++;
                if (pendingMinFrames > 0) {
                    pendingMinFrames--;
                }
            }

            if (pendingMinFrames != 0) {
                MinConstantFramesInOneUpdate += pendingMinFrames;
            }

            // Animations advance before physics, and post-update runs last, after both.
            UpdateAnimations();
            UpdatePhysics();
            PostUpdate();

            // A single step always ends paused, whatever mode the frame ran in.
            if (step) {
                PlayMode = PlayMode.PlayingPaused;
            }
        }

        /// <summary>
        /// InConstantUpdate is true for the whole call. The Commander, when present, updates before
        /// any component's OnConstantUpdate.
        /// </summary>
        void ConstantUpdate() {
            InConstantUpdate = true;
            if (IsPlaying()) {
                Commander?.CommanderUpdate();
                foreach (Component component in EnumerateActiveComponents(componentConstantUpdateMethod)) {
                    Component.Events.ConstantUpdate(component);
                }
            }
            InConstantUpdate = false;
        }

        /// <summary>
        /// Runs only for the application's current world and never when headless. While playing,
        /// animations advance by DeltaTime; otherwise only transforms are recomputed. Animation
        /// callbacks are flushed in both cases.
        /// </summary>
        void UpdateAnimations() {
            if (!Headless && GameApplication.Instance.World == this) {
                if (IsPlaying()) {
                    UpdateAnimations_private(DeltaTime.Seconds);
                } else {
                    UpdateTransformations_private();
                }
                FlushAnimationCallbacks_private();
            }
        }

        /// <summary>
        /// Evaluates animations without advancing time.
        /// </summary>
        public void DryUpdateAnimations() {
            UpdateAnimations_private(0.0);
        }

        /// <summary>
        /// Post-update runs only while playing, after animations and physics.
        /// </summary>
        void PostUpdate() {
            if (IsPlaying()) {
                foreach (Component component in EnumerateActiveComponents(componentPostUpdateMethod)) {
                    Component.Events.PostUpdate(component);
                }
            }
        }

        #endregion

        #region Render

        /// <summary>
        /// Temporarily makes this world the application's current world so that the shared renderer
        /// draws it. Any exception from rendering is caught and discarded, and the previous world
        /// is restored either way.
        /// </summary>
        public void Render(RenderTarget target, CameraComponent camera, GameApplication.RenderFilter filter = GameApplication.RenderFilter.Scene3D, GameObject root = null) {
            World previousWorld = GameApplication.Instance.World;
            try {
                GameApplication.Instance.World = this;
                GameApplication.Instance.Render(target, camera, filter, root);
            } catch (Exception) {
            }
            GameApplication.Instance.World = previousWorld;
        }

        /// <summary>
        /// viewId zero means the main screen: renderInfo is rebuilt from the main camera and the
        /// screen size. Any other view keeps the renderInfo set through RenderInfo and only gets
        /// its ViewId, with MenuVisible false. No component renders while loading.
        /// </summary>
        internal void OnBeginRender(IntPtr viewId) {
            if (viewId == IntPtr.Zero) {
                renderInfo = default(RenderInfo);
                renderInfo.Camera = MainCamera;
                renderInfo.DebugVisible = false;
                renderInfo.EditorVisible = false;
                renderInfo.MenuVisible = true;
                renderInfo.IsEditorView = false;
                renderInfo.Width = RenderTarget.ScreenRenderTarget.Width;
                renderInfo.Height = RenderTarget.ScreenRenderTarget.Height;
                renderInfo.PostProcessVisible = true;
            }
            renderInfo.ViewId = viewId;
            renderInfo.MenuVisible = viewId == IntPtr.Zero;

            if (PlayMode != PlayMode.Loading) {
                foreach (Component component in EnumerateActiveComponents(componentRenderMethod)) {
                    Component.Events.Render(component);
                }
            }
        }

        internal void OnEndRender() {
        }

        /// <summary>
        /// Same renderInfo setup as OnBeginRender. While loading, only the on-load render list is
        /// drawn, under its lock, because the loading thread edits that list.
        /// </summary>
        internal void OnBefore3DRender(IntPtr viewId) {
            if (viewId == IntPtr.Zero) {
                renderInfo = default(RenderInfo);
                renderInfo.Camera = MainCamera;
                renderInfo.DebugVisible = false;
                renderInfo.EditorVisible = false;
                renderInfo.IsEditorView = false;
                renderInfo.MenuVisible = true;
                renderInfo.Width = RenderTarget.ScreenRenderTarget.Width;
                renderInfo.Height = RenderTarget.ScreenRenderTarget.Height;
                renderInfo.PostProcessVisible = true;
            }
            renderInfo.ViewId = viewId;
            renderInfo.MenuVisible = viewId == IntPtr.Zero;

            lock (componentsToRenderOnLoad) {
                IEnumerable<Component> components = PlayMode != PlayMode.Loading
                    ? EnumerateActiveComponents(componentBefore3DRenderMethod)
                    : componentsToRenderOnLoad;
                foreach (Component component in components) {
                    Component.Events.Before3DRender(component);
                }
            }
        }

        /// <summary>
        /// Counterpart of OnBefore3DRender for the after-3D hook, with the same loading rules.
        /// </summary>
        internal void OnAfter3DRender(IntPtr viewId) {
            if (viewId == IntPtr.Zero) {
                renderInfo = default(RenderInfo);
                renderInfo.Camera = MainCamera;
                renderInfo.DebugVisible = false;
                renderInfo.EditorVisible = false;
                renderInfo.IsEditorView = false;
                renderInfo.MenuVisible = true;
                renderInfo.Width = RenderTarget.ScreenRenderTarget.Width;
                renderInfo.Height = RenderTarget.ScreenRenderTarget.Height;
                renderInfo.PostProcessVisible = true;
            }
            renderInfo.ViewId = viewId;
            renderInfo.MenuVisible = viewId == IntPtr.Zero;

            lock (componentsToRenderOnLoad) {
                IEnumerable<Component> components = PlayMode != PlayMode.Loading
                    ? EnumerateActiveComponents(componentAfter3DRenderMethod)
                    : componentsToRenderOnLoad;
                foreach (Component component in components) {
                    Component.Events.After3DRender(component);
                }
            }
        }

        /// <summary>
        /// Lets a non-main view supply its own camera and sizes; the render callbacks keep this
        /// value for any view other than zero.
        /// </summary>
        internal RenderInfo RenderInfo {
            get { return renderInfo; }
            set { renderInfo = value; }
        }

        #endregion

        public GameObject Root { get; private set; }

        public GameObject LevelComponents { get { return levelComponents; } }

        public GameObject SceneComponents { get { return sceneComponents; } }

        string SceneComponentsFile { get; set; }

        public bool Headless { get; private set; }

        public bool? IsServer { get; private set; }

        public bool IsCompiling { get; set; }

        /// <summary>
        /// Setting the camera does nothing on a headless world. Otherwise it stores the camera and
        /// passes its native pointer, or zero for null, to the native world.
        /// </summary>
        public CameraComponent MainCamera {
            get { return mainCamera; }
            set {
                if (!Headless) {
                    mainCamera = value;
                    IntPtr nativeCamera = mainCamera != null ? ((INativeReference)mainCamera).Self : IntPtr.Zero;
                    SetActiveCamera(nativeCamera);
                }
            }
        }

        public event EventHandler<SetActiveCameraEventArgs> OnActiveCameraChanged;

        /// <summary>
        /// Subscribers are told before the native camera changes; the event args carry no data.
        /// </summary>
        void SetActiveCamera(IntPtr nativeCamera) {
            OnActiveCameraChanged?.Invoke(this, new SetActiveCameraEventArgs());
            SetActiveCamera_private(nativeCamera);
        }

        /// <summary>
        /// Static and marked for ahead-of-time reverse P/Invoke, so native code can call it without
        /// an instance. It forwards to the public hook when one is set.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(RenderLayerHandlerCallback))]
        static void BeginRenderLayer(int renderLayer) {
            OnBeginRenderLayer?.Invoke(renderLayer);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(RenderLayerHandlerCallback))]
        static void EndRenderLayer(int renderLayer) {
            OnEndRenderLayer?.Invoke(renderLayer);
        }

        #region Time

        public bool Paused { get; private set; }

        /// <summary>
        /// Playing means PlayMode is Playing, the world is started and it is not Paused. Constant
        /// updates, physics and post-update all require it.
        /// </summary>
        bool IsPlaying() {
            return PlayMode == PlayMode.Playing && Started && !Paused;
        }

        /// <summary>
        /// Multiplier applied to each frame delta; a value of 0 freezes time while components still
        /// receive OnUpdate.
        /// </summary>
        public float TimeSpeed { get; set; }

        /// <summary>
        /// totalTime is kept as a double and converted to float when read.
        /// </summary>
        public Time TotalTime { get { return Time.FromSeconds((float)totalTime); } }

        public Time DeltaTime { get { return Time.FromSeconds((float)time); } }

        public Time ConstantDeltaTime { get; private set; }

        public int MaxConstantFramesInOneUpdate { get; private set; }

        public int MinConstantFramesInOneUpdate { get; internal set; }

        public bool EnsureTotalTimeValidity { get; set; }

        public int TotalConstantFrames { get { return totalConstantFrames; } }

        public int TotalFrames { get { return totalFrames; } }

        /// <summary>
        /// Posted to Context, so Paused changes when the queued work runs, not at the moment of the
        /// call.
        /// </summary>
        [Scriptable]
        public void Pause() {
            Context.Post(_ => {
                Paused = true;
            }, null);
        }

        [Scriptable]
        public void Unpause() {
            Context.Post(_ => {
                Paused = false;
            }, null);
        }

        #endregion

        /// <summary>
        /// Fixed-rate physics stepping, configured from the game definition when the regulator is
        /// created, with 60 frames per second and 4 steps per update used when no definition
        /// exists.
        /// </summary>
        Ixtarex.Util.FrameRegulator physicsFrameRegulator = new Ixtarex.Util.FrameRegulator { FrameRate = GameApplication.Instance.GameDefinition?.GetComponent<GameDefinitionComponent>().PhysicsFramerate ?? 60.0f, MaxFramesPerUpdate = GameApplication.Instance.GameDefinition?.GetComponent<GameDefinitionComponent>().PhysicsMaxFramesPerUpdate ?? 4 };
        /// <summary>
        /// Step length times the steps granted for this update. It is non-zero only while
        /// OnPhysicsUpdate hooks run inside UpdatePhysics.
        /// </summary>
        public Time PhysicsDeltaTime {
            get { return Time.FromSeconds(physicsFrameRegulator.DeltaTime) * physicsFrame; }
        }

        /// <summary>
        /// Does nothing without a PhysicsComponent. While playing, the regulator converts DeltaTime
        /// into a whole number of steps; the OnPhysicsUpdate hooks run once, then the simulation
        /// advances that many fixed steps.
        /// </summary>
        void UpdatePhysics() {
            if (Physics == null) {
                return;
            }
            if (IsPlaying()) {
                physicsFrame = physicsFrameRegulator.Update(DeltaTime.Seconds);
                foreach (Component component in EnumerateActiveComponents(componentPhysicsUpdateMethod)) {
                    Component.Events.PhysicsUpdate(component);
                }
                for (int i = 0; i < physicsFrame; i++) {
                    Physics.UpdatePhysics(physicsFrameRegulator.DeltaTime);
                }
                physicsFrame = 0;
            }

            // The visual debugger updates even when paused, but not while loading.
            if (this.PlayMode != PlayMode.Loading) {
                Physics.UpdateVisualDebugger();
            }
        }

        /// <summary>
        /// Explicit opt-in to the legacy collider queries. The property below also reports true
        /// whenever Physics is missing.
        /// </summary>
        bool supportsLegacyColliders;

        // Without a PhysicsComponent the legacy colliders answer the queries.
        internal bool SupportsLegacyColliders { get { return supportsLegacyColliders || Physics == null; } set { supportsLegacyColliders = value; } }

        /// <summary>
        /// Each hit shortens the line to that point, so later handlers can only report closer hits.
        /// Example: a 10-unit line hit at 6 by one handler is tested up to 6 by the next. The loop
        /// stops early when the line shrinks to zero length.
        /// </summary>
        public CollisionResult CollideClosestWithLine(Line3 line, CollisionMask layerMask = CollisionMask.DefaultQuery) {
            if (SupportsLegacyColliders) {
                CollisionResult collisionResult = CollisionResult.False;

                var handlers = EnumerateActiveComponents<ICollisionHandler>().Where(c => !IsViewSpace(c, layerMask));
                foreach (var handler in handlers) {
                    CollisionResult result = handler.CollideClosestWithLine(line, layerMask);
                    if (result.Collided) {
                        collisionResult = result;
                        line.End = result.CollisionPoint;

                        if ((line.End - line.Start).LengthSq == 0) {
                            break;
                        }
                    }
                }

                return collisionResult;
            } else {
                // Without legacy colliders, every query goes to the PhysicsComponent.
                return ((ICollisionHandler)Physics).CollideClosestWithLine(line, layerMask);
            }
        }

        /// <summary>
        /// Only editor queries skip handlers whose object, or any of its parents, has a
        /// ViewspaceComponent.
        /// </summary>
        private bool IsViewSpace(ICollisionHandler handler, CollisionMask layerMask) {
            Component component = (Component)handler;
            if (layerMask == CollisionMask.Editor) {
                return component.GameObject.ParentsAndSelf.Where(o => o.GetComponent<ViewspaceComponent>() != null).Any();
            }
            return false;
        }

        /// <summary>
        /// Any stops at the first handler that reports a hit.
        /// </summary>
        public bool CollideAnyWithLine(Line3 line, CollisionMask layerMask = CollisionMask.DefaultQuery) {
            if (SupportsLegacyColliders) {
                return EnumerateActiveComponents<ICollisionHandler>().Where(c => !IsViewSpace(c, layerMask)).Any(c => c.CollideAnyWithLine(line, layerMask));
            } else {
                return ((ICollisionHandler)Physics).CollideAnyWithLine(line, layerMask);
            }
        }

        /// <summary>
        /// Concatenates every handler's hits in enumeration order. The sequence is evaluated lazily
        /// when the caller enumerates it.
        /// </summary>
        public IEnumerable<CollisionResult> CollideAllWithLine(Line3 line, CollisionMask layerMask = CollisionMask.DefaultQuery) {
            if (SupportsLegacyColliders) {
                return EnumerateActiveComponents<ICollisionHandler>().Where(c => !IsViewSpace(c, layerMask)).SelectMany(c => c.CollideAllWithLine(line, layerMask));
            } else {
                return ((ICollisionHandler)Physics).CollideAllWithLine(line, layerMask);
            }
        }

        /// <summary>
        /// Unlike the line queries, this one applies no view-space filter.
        /// </summary>
        public IEnumerable<ICollider> CollideWithCollider(ICollider collider) {
            if (SupportsLegacyColliders) {
                return EnumerateActiveComponents<ICollisionHandler>().SelectMany(c => c.CollideWithCollider(collider));
            } else {
                return ((ICollisionHandler)Physics).CollideWithCollider(collider);
            }
        }

        /// <summary>
        /// Keeps the hit whose point is nearest to the collider object's world position, compared
        /// by squared distance. Returns CollisionResult.False when nothing collides.
        /// </summary>
        public CollisionResult CollideClosestWithCollider(ICollider collider, Vector3 displacement) {
            if (SupportsLegacyColliders) {
                float minDist = Single.MaxValue;
                CollisionResult collisionResult = CollisionResult.False;

                foreach (var handler in EnumerateActiveComponents<ICollisionHandler>()) {
                    CollisionResult result = handler.CollideClosestWithCollider(collider, displacement);
                    if (result.Collided) {
                        float distSqr = result.CollisionPoint.DistanceSq(collider.GameObject.WorldPosition);
                        if (distSqr < minDist) {
                            collisionResult = result;
                            minDist = distSqr;
                        }
                    }
                }
                return collisionResult;
            } else {
                return ((ICollisionHandler)Physics).CollideClosestWithCollider(collider, displacement);
            }
        }

        #region GameObjectPools

        /// <summary>
        /// Pools keyed by template instance; the same template object always maps to the same pool.
        /// </summary>
        Dictionary<TObject, GameObjectPool> gameObjectPools = new Dictionary<TObject, GameObjectPool>();

        public GameObjectPool TryGetGameObjectPool(TObject template) {
            GameObjectPool gameObjectPool;
            gameObjectPools.TryGetValue(template, out gameObjectPool);
            return gameObjectPool;
        }

        /// <summary>
        /// Creates and registers a pool on the first request for a template.
        /// </summary>
        public GameObjectPool GetGameObjectPool(TObject template) {
            GameObjectPool gameObjectPool = TryGetGameObjectPool(template);
            if (gameObjectPool == null) {
                gameObjectPool = new GameObjectPool(this, template);
                gameObjectPools[template] = gameObjectPool;
            }
            return gameObjectPool;
        }

        /// <summary>
        /// Formats each pool's recycling and memory efficiency as percentages, so 0.875 becomes
        /// 87.5%, along with its take and create totals.
        /// </summary>
        private void LogGameObjectPools() {
            var sb = new System.Text.StringBuilder();
            foreach (GameObjectPool pool in gameObjectPools.Values) {
                sb.AppendFormat("Template -> {0}\n", pool.Template.SourceName);
                sb.AppendFormat("   Recycling efficiency = {0:0.0}%  Memory efficiency = {1:0.0}%\n", 
                    pool.UsageInfo.RecyclingEfficiency * 100f, pool.UsageInfo.MemoryEfficiency * 100f
                );
                sb.AppendFormat("   Total takes = {0}  Total creates = {1}\n",
                    pool.UsageInfo.TotalTakeCount, pool.UsageInfo.TotalCreateCount
                );
            }
        }

        /// <summary>
        /// Returns every pooled object and resets each pool to not mandatory, no maximum and no
        /// minimum. Queued setups are discarded.
        /// </summary>
        void ResetPools() {
            foreach (GameObjectPool pool in gameObjectPools.Values) {
                pool.UnspawnAll();

                // SFX stuff
                pool.Mandatory = false;
                pool.MaxSize = -1;
                pool.MinSize = 0;
            }

            ClearPoolSetupQueue();
        }

        /// <summary>
        /// Iterates over a copy because pools are removed from the dictionary inside the loop.
        /// Pools that are not mandatory and have no used objects are disposed; the rest are
        /// cleaned.
        /// </summary>
        void CleanPools() {
            foreach (GameObjectPool pool in gameObjectPools.Values.ToList()) {
                if (!pool.Mandatory && pool.UsedCount == 0) {
                    gameObjectPools.Remove(pool.Template);
                    pool.Dispose();
                } else {
                    pool.Clean();
                }
            }

            ClearPoolSetupQueue();
        }

        /// <summary>
        /// Disposes every pool regardless of state; used during world disposal.
        /// </summary>
        void DestroyPools() {
            foreach (GameObjectPool pool in gameObjectPools.Values) {
                pool.Dispose();
            }
            gameObjectPools.Clear();

            ClearPoolSetupQueue();
        }

        /// <summary>
        /// One queued pool request: the template, the amount to add to the pool minimum, and the
        /// cap for that minimum.
        /// </summary>
        struct PoolSetupInfo {
            public TObject Template;
            public int     Increment;
            public int     MaxSize;
        }

        /// <remarks>To keep consistency with SFX pool behaviour, this method just enqueues setup params for given template
        /// pool and applies them when LoadQueuedPools gets called.</remarks>
        public void EnqueuePoolSetup(TObject template, int increment, int max) {
            poolSetupQueue.Add(new PoolSetupInfo() { Template = template, Increment = increment, MaxSize = max } );
        }

        /// <summary>
        /// Applies the queued requests in order, then empties the queue. Each request adds its
        /// increment to the pool minimum and clamps the result between the increment and the max.
        /// For example, minimum 2, increment 3 and max 10 give 5.
        /// </summary>
        public void LoadQueuedPools() {
            if (poolSetupQueue.Count > 0) {
                foreach (var queueItem in poolSetupQueue) {
                    var gameObjectPool = GetGameObjectPool(queueItem.Template);
                    gameObjectPool.MinSize = GameMath.Clamp(gameObjectPool.MinSize + queueItem.Increment, queueItem.Increment, queueItem.MaxSize);
                }

                poolSetupQueue.Clear();
            }
        }

        void ClearPoolSetupQueue() {
            poolSetupQueue.Clear();
        }

        // SFX Mandatory Object Pool Requests
        List<PoolSetupInfo> poolSetupQueue = new List<PoolSetupInfo>();

        /// <summary>
        /// Marks the template's pool as mandatory so that CleanPools keeps it, and raises its
        /// minimum to count; it never lowers the minimum.
        /// </summary>
        public void Preload(TObject template, int count = 1) {
            GameObjectPool pool = TryGetGameObjectPool(template);
            if (pool == null) {
                pool = GetGameObjectPool(template);
            }
            pool.Mandatory = true;
            if (pool.MinSize < count) {
                pool.MinSize = count;
            }
        }

        #endregion

        #region Object Creation

        /// <summary>
        /// The creation wrappers pass this world and a null parent to GameObject's factory methods.
        /// </summary>
        public GameObject CreateObjectFromFile(string path, string name = null, Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None) {
            return GameObject.CreateFromFile(this, path, null, name, position, rotation, options);
        }

        public async Task<GameObject> CreateObjectFromFileAsync(string path, string name = null, Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None, CancellationToken cancellationToken = default(CancellationToken)) {
            return await GameObject.CreateFromFileAsync(this, path, null, name, position, rotation, options, cancellationToken);
        }

        public GameObject CreateObjectFromStream(Stream stream, string sourceName, string name = null, Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None) {
            return GameObject.CreateFromStream(this, stream, sourceName, null, name, position, rotation, options);
        }

        public async Task<GameObject> CreateObjectFromStreamAsync(Stream stream, string sourceName, string name = null, Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None, CancellationToken cancellationToken = default(CancellationToken)) {
            return await GameObject.CreateFromStreamAsync(this, stream, sourceName, null, name, position, rotation, options, cancellationToken);
        }

        /// <summary>
        /// Wraps an existing native scene node in a new GameObject of this world.
        /// </summary>
        internal GameObject CreateObjectFromSceneNode(IntPtr sceneNode, string name = null, CreateOptions options = CreateOptions.None) {
            return GameObject.Create(this, null, sceneNode, null, name, null, null, options, null);
        }

        #endregion

        /// <summary>
        /// Supersamples by rendering 16×16 sub-pixel jittered frames and averaging them into a
        /// float accumulation target, then converts the result to RGBA8 and saves it.
        /// </summary>
        public void TakeScreenshot(CameraComponent camera, string fileName, int width = 4096, int height = 0) {
            int samples = 16;
            int captureWidth = 0;
            int captureHeight = 0;

            // At least one dimension must be positive; the other is derived from the camera aspect
            // ratio. For example, width 4096 with height 0 at 16:9 gives height 2304.
            if (width <= 0 && height <= 0) {
                throw new GraphicsException(string.Format("Invalid capture size '{0} x {1}'.", width, height));
            }
            if (width > 0) {
                captureWidth = width;
            }
            if (height > 0) {
                captureHeight = height;
            }
            if (captureWidth == 0) {
                captureWidth = (int)(captureHeight * camera.AspectRatio);
            }
            if (captureHeight == 0) {
                captureHeight = (int)(captureWidth / camera.AspectRatio);
            }

            RenderTarget sceneTarget = RenderTarget.GetPooledTarget(captureWidth, captureHeight, new PixelFormat[] { PixelFormat.RGBA8 }, DepthFormat.Depth24Stencil8, RenderTargetOptions.None);
            RenderTarget accumulationTarget = RenderTarget.GetPooledTarget(captureWidth, captureHeight, new PixelFormat[] { PixelFormat.RGBA32F }, DepthFormat.None, RenderTargetOptions.CanRead);
            Texture2D screenshot = new Texture2D(captureWidth, captureHeight, PixelFormat.RGBA8, false, false);
            Material blendMaterial = Material.FromFile("PostProcess/TextureBlend.bdae", "Add");
            // Every sample is weighted by 1/256, so the accumulated total is their average.
            blendMaterial.GetParameter("amount1").SetValue(1f / (samples * samples));
            // pixelSize is twice the reciprocal of the capture size per axis. The offsets step
            // from -0.5 up to 15/16 - 0.5 of it, spreading the samples across one pixel.
            Vector2 pixelSize = 2f * new Vector2(1f / captureWidth, 1f / captureHeight);

            GameApplication.Instance.BeginScene();
            bool firstSample = true;
            try {
                for (int y = 0; y < samples; y++) {
                    float offsetY = (-0.5f + (float)y / samples) * pixelSize.Y;
                    for (int x = 0; x < samples; x++) {
                        float offsetX = (-0.5f + (float)x / samples) * pixelSize.X;
                        camera.SetProjectionOffset(new Vector2(offsetX, offsetY));
                        Render(sceneTarget, camera, GameApplication.RenderFilter.Scene3D | GameApplication.RenderFilter.PostProcess);
                        GameApplication.Instance.FlushRender();

                        // The first sample overwrites the target with weight 0 on the previous
                        // contents; later samples add on top of it.
                        blendMaterial.GetParameter("amount0").SetValue(firstSample ? 0f : 1f);
                        accumulationTarget.BlitTexture(accumulationTarget.ColorTexture, sceneTarget.ColorTexture, blendMaterial, firstSample ? BlitTextureOptions.Overwrite : BlitTextureOptions.Accumulate);
                        GameApplication.Instance.FlushRender();
                        firstSample = false;
                    }
                }

                // Removes the jitter before saving, so the camera is left unshifted.
                camera.SetProjectionOffset(Vector2.Zero);
                ((Texture2D)accumulationTarget.ColorTexture).Levels[0].ConvertTo(screenshot.Levels[0], null);
                screenshot.Save(fileName);
            } finally {
                // Cleanup runs whether or not rendering or saving failed: the scene is ended, the
                // pooled targets are released and the pool is cleared.
                GameApplication.Instance.EndScene();
                RenderTarget.ReleasePooledTarget(sceneTarget);
                RenderTarget.ReleasePooledTarget(accumulationTarget);
                RenderTarget.ClearPooledTargets();
                blendMaterial?.Dispose();
                screenshot?.Dispose();
            }
        }

        #region Play Mode

        PlayMode playMode;
        /// <summary>
        /// Assigning the current mode does nothing. Only real changes reach OnPlayModeChanged and
        /// PlayModeChanged.
        /// </summary>
        public PlayMode PlayMode {
            get { return playMode; }
            set {
                if (value != playMode) {
                    var previousMode = playMode;
                    playMode = value;
                    OnPlayModeChanged(previousMode, playMode);
                }
            }
        }

        public event EventHandler<PlayModeChangedEventArgs> PlayModeChanged;

        /// <summary>
        /// Switching to Playing starts a world that has not started, and switching to Stopped stops
        /// a started world and resets its Context. Subscribers are notified after these side
        /// effects.
        /// </summary>
        void OnPlayModeChanged(PlayMode previousMode, PlayMode mode) {
            // Turn play mode back to 'playing' from loading in a lazy fashion
            if (!Started && mode == PlayMode.Playing) {
                Start();
            } else if (Started && mode == PlayMode.Stopped) {
                Stop();
                Context.Reset();
            }

            PlayModeChanged?.Invoke(this, new PlayModeChangedEventArgs(previousMode, mode));
        }

        /// <summary>
        /// False when stopped, and also while loading a level whose arguments do not request play.
        /// </summary>
        public bool IsRunning => PlayMode != PlayMode.Stopped && !(PlayMode == PlayMode.Loading && !CurrentLevelArguments.Play);

        /// <summary>
        /// Guarded by the started flag, so repeated calls do nothing. Every object gets OnStart
        /// before any gets OnPostStart.
        /// </summary>
        void Start() {
            if (!started) {
                started = true;
                using (Context.Scope()) {
                    Root.OnStart();
                    Root.OnPostStart();
                }
            }
        }

        /// <summary>
        /// Guarded the same way; OnStop runs through Root inside the world Context.
        /// </summary>
        void Stop() {
            if (started) {
                started = false;
                using (Context.Scope()) {
                    Root.OnStop();
                }
            }
        }

        /// <summary>
        /// Both tracking methods are Conditional, so their calls disappear unless
        /// LOG_UNROOTED_OBJECTS is defined, and the set then stays empty.
        /// </summary>
        [Conditional("LOG_UNROOTED_OBJECTS")]
        internal void AddUnrootedObject(GameObject gameObject, string previousPath) {
            unrootedObjects.Add(new ObjectRootInfo(gameObject, previousPath));
        }

        [Conditional("LOG_UNROOTED_OBJECTS")]
        internal void RemoveUnrootedObject(GameObject gameObject) {
            unrootedObjects.Remove(new ObjectRootInfo(gameObject, null));
        }

        /// <summary>
        /// Builds a message for each tracked object and adds the last known path when one was
        /// recorded.
        /// </summary>
        void LogUnrootedObjects() {
            foreach (ObjectRootInfo info in unrootedObjects) {
                string message = string.Format("Unrooted object '{0}'", info.GameObject.Name);
                if (info.PreviousPath != null) {
                    message += string.Format(" with last know path '{0}'", info.PreviousPath);
                }
            }
        }

        /// <summary>
        /// Identity of each entry is its GameObject only, so removing with a null path still finds
        /// it.
        /// </summary>
        Collections.HashSet<ObjectRootInfo> unrootedObjects = new Collections.HashSet<ObjectRootInfo>();

        bool started;
        public bool Started { get { return started; } }

        #endregion

        #region Lifecycle State

        /// <summary>
        /// True only while ConstantUpdate is running.
        /// </summary>
        public bool InConstantUpdate { get; internal set; }

        /// <summary>
        /// Counter-backed flags so that nested Begin/End pairs work; for example, two BeginCreate
        /// calls followed by one EndCreate still report InCreate.
        /// </summary>
        public bool InCreate { get { return inCreate != 0; } }
        internal void BeginCreate() { inCreate++; }
        internal void EndCreate() { inCreate--; }

        public bool InDestroy { get { return inDestroy != 0; } }
        internal void BeginDestroy() { inDestroy++; }
        internal void EndDestroy() { inDestroy--; }

        public bool InPostStart { get { return inPostStart != 0; } }
        internal void BeginPostStart() { inPostStart++; }
        internal void EndPostStart() { inPostStart--; }

        public bool InStart { get { return inStart != 0; } }
        internal void BeginStart() { inStart++; }
        internal void EndStart() { inStart--; }

        public bool InStop { get { return inStop != 0; } }
        internal void BeginStop() { inStop++; }
        internal void EndStop() { inStop--; }

        #endregion

        #region Native

        [TemplateIgnore(true)]
        IntPtr INativeReference.Self { get { return self; } }

        protected event System.Action Disposing;

        /// <summary>
        /// Stores the native pointer. Without autoDestroy the native object is not destroyed by
        /// this wrapper, so finalization is suppressed.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true) {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy) {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destroys the native world only when it is owned and still open, then zeroes the handle,
        /// which makes later native wrapper calls throw.
        /// </summary>
        void CloseHandle() {
            if (self != IntPtr.Zero && autoDestroy) {
                World_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Disposes managed and native state, then suppresses the finalizer.
        /// </summary>
        void IDisposable.Dispose() {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose() {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Runs once. The Disposing event, and with it World_Disposing, fires only on explicit
        /// disposal; the native handle is closed in either case.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    Disposing?.Invoke();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only prints a warning. It does not call Dispose2, so managed teardown
        /// happens only through Dispose.
        /// </summary>
        ~World() {
            Console.WriteLine("WARNING: Object of type World was not disposed");
        }

        /// <summary>
        /// Overridable so a subclass can supply its own native object or its own ownership rule.
        /// </summary>
        protected virtual void ConstructNative() {
            InitSelf(World_Construct(), true);
        }

        /// <summary>
        /// Every native wrapper follows the same pattern: read the handle, throw
        /// ObjectDisposedException when it is zero, otherwise forward the call.
        /// </summary>
        protected void SetActiveCamera_private(IntPtr camera) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_SetActiveCamera_private. World is disposed.");
            }
            World_SetActiveCamera_private(handle, camera);
        }

        public IntPtr GetActiveCamera() {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_GetActiveCamera. World is disposed.");
            }
            return World_GetActiveCamera(handle);
        }

        protected void SetRootVisible_private(IntPtr gameObject, [MarshalAs(UnmanagedType.U1)] bool value) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_SetRootVisible_private. World is disposed.");
            }
            World_SetRootVisible_private(handle, gameObject, value);
        }

        protected bool IsRootVisible_private(IntPtr gameObject) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_IsRootVisible_private. World is disposed.");
            }
            return World_IsRootVisible_private(handle, gameObject);
        }

        public void SetZeroOpacityCheckHack([MarshalAs(UnmanagedType.U1)] bool value) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_SetZeroOpacityCheckHack. World is disposed.");
            }
            World_SetZeroOpacityCheckHack(handle, value);
        }

        public void GetRenderListsSceneNodesCount(IntPtr count) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_GetRenderListsSceneNodesCount. World is disposed.");
            }
            World_GetRenderListsSceneNodesCount(handle, count);
        }

        public void GetRenderListsSceneNodes(IntPtr sceneNodes) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_GetRenderListsSceneNodes. World is disposed.");
            }
            World_GetRenderListsSceneNodes(handle, sceneNodes);
        }

        public void SetRenderLayerHandlerCallbacks(RenderLayerHandlerCallback onBeginRenderLayerCallback, RenderLayerHandlerCallback onEndRenderLayerCallback) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_SetRenderLayerHandlerCallbacks. World is disposed.");
            }
            World_SetRenderLayerHandlerCallbacks(handle, onBeginRenderLayerCallback, onEndRenderLayerCallback);
        }

        public IntPtr GetPvsManagerHandle() {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_GetPvsManagerHandle. World is disposed.");
            }
            return World_GetPvsManagerHandle(handle);
        }

        protected void UpdateAnimations_private(double dt) {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_UpdateAnimations_private. World is disposed.");
            }
            World_UpdateAnimations_private(handle, dt);
        }

        protected void UpdateTransformations_private() {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_UpdateTransformations_private. World is disposed.");
            }
            World_UpdateTransformations_private(handle);
        }

        protected void FlushAnimationCallbacks_private() {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_FlushAnimationCallbacks_private. World is disposed.");
            }
            World_FlushAnimationCallbacks_private(handle);
        }

        public IntPtr GetAnimSystemHandle() {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero) {
                throw new ObjectDisposedException("World", "Failed to call World_GetAnimSystemHandle. World is disposed.");
            }
            return World_GetAnimSystemHandle(handle);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Cancelable args shared by all ExceptionOccured handlers for one exception; setting
        /// Cancel marks the exception as handled.
        /// </summary>
        public class ExceptionOccuredArgs : CancelEventArgs {
            public ExceptionOccuredArgs(Exception e) {
                Exception = e;
            }

            public Exception Exception { get; private set; }
        }

        public delegate void ExceptionOccuredEventHandler(object sender, ExceptionOccuredArgs e);

        /// <summary>
        /// Value-type facade over one group's handler lists; copies of it all refer to the same
        /// world and group.
        /// </summary>
        public struct ComponentGroupEvents {
            World world;
            ComponentGroup group;

            public ComponentGroupEvents(World world, ComponentGroup group) {
                this.world = world;
                this.group = group;
            }

            public event Action<Component, ComponentGroup> ComponentAdded {
                add { world.AddGroupComponentAddedHandler(group, value); }
                remove { world.RemoveGroupComponentAddedHandler(group, value); }
            }

            public event Action<Component, ComponentGroup> ComponentRemoved {
                add { world.AddGroupComponentRemovedHandler(group, value); }
                remove { world.RemoveGroupComponentRemovedHandler(group, value); }
            }
        }

        /// <summary>
        /// Per-group set of components used by the dispatch loops, updated through Add and Remove.
        /// </summary>
        interface IComponentGroupCache {
            void Add(Component component);
            void Remove(Component component);
            IEnumerable<Component> Components { get; }
        }

        /// <summary>
        /// Cache that never tracks members itself. A matching Add or Remove only marks it dirty,
        /// and the next read rebuilds the list.
        /// </summary>
        class DirtComponentCache : IComponentGroupCache {
            World world;
            bool dirty;
            Func<Component, bool> predicate;
            List<Component> components;

            public DirtComponentCache(World world, Func<Component, bool> predicate = null) {
                this.world = world;
                this.predicate = predicate;
                dirty = true;
                components = new List<Component>();
            }

            public void Add(Component component) {
                if (!dirty) {
                    if (predicate == null || predicate(component)) {
                        dirty = true;
                    }
                }
            }

            public void Remove(Component component) {
                if (!dirty) {
                    if (predicate == null || predicate(component)) {
                        dirty = true;
                    }
                }
            }

            public IEnumerable<Component> Components {
                get {
                    if (dirty) {
                        UpdateList();
                    }
                    return components;
                }
            }

            /// <summary>
            /// Without a predicate it collects all of Root's active components; with one, it
            /// filters the world's active components. Either way the cache is clean again
            /// afterwards.
            /// </summary>
            void UpdateList() {
                components.Clear();
                if (predicate == null) {
                    world.Root.CollectAllActiveComponents(components, null);
                } else {
                    components.AddRange(world.EnumerateActiveComponents<Component>().Where(predicate));
                }
                dirty = false;
            }
        }

        /// <summary>
        /// Keeps members in scene order using the component order comparer, so dispatch follows
        /// scene order.
        /// </summary>
        class OrderedComponentCache : IComponentGroupCache {
            OrderedSet<Component> components;

            public OrderedComponentCache(IEnumerable<Component> components) {
                this.components = new OrderedSet<Component>(components, new GameObject.ComponentSceneOrderComparer());
            }

            public void Add(Component component) {
                components.Add(component);
            }

            public void Remove(Component component) {
                components.Remove(component);
            }

            public IEnumerable<Component> Components {
                get { return components; }
            }
        }

        /// <summary>
        /// Record of an object that lost its root, with the stack trace captured at creation;
        /// equality and hashing use the GameObject alone.
        /// </summary>
        public struct ObjectRootInfo : IEqualityComparer<ObjectRootInfo> {
            public readonly string StackTrace;
            public readonly string PreviousPath;
            public readonly GameObject GameObject;

            public ObjectRootInfo(GameObject gameObject, string previousPath) {
                StackTrace = MoreEnvironment.StackTrace;
                PreviousPath = previousPath;
                GameObject = gameObject;
            }

            /// <summary>
            /// Type-checks the argument first, then compares GameObjects.
            /// </summary>
            public override bool Equals(object obj) {
                return obj != null && obj is ObjectRootInfo && Equals(this, (ObjectRootInfo)obj);
            }

            public override int GetHashCode() {
                return GameObject.GetHashCode();
            }

            public bool Equals(ObjectRootInfo x, ObjectRootInfo y) {
                return x.GameObject == y.GameObject;
            }

            public int GetHashCode(ObjectRootInfo obj) {
                return obj.GetHashCode();
            }
        }

        public class SetActiveCameraEventArgs : EventArgs {
            public SetActiveCameraEventArgs() {
            }
        }

        /// <summary>
        /// Native profiler event handles, filled only in profiler builds.
        /// </summary>
        static class NativeProfilingStrings {
            public static IntPtr OnAnyObjectAdded;
            public static IntPtr OnAnyObjectRemoved;
            public static IntPtr OnAnyComponentAdded;
            public static IntPtr OnAnyComponentRemoved;
        }

        public enum RenderLayer : int {
            RegisterOnly = -32768,
            Deferred = -5000,
            Background = -4000,
            Culling = -2111,
            Default = 0,
            Depth = 64,
            Outline = 4000,
            FirstPerson = 8000,
            CameraLens = 8100,
            Hud3d = 8200,
            EditorOnly = 9000,
            EditorOverlay = 9100,
        }

        /// <summary>
        /// Shape of the native render-layer callbacks: they receive only the layer number.
        /// </summary>
        public delegate void RenderLayerHandlerCallback(int renderLayer);

        /// <summary>
        /// Parameterless callback run once when ResumeNow ends a PauseNow.
        /// </summary>
        public delegate void ResumeDelegate();

        #endregion
    }
}
