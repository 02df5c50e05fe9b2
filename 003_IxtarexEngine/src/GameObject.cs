/*
 * Manages a managed scene-graph node that owns a native scene node, an ordered list of child
 * objects and an ordered list of components, and drives their lifecycle. Objects come from the
 * static Create paths: built blank, spawned from a pool, or instantiated from a template. They
 * then pass Create, Start and PostStart top-down, while Stop and Destroy run bottom-up in reverse
 * order. Status bits gate each phase, and each child's cachedIndex mirrors its position in the
 * parent's list so traversal and ordering need no lookups. The collection-observer callbacks keep
 * those indices, the world notifications and the propagated any-child events in step, while
 * transforms, names, visibility and disposal go to native code through handle-checked wrappers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.Collections;
using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Ixtarex.Sequences;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Scene object class. It observes its own children and components lists, since both are
	/// created with this object as their observer in the constructor. It also acts as a
	/// routed-event node whose parent falls back to the world, and it exposes its members through
	/// the fast-access token map at the end of the class.
	/// </summary>
	[Scriptable]
	[DebuggerDisplay("{Path}")]
	[FastAccess]
	public class GameObject : IRoutedEventNode, ITemplatable, IGameNode, IVolatileObject, IEngineFriendObject, ICollectionObserver<GameObject>, ICollectionObserver<Component>, ITraversable<GameObject>, IDisposable, INativeReference, IFastAccess
	{
		public delegate bool ChildIsAlreadyCreatedFunction(IntPtr sceneNode);
		public delegate void CreateChildFunction(IntPtr bindToSceneNode);
		public delegate void CreateComponentFunction(string typeName, IntPtr bindToSceneNode);

		/// <summary>
		/// Orders components first by the scene order of their game objects and then, on the same
		/// object, by their cachedIndex, so every component of an earlier object sorts before those
		/// of a later one. It holds its own GameObjectSceneOrderComparer and therefore shares that
		/// comparer's buffer-reuse rule.
		/// </summary>
		public class ComponentSceneOrderComparer : IComparer<Component>
		{
			GameObjectSceneOrderComparer gameObjectComparer;

			public ComponentSceneOrderComparer()
			{
				gameObjectComparer = new GameObjectSceneOrderComparer();
			}

			public int Compare(Component x, Component y)
			{
				if(x == y)
					return 0;

				// Different objects decide the order; only when both components sit on the same
				// object does the list position break the tie, e.g. cachedIndex 0 against 2 on one
				// object gives -2.
				var compare = gameObjectComparer.Compare(x.GameObject, y.GameObject);
				if(compare == 0)
					compare = x.cachedIndex - y.cachedIndex;

				return compare;
			}
		}

		/// <summary>
		/// Compares two objects by their path of child indices, like a pre-order walk: each
		/// object's chain of cachedIndex values is collected from itself up to its top ancestor and
		/// then compared from the top down. Both index buffers are fields reused on every call, so
		/// one instance serves one comparison at a time, and each chain must fit in MaxDepth
		/// entries.
		/// </summary>
		public class GameObjectSceneOrderComparer : IComparer<GameObject>
		{
			private int indicesCount1;
			private int[] indices1;
			private int indicesCount2;
			private int[] indices2;

			public GameObjectSceneOrderComparer()
			{
				indices1 = new int[MaxDepth];
				indices2 = new int[MaxDepth];
			}

			public int Compare(GameObject x, GameObject y)
			{
				if(x == y)
					return 0;

				// Fills indices1 leaf-first: for an object that is child 0 of child 2 of a top
				// object, the buffer holds [0, 2, top's cachedIndex] and indicesCount1 ends at 3.
				indicesCount1 = 0;
				for(var item = x; item != null; item = item.parent)
				{
					indices1[indicesCount1] = item.cachedIndex;
					indicesCount1++;
				}
				
				indicesCount2 = 0;
				for(var item = y; item != null; item = item.parent)
				{
					indices2[indicesCount2] = item.cachedIndex;
					indicesCount2++;
				}

				int i1, i2;
				// Walks both chains from their top ends downward and lets the first differing
				// index decide. Example: x with path 2, 0 against y with path 2, 3 (top first)
				// compares 2-2=0, then 0-3=-3, so x sorts first. Objects under different top
				// ancestors compare by those tops' cachedIndex.
				for(i1 = indicesCount1 - 1, i2 = indicesCount2 - 1; i1 >= 0 && i2 >= 0; i1--, i2--)
				{
					var compareResult = indices1[i1] - indices2[i2];
					if(compareResult != 0)
						return compareResult;
				}

				// Without a difference one chain is a prefix of the other, so the shorter one is
				// an ancestor and sorts first; when x's chain ends first, or both end together,
				// the result is -1, otherwise 1.
				if(i1 == -1) return -1;
				if(i2 == -1) return 1;
				throw new AssertException("This case should be covered by trivial.");
			}
		}

		public enum Space
		{
			World,
			Object
		}

		/// <summary>
		/// These flags are used by our toolset.
		/// </summary>
		[Flags]
		public enum FlagsType : byte
		{
			/// <summary>
			/// Bits of the flags byte. SetFlag and the Flags property change them and raise
			/// Changed, while the nested GameObjectFlags indexer writes the byte directly without
			/// any notification.
			/// </summary>
			EditorOnly = 0x1,
			CanSave = 0x2,
			KeepOnLoad = 0x4,
			Pooled = 0x8,
			/// <summary>
			/// Set through IsSceneRoot, which also sets the Rooted status bit. A scene root counts
			/// as Active without an active parent and may start as soon as its world has started.
			/// </summary>
			IsSceneRoot = 0x10,
			Pickable = 0x20,
		}

		/// <summary>
		/// Runtime lifecycle bits kept in statusFlags and changed through SetStatus without raising
		/// Changed. Created, Started and PostStarted advance in that order and are cleared by
		/// OnStop, OnDestroy or Uncreate. Active is derived by UpdateActive. Rooted marks objects
		/// under a scene root, which is what lets list changes reach the world's notifications.
		/// </summary>
		[Flags]
		public enum StatusFlags : short
		{
			Enabled = 0x1,
			Locked = 0x2,
			Active = 0x4,
			Started = 0x8,
			PostStarted = 0x10,

			Created = 0x20,
			Destroyed = 0x40,
			/// <summary>
			/// Holds off OnCreate until FinishCreate clears it; InitGameObject sets it from
			/// CreateOptions.SuspendCreate and Uncreate sets it on a scene root.
			/// </summary>
			SuspendCreate = 0x80,

			Rooted = 0x100,
		}

		/// <summary>
		/// Progress value that Create reports once a template has been turned into an object.
		/// </summary>
		private const float progressAfterTemplate = 0.7f;
		private const float progressAfterCreate = 0.8f;
		private const float progressAfterStart = 0.9f;

		/// <summary>
		/// Routed-event handler storage, created on first request by GetRoutedEventNodeHandlers
		/// with create set and left null while no handler was added.
		/// </summary>
		private RoutedEventNodeHandlers handlers;
		public event EventHandler Changed;

		/// <summary>
		/// Shared by every GameObject: InitTemplate fills it once, from the first constructed
		/// object, and DefaultTemplate only returns it.
		/// </summary>
		static TObject defaultTemplate;
		[Browsable(false)]
		[TemplateIgnore(true)]
		public TObject DefaultTemplate { get { return defaultTemplate; } }

		TObject template;
		private string templateLayer;
		[Browsable(false)]
		public TObject Template { get { return template; } }
		/// <summary>
		/// Setting the template through the interface rewires the change subscriptions via
		/// OnTemplateChanged, but only when the value actually differs, so re-assigning the same
		/// template raises nothing.
		/// </summary>
		[TemplateIgnore(true), Browsable(false)] TObject ITemplatable.Template
		{
			get { return template; }
			set
			{
				if(template != value)
				{
					var oldTemplate = template;
					template = value;
					OnTemplateChanged(oldTemplate, template);
				}
			}
		}

		/// <summary>
		/// Moves change subscriptions from the old template to the new one, and does so only when
		/// the application supports data changes. BaseChanged is watched on the declaring base when
		/// there is one; ReferenceChanged is watched only on a root template, so a nested template
		/// gets base notifications but not reference ones. Changed is raised in every case.
		/// </summary>
		private void OnTemplateChanged(TNode oldTemplate, TNode newTemplate)
		{
			if(GameApplication.Instance.SupportsDataChanged)
			{
				if(oldTemplate != null)
				{
					var oldDeclaringBase = oldTemplate.DeclaringBase();
					if(oldDeclaringBase != null)
						oldDeclaringBase.BaseChanged -= template_BaseChanged;
					oldTemplate.ReferenceChanged -= template_ReferenceChanged;
				}

				if(newTemplate != null)
				{
					var newDeclaringBase = newTemplate.DeclaringBase();
					if(newDeclaringBase != null)
						newDeclaringBase.BaseChanged += template_BaseChanged;
					if(newTemplate.IsRoot)
						newTemplate.ReferenceChanged += template_ReferenceChanged;
				}
			}

			OnChanged();
		}

		/// <summary>
		/// Swaps this object for a new sibling built from overrideTemplate under the same parent
		/// and with this object's name. It cuts that sibling's top-level template link and then
		/// detaches this object by clearing Parent. Without a parent nothing happens.
		/// </summary>
		private void ReplaceObjectByTemplate(TObject overrideTemplate)
		{
			if(Parent == null)
				return;

			var newGameObject = Parent.AddGameObject(overrideTemplate);
			newGameObject.Name = Name;
			newGameObject.BreakTopLevelTemplate();
			Parent = null;
		}

		/// <summary>
		/// Runs when the declaring base of the template is replaced. The object's current state is
		/// captured in an override template. If the former base chain ends in a Collada node, the
		/// whole object is replaced; otherwise the override is re-applied to this object with
		/// templates and reference resolution, and the top-level template link is cut.
		/// </summary>
		private void template_BaseChanged(TNode oldReference, TNode newReference)
		{
			var overrideTemplate = this.CreateOverrideTemplate();
			if(((TObject)oldReference.LastBase()).IsColladaNode())
			{
				ReplaceObjectByTemplate(overrideTemplate);
				return;
			}
			TemplateContext context = World.CreateTemplateContext();
			overrideTemplate.ApplyTo(this, ApplyOptions.Templates | ApplyOptions.ResolveReferences, context);
			this.BreakTopLevelTemplate();
		}

		/// <summary>
		/// Same handling as template_BaseChanged, but for a new reference of the root template. A
		/// reference already equal to the current template is ignored, and the captured override is
		/// rebased on newReference before it is applied or used for replacement.
		/// </summary>
		private void template_ReferenceChanged(TNode oldReference, TNode newReference)
		{
			if(template == newReference)
				return;

			var overrideTemplate = this.CreateOverrideTemplate();
			overrideTemplate.DeclaredBase = newReference;
			if(((TObject)oldReference.LastBase()).IsColladaNode())
			{
				ReplaceObjectByTemplate(overrideTemplate);
				return;
			}
			TemplateContext context = World.CreateTemplateContext();
			overrideTemplate.ApplyTo(this, ApplyOptions.Templates | ApplyOptions.ResolveReferences, context);
			this.BreakTopLevelTemplate();
		}

		[TemplateIgnore(true), Browsable(false)] string ITemplatable.TemplateLayer
		{
			get { return templateLayer; }
			set
			{
				if(templateLayer != value)
				{
					templateLayer = value;
					OnChanged();
				}
			}
		}
		[TemplateIgnore(true), Browsable(false)] ITemplateConverter ITemplatable.TemplateConverter { get; set; }

		/// <summary>
		/// Names of members marked as overridden; stays null while empty so objects without
		/// overrides carry no set.
		/// </summary>
		private Collections.HashSet<TName> overrides;

		/// <summary>
		/// Adds or removes one override name and raises Changed only when the set actually changed.
		/// Removing the last name drops the set back to null, and clearing a name that was never
		/// set does nothing.
		/// </summary>
		public void SetTemplateOverride(TName name, bool value)
		{
			if(value)
			{
				if(overrides == null)
					overrides = new Collections.HashSet<TName>();
				if(overrides.Add(name))
					OnChanged();
			}
			else
			{
				if(overrides != null)
				{
					if(overrides.Remove(name))
						OnChanged();
					if(overrides.Count == 0)
						overrides = null;
				}
			}
		}

		public bool GetTemplateOverride(TName name)
		{
			if(overrides == null || overrides.Count == 0)
				return false;
			return overrides.Contains(name);
		}

		public IEnumerable<TName> GetTemplateOverrides()
		{
			return overrides ?? Enumerable.Empty<TName>();
		}

		/// <summary>
		/// Lists saveable child object names first, then saveable component names; anything with
		/// CanSave off is left out.
		/// </summary>
		IEnumerable<string> ITemplatable.GetTemplateChildren()
		{
			return Children.Where(o => o.CanSave).Select(o => o.Name).
				Concat(Components.Where(c => c.CanSave).Select(c => c.Name));
		}

		/// <summary>
		/// Looks up a direct child object by name first, then a component by name, so a child
		/// object shadows a component that has the same name.
		/// </summary>
		ITemplatable ITemplatable.GetTemplateChild(string name)
		{
			var child = GetChildByName(name) as ITemplatable;
			if(child != null)
				return child;

			for(var i = 0; i < components.Count; i++)
			{
				var component = components[i];
				if(component.Name == name)
					return component;
			}

			return null;
		}

		/// <summary>
		/// A null child for an existing name deletes it: a child object is destroyed and a
		/// component is removed. A new GameObject without a parent is adopted as a child and
		/// finished with FinishCreate, which catches it up with this object's lifecycle. Children
		/// that already have a parent, and components, are left as they are.
		/// </summary>
		void ITemplatable.SetTemplateChild(string name, ITemplatable child)
		{
			var oldChild = ((ITemplatable) this).GetTemplateChild(name);
			if(oldChild != null && child == null)
			{
				var oldGameObject = oldChild as GameObject;
				if(oldGameObject != null)
				{
					oldGameObject.Destroy();
					return;
				}
				var oldComponent = oldChild as Component;
				if(oldComponent != null)
				{
					RemoveComponent(oldComponent);
					return;
				}
			}
			var newGameObject = child as GameObject;
			if(newGameObject != null)
			{
				if(newGameObject.Parent == null)
				{
					newGameObject.Parent = this;
					newGameObject.FinishCreate();
				}
			}
		}

		ITemplatable ITemplatable.GetTemplateParent()
		{
			return Parent;
		}

		/// <summary>
		/// Creates a new object.
		/// </summary>
		/// <param name="world">World for which to create the object.</param>
		/// <param name="template">Template to create the object from or <c>null</c> for default.</param>
		/// <param name="sceneNode">Native scene node of the object. If you pass <c>IntPtr.Zero</c> a new node will be created automatically. Use this only if you implement native lasses derived from GameObject.</param>
		/// <param name="parent">Parent of the newly created GameObject or <c>null</c></param>
		/// <param name="name">Name of the newly created object. If <c>null</c> a name will be picked for you.</param>
		/// <param name="position">A position in <see cref="WorldPosition"/> space to move the object to, right after creation. When <c>null</c>, pooled objects are moved to 0,0,0 and other objects keep the position specified in the <paramref name="template"/>.</param>
		/// <param name="rotation">An orientation in <see cref="WorldRotation"/> space to rotate the object to, right after the creation. When <c>null</c>, pooled objects get an identity rotation and other objects keep the rotation specified in the <paramref name="template"/>.</param>
		/// <param name="options">Customize the object creation process</param>
		/// <returns>New game object.</returns>
		internal static GameObject Create(World world, TObject template = null, IntPtr sceneNode = default(IntPtr), GameObject parent = null, string name = null, Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None, IProgress<float> progress = null)
		{
			if(world == null)
				throw new ArgumentNullException("world");

			GameObject gameObject = null;
			// Headless creation, whether requested by the world or by the options, never uses a
			// pool. SuspendCreate means the caller will call FinishCreate later.
			var headless = world.Headless || options.HasFlag(CreateOptions.Headless);
			var forcePool = options.HasFlag(CreateOptions.ForcePooled);
			var forceUnpooled = options.HasFlag(CreateOptions.ForceUnpooled);
			bool doCreate = !options.HasFlag(CreateOptions.SuspendCreate);

			// With no explicit name, the chosen default is made unique among the parent's saveable
			// children; for example, a second unnamed object becomes "Object#2".
			if(name == null)
				options |= CreateOptions.RenameDuplicate;

			// Without a template a blank object is built around sceneNode, with a new native node
			// when it is IntPtr.Zero. It is then walked through Create, Start and PostStart right
			// away unless creation is suspended; each phase proceeds only when the parent has
			// already reached it.
			if(template == null)
			{
				gameObject = new GameObject(world, sceneNode);
				InitGameObject(gameObject, parent, name ?? "Object", position, rotation, options, false);
				if(doCreate)
				{
					gameObject.OnCreate();
					gameObject.OnStart();
					gameObject.OnPostStart();
				}
				return gameObject;
			}

			if(options.HasFlag(CreateOptions.Headless) && forcePool)
				throw new InvalidOperationException("Can't force pooling on a headless object.");
			if(forceUnpooled && forcePool)
				throw new InvalidOperationException("ForcePool and ForceCreate options are mutually exclusive.");
			// Pooling is tried only for objects with a native side, and only when it is not forced
			// off. An existing pool is used only when it is mandatory or pooling is forced, and
			// ForcePooled also creates the pool if the world has none. A spawned object gets
			// enable set in InitGameObject, which resets Enabled, EditorOnly, position and
			// rotation unless the options or arguments say otherwise.
			if(!headless && !forceUnpooled)
			{
				var pool = world.TryGetGameObjectPool(template);
				if(pool == null && forcePool)
					pool = world.GetGameObjectPool(template); // creates the pool itself
				if(pool != null && (pool.Mandatory || forcePool))
				{
					gameObject = pool.Spawn(position ?? Vector3.Zero, rotation);
					InitGameObject(gameObject, parent, name, position, rotation, options, true);
					if(doCreate)
					{
						gameObject.OnCreate();
						gameObject.OnStart();
						gameObject.OnPostStart();
					}
				}
			}

			// Template path: the template is instantiated with SuspendCreate in the context, so
			// nothing is created while the object tree is still being built. The object is then
			// named and placed, and only afterwards finished in a single FinishCreate pass, unless
			// the caller asked to suspend creation.
			if(gameObject == null)
			{
				TemplateContext context = world.CreateTemplateContext();
				context["CreateOptions"] = options | CreateOptions.SuspendCreate;
				gameObject = template.ToObject<GameObject>(context);
				progress?.Report(progressAfterTemplate);
				InitGameObject(gameObject, parent, name, position, rotation, options | CreateOptions.SuspendCreate, false);
				if(doCreate)
					gameObject.FinishCreate();
			}

			return gameObject;
		}

		/// <summary>
		/// Opens the world's context scope while starting the work, then hands the task to the
		/// world, which returns the task the caller awaits.
		/// </summary>
		internal static Task<GameObject> CreateAsync(World world, TObject template = null, IntPtr sceneNode = default(IntPtr),
		                                    GameObject parent = null, string name = null, Vector3? position = null, Quaternion? rotation = null,
		                                    CreateOptions options = CreateOptions.None, IProgress<float> progress = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			using(world.Context.Scope())
			{
				var task = _CreateAsync(world, template, sceneNode, parent, name, position, rotation, options, progress, cancellationToken);
				return world.RegisterObjectCreationTask(task);
			}
		}

		private static async Task<GameObject> _CreateAsync(World world, TObject template = null, IntPtr sceneNode = default(IntPtr),
		                                                   GameObject parent = null, string name = null, Vector3? position = null, Quaternion? rotation = null,
		                                                   CreateOptions options = CreateOptions.None, IProgress<float> progress = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The linked token trips when either the caller cancels or the world's level token is
			// cancelled.
			using(CancellationTokenSource token = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, world.LevelCancellationToken))
			{
				// The object is built through world.RunTask with SuspendCreate forced and no
				// parent or placement, so its lifecycle has not started when this await resumes.
				GameObject createdObject = await world.RunTask(() => Create(world, template, name: name, options: options | CreateOptions.SuspendCreate));

				// If cancellation arrived, or the intended parent was destroyed while building,
				// the new object is destroyed. A cancelled token then throws
				// OperationCanceledException from ThrowIfCancellationRequested; otherwise the
				// parent case throws one with its own message.
				if(token.IsCancellationRequested || parent?.Destroyed == true)
				{
					createdObject.Destroy();
					token.Token.ThrowIfCancellationRequested();
					throw new OperationCanceledException("Parent has been destroyed");
				}

				// Parenting and placement happen only now. Enable is set, so an unspecified
				// position and rotation reset to zero and identity. FinishCreate then runs unless
				// the caller passed SuspendCreate.
				InitGameObject(createdObject, parent, name, position, rotation, options | CreateOptions.SuspendCreate, true);
				if(options.HasFlag(CreateOptions.SuspendCreate) == false)
					createdObject.FinishCreate();
				return createdObject;
			}
		}

		/// <summary>
		/// Applies the name, suspension, enabled and editor-only state, the local transform and
		/// finally the parent to a freshly built or spawned object. With enable set (pooled and
		/// async paths), each unspecified setting is reset to its default, since a reused object
		/// may still carry old values. Without it, the values from the template stay.
		/// </summary>
		private static void InitGameObject(GameObject gameObject, GameObject parent, string name, Vector3? position, Quaternion? rotation, CreateOptions options, bool enable)
		{
			if(gameObject == null)
				return;

			bool rename = (options & CreateOptions.RenameDuplicate) != 0;
			// A template-based object without a name takes its template's source file name without
			// extension, e.g. "props/crate.dae" gives "crate". Failing that, it takes the
			// template's own name unless that is "$default". Names derived this way are always
			// made unique.
			if(name == null && gameObject.Template != null)
			{
				if(!string.IsNullOrEmpty(gameObject.Template.SourceName))
					name = System.IO.Path.GetFileNameWithoutExtension(gameObject.Template.SourceName);
				else if(gameObject.Template.Name != "$default")
					name = gameObject.Template.Name.Name;

				rename = true;
			}

			if(name == null)
			{
				name = "Object";
				rename = true;
			}
			// Uniqueness is checked only against the target parent's current children and
			// components, not against the whole scene.
			if(rename && parent != null)
				name = parent.GetUniqueName(name);

			// set the name first
			gameObject.Name = name;

			// SuspendCreate
			bool suspendCreate = options.HasFlag(CreateOptions.SuspendCreate);
			// Stored on the object itself, so OnCreate returns early until FinishCreate clears the
			// bit.
			gameObject.SetStatus(StatusFlags.SuspendCreate, suspendCreate);
			// Disabled
			if(options.HasFlag(CreateOptions.Disabled))
				gameObject.Enabled = false;
			else if(enable)
				gameObject.Enabled = true;

			// EditorOnly
			if(options.HasFlag(CreateOptions.EditorOnly))
				gameObject.EditorOnly = true;
			else if(enable)
				gameObject.EditorOnly = false;

			// position
			if(position != null)
				gameObject.LocalPosition = parent != null ? parent.WorldToObject(position.Value) : position.Value;
			else if(enable)
				gameObject.LocalPosition = Vector3.Zero;

			// rotation
			if(rotation != null)
				gameObject.LocalRotation = parent != null ? parent.WorldRotation.Inverse() * rotation.Value : rotation.Value;
			else if(enable)
				gameObject.LocalRotation = Quaternion.Identity;

			// Parent is assigned last. Position and rotation above were already converted into the
			// parent's space, through WorldToObject and the inverse of its world rotation.
			// Attaching then fires the parent's list events and the started and active updates
			// with the object fully set up.
			if(parent != null)
				gameObject.Parent = parent;
		}

		/// <summary>
		/// Loads the template asynchronously, then creates from it the same way CreateAsync does;
		/// no progress is reported on this path.
		/// </summary>
		public static async Task<GameObject> CreateFromFileAsync(World world, string path, GameObject parent = null, string name = null,
		                                                         Vector3? position = null, Quaternion? rotation = null,
		                                                         CreateOptions options = CreateOptions.None, CancellationToken cancellationToken = default(CancellationToken))
		{
			var template = await world.LoadTemplateObjectAsync(path);
			return await CreateAsync(world, template, parent: parent, name: name, position: position, rotation: rotation, options: options, cancellationToken: cancellationToken);
		}

		public static async Task<GameObject> CreateFromStreamAsync(World world, Stream stream, string sourceName, GameObject parent = null, string name = null,
		                                                           Vector3? position = null, Quaternion? rotation = null,
		                                                           CreateOptions options = CreateOptions.None, CancellationToken cancellationToken = default(CancellationToken))
		{
			var template = await world.CreateTemplateObjectFromStreamAsync(stream, sourceName);
			return await CreateAsync(world, template, parent: parent, name: name, position: position, rotation: rotation, options: options, cancellationToken: cancellationToken);
		}

		/// <summary>
		/// Synchronous counterparts: the template is loaded or parsed first, then Create runs with
		/// a fresh native node.
		/// </summary>
		public static GameObject CreateFromFile(World world, string path, GameObject parent = null, string name = null,
		                                        Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None)
		{
			return Create(world, world.LoadTemplateObject(path), default(IntPtr), parent, name, position, rotation, options);
		}

		public static GameObject CreateFromStream(World world, Stream stream, string sourceName, GameObject parent = null, string name = null,
		                                          Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None)
		{
			return Create(world, world.CreateTemplateObjectFromStream(stream, sourceName), default(IntPtr), parent, name, position, rotation, options);
		}

		/// <summary>
		/// Adds a child built from the template, an empty one for none.
		/// </summary>
		public GameObject AddGameObject(TObject template = null, string name = null,
		                                Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None)
		{
			// Creates the child synchronously with this object as parent, so position and rotation
			// are given in world space and a derived name is made unique among this object's
			// children.
			return Create(World, template, default(IntPtr), this, name, position, rotation, options);
		}

		public async Task<GameObject> AddGameObjectAsync(TObject template = null, string name = null,
		                                                 Vector3? position = null, Quaternion? rotation = null,
		                                                 CreateOptions options = CreateOptions.None, IProgress<float> progress = null, 
		                                                 CancellationToken cancellationToken = default(CancellationToken))
		{
			return await CreateAsync(World, template, default(IntPtr), this, name, position, rotation, options, progress, cancellationToken);
		}

		/// <summary>
		/// Adds a new game object from a template file. The template file can be of two types: a regular template file or a collada serialized file(with extension ".dae").
		/// </summary>
		/// <param name="path">Template file path</param>
		/// <param name="name">Optional name substitution</param>
		/// <param name="position">Position to place the game object</param>
		/// <param name="rotation">Rotation to apply</param>
		/// <param name="options">Options for the creation process</param>
		/// <returns>The newly created object</returns>
		[Scriptable]
		public GameObject AddGameObjectFromFile(string path, string name = null,
		                                        Vector3? position = null, Quaternion? rotation = null,
		                                        CreateOptions options = CreateOptions.None)
		{
			return CreateFromFile(World, path, this, name, position, rotation, options);
		}

		public async Task<GameObject> AddGameObjectFromFileAsync(string path, string name = null,
		                                                         Vector3? position = null, Quaternion? rotation = null,
		                                                         CreateOptions options = CreateOptions.None, 
		                                                         CancellationToken cancellationToken = default(CancellationToken))
		{
			return await CreateFromFileAsync(World, path, this, name, position, rotation, options, cancellationToken);
		}

		public GameObject AddGameObjectFromStream(Stream stream, string sourceName, string name = null,
		                                          Vector3? position = null, Quaternion? rotation = null,
		                                          CreateOptions options = CreateOptions.None)
		{
			return CreateFromStream(World, stream, sourceName, this, name, position, rotation, options);
		}

		public async Task<GameObject> AddGameObjectFromStreamAsync(Stream stream, string sourceName, string name = null,
		                                                           Vector3? position = null, Quaternion? rotation = null,
		                                                           CreateOptions options = CreateOptions.None, 
		                                                           CancellationToken cancellationToken = default(CancellationToken))
		{
			return await CreateFromStreamAsync(World, stream, sourceName, this, name, position, rotation, options, cancellationToken);
		}

		/// <summary>
		/// Wraps an existing native scene node as a template-less child, binding that node instead
		/// of creating a new one.
		/// </summary>
		internal GameObject AddGameObjectFromSceneNode(IntPtr sceneNode, string name = null, CreateOptions options = CreateOptions.None)
		{
			return Create(World, null, sceneNode, this, name, null, null, options);
		}

		/// <summary>
		/// Destroys the object, or returns it to its pool when it is pooled.
		/// </summary>
		public void Destroy()
		{
			// Calls after disposal are ignored. Pooled objects go back to their pool instead of
			// being disposed; otherwise disposal raises Disposing, which runs
			// GameObject_Disposing, and then releases the native handle.
			if(IsDisposed())
				return;

			if(GetFlag(FlagsType.Pooled))
				GameObjectPool.Unspawn(this);
			else
				((IDisposable)this).Dispose();
		}

		/// <summary>
		/// Teardown subscribed to Disposing in InitNative. Disabling first deactivates the subtree,
		/// and clearing Parent detaches it, which stops a started object since it no longer has a
		/// started parent. OnDestroy then marks it Destroyed. Children and components are handled
		/// last-to-first from array copies, because each Destroy or RemoveComponent removes the
		/// item from the list being walked.
		/// </summary>
		private void GameObject_Disposing()
		{
			Enabled = false;
			Parent = null;
			OnDestroy();
			children.Reverse().ToArray().ForEach(x => x.Destroy());
			foreach(var component in components.Reverse().ToArray())
				RemoveComponent(component);
			// this must be the last thing we do
			((ITemplatable)this).Template = null;
		}
		/// <summary>
		/// True once CloseHandle has released the native object and zeroed self. With autoDestroy
		/// off the handle is never cleared, so this stays false.
		/// </summary>
		public bool IsDisposed()
		{
			return self == IntPtr.Zero;
		}

		/// <summary>
		/// After a child is inserted every later sibling has shifted by one, so cachedIndex is
		/// rewritten from the insert position to the end; inserting at 1 into [A, B] renumbers B
		/// from 1 to 2. Under a rooted parent the world then hears of the child's whole subtree.
		/// Handlers subscribed to this object's any-child component events are copied onto the new
		/// child, whose accessors pass them further down.
		/// </summary>
		void ICollectionObserver<GameObject>.OnItemAdded(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			for(int count = children.Count, i = index; i < count; i++)
				children[i].cachedIndex = i;
			if(GetStatus(StatusFlags.Rooted))
				item.RaiseAllChildrenEvents(this, index, world.OnAnyObjectAdded, world.OnAnyComponentAdded, false);
			if(anyChildComponentAdded != null || anyChildComponentRemoved != null)
			{
				if(anyChildComponentAdded != null)
					anyChildComponentAdded.GetInvocationList().ForEach(x => item.AnyChildComponentAdded += (EventHandler<ComponentListItemArgs>)x);
				if(anyChildComponentRemoved != null)
					anyChildComponentRemoved.GetInvocationList().ForEach(x => item.AnyChildComponentRemoved += (EventHandler<ComponentListItemArgs>)x);
			}
			// This is done to cover cases where the added child mixes changes on its children, 
			// so that we may have components added on its children even if we didn't see the 
			// addition OnAnyChildComponentAdded (i.e. the game object was already in children)
			// this situation occurs on Paste and Duplicate commands, both on EditMode
			if(anyChildComponentAdded != null)
				item.AllComponents.ForEach(x => OnAnyChildComponentAdded(new ComponentListItemArgs {Component = x, GameObject = x.GameObject, Index = x.cachedIndex}));
		}

		/// <summary>
		/// Mirror of OnItemAdded. It renumbers the siblings after the removed slot and, when this
		/// object is rooted, reports the subtree as removed leaf-first while clearing Rooted. It
		/// also unsubscribes the propagated any-child handlers from the removed child.
		/// </summary>
		void ICollectionObserver<GameObject>.OnItemRemoved(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			for(int count = children.Count, i = index; i < count; i++)
				children[i].cachedIndex = i;
			if(GetStatus(StatusFlags.Rooted))
				item.RaiseAllChildrenEvents(this, index, local_OnAnyObjectRemoved, world.OnAnyComponentRemoved, true);
			if(anyChildComponentAdded != null || anyChildComponentRemoved != null)
			{
				if(anyChildComponentAdded != null)
					anyChildComponentAdded.GetInvocationList().ForEach(x => item.AnyChildComponentAdded -= (EventHandler<ComponentListItemArgs>)x);
				if(anyChildComponentRemoved != null)
					anyChildComponentRemoved.GetInvocationList().ForEach(x => item.AnyChildComponentRemoved -= (EventHandler<ComponentListItemArgs>)x);
			}
		}

		/// <summary>
		/// Before the insert happens, each object of the incoming subtree gets Rooted and is
		/// announced to the world and to this object's AnyChildGameObjectAdded subscribers.
		/// </summary>
		void ICollectionObserver<GameObject>.OnBeforeItemAdded(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			if(GetStatus(StatusFlags.Rooted))
				item.RaiseAllChildrenEvents(this, index, local_OnBeforeAnyObjectAdded, world.OnBeforeAnyComponentAdded, false);
		}

		/// <summary>
		/// Before removal the world is told about the subtree leaf-first, while the objects are
		/// still in place.
		/// </summary>
		void ICollectionObserver<GameObject>.OnBeforeItemRemoved(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			if(GetStatus(StatusFlags.Rooted))
				item.RaiseAllChildrenEvents(this, index, world.OnBeforeAnyObjectRemoved, world.OnBeforeAnyComponentRemoved, true);
		}

		/// <summary>
		/// Component inserts renumber the later components' cachedIndex the same way children do.
		/// They then notify the world when rooted and this object's AnyChildComponentAdded
		/// subscribers.
		/// </summary>
		void ICollectionObserver<Component>.OnItemAdded(ObservableCollection<Component> sender, Component item, int index)
		{
			for(int count = components.Count, i = index; i < count; i++)
				components[i].cachedIndex = i;
			if(GetStatus(StatusFlags.Rooted))
			{
				var args = new ComponentListItemArgs { Component = item, GameObject = this, Index = index };
				world.OnAnyComponentAdded(args);
			}
			if(anyChildComponentAdded != null)
				OnAnyChildComponentAdded(new ComponentListItemArgs { Component = item, GameObject = this, Index = index });
		}

		/// <summary>
		/// Component removal renumbers from the removed position, then notifies the world when
		/// rooted and the AnyChildComponentRemoved subscribers.
		/// </summary>
		void ICollectionObserver<Component>.OnItemRemoved(ObservableCollection<Component> sender, Component item, int index)
		{
			for(int count = components.Count, i = index; i < count; i++)
				components[i].cachedIndex = i;
			if(GetStatus(StatusFlags.Rooted))
			{
				var args = new ComponentListItemArgs { Component = item, GameObject = this, Index = index };
				world.OnAnyComponentRemoved(args);
			}
			if(anyChildComponentRemoved != null)
				OnAnyChildComponentRemoved(new ComponentListItemArgs { Component = item, GameObject = this, Index = index });
		}

		/// <summary>
		/// Before-change notices for components go only to the world and only for rooted objects;
		/// subscribers of the any-child events receive just the after-change notices.
		/// </summary>
		void ICollectionObserver<Component>.OnBeforeItemAdded(ObservableCollection<Component> sender, Component item, int index)
		{
			if(GetStatus(StatusFlags.Rooted))
			{
				var args = new ComponentListItemArgs { Component = item, GameObject = this, Index = index };
				world.OnBeforeAnyComponentAdded(args);
			}
		}

		void ICollectionObserver<Component>.OnBeforeItemRemoved(ObservableCollection<Component> sender, Component item, int index)
		{
			if(GetStatus(StatusFlags.Rooted))
			{
				var args = new ComponentListItemArgs { Component = item, GameObject = this, Index = index };
				world.OnBeforeAnyComponentRemoved(args);
			}
		}

		/// <summary>
		/// Handler passed to RaiseAllChildrenEvents for inserts under a rooted parent. Rooted is
		/// set on each object before the world hears of it, so world listeners already see it as
		/// rooted.
		/// </summary>
		internal void local_OnBeforeAnyObjectAdded(GameObjectListItemArgs e)
		{
			e.GameObject.SetStatus(StatusFlags.Rooted, true);
			e.GameObject.World.OnBeforeAnyObjectAdded(e);
			if(anyChildGameObjectAdded != null)
				OnAnyChildGameObjectAdded(e);
		}

		/// <summary>
		/// Removal handler: the world is notified while the object still counts as rooted, and
		/// Rooted is cleared only afterwards.
		/// </summary>
		internal void local_OnAnyObjectRemoved(GameObjectListItemArgs e)
		{
			e.GameObject.World.OnAnyObjectRemoved(e);
			e.GameObject.SetStatus(StatusFlags.Rooted, false);
			if(anyChildGameObjectRemoved != null)
				OnAnyChildGameObjectRemoved(e);
		}

		/// <summary>
		/// Public entry that finds this object's slot in its parent with IndexOf, using 0 for an
		/// object without a parent, and raises the handlers for this object and its whole subtree.
		/// </summary>
		public void RaiseAllChildrenEvents(ChildItemDelegate gameObjectHandler, ComponentItemDelegate componentHandler, bool reversed)
		{
			GameObject parent = Parent;
			int index = 0;
			if(parent != null)
				index = parent.children.IndexOf(this);
			RaiseAllChildrenEvents(parent, index, gameObjectHandler, componentHandler, reversed);
		}

		/// <summary>
		/// Non-reversed order is pre-order: the object, then its components first to last, then
		/// each child subtree. Reversed order is the exact mirror: children last to first,
		/// components last to first, and the object itself last, so removals are reported
		/// leaf-first. Nothing happens when both handlers are null.
		/// </summary>
		private void RaiseAllChildrenEvents(GameObject parent, int index, ChildItemDelegate gameObjectHandler, ComponentItemDelegate componentHandler, bool reversed)
		{
			if(gameObjectHandler == null && componentHandler == null)
				return;
			if(!reversed)
			{
				gameObjectHandler(new GameObjectListItemArgs {GameObject = this, Parent = parent, Index = index});
				RaiseComponentsEvents(componentHandler, reversed);
				RecurseRaiseChildrenEvents(gameObjectHandler, componentHandler, reversed);
			}
			else
			{
				RecurseRaiseChildrenEvents(gameObjectHandler, componentHandler, reversed);
				RaiseComponentsEvents(componentHandler, reversed);
				gameObjectHandler(new GameObjectListItemArgs {GameObject = this, Parent = parent, Index = index});
			}
		}

		/// <summary>
		/// Reversed walks map i to childCount-1-i; with 3 children the order is 2, 1, 0, and each
		/// child still receives its real index.
		/// </summary>
		private void RecurseRaiseChildrenEvents(ChildItemDelegate gameObjectHandler, ComponentItemDelegate componentHandler, bool reversed)
		{
			for(int childCount = children.Count, i = 0; i < childCount; i++)
			{
				var childIndex = reversed ? childCount - 1 - i : i;
				children[childIndex].RaiseAllChildrenEvents(this, childIndex, gameObjectHandler, componentHandler, reversed);
			}
		}

		private void RaiseComponentsEvents(ComponentItemDelegate componentHandler, bool reversed)
		{
			for(int compoCount = components.Count, i = 0; i < compoCount; i++)
			{
				var compoIndex = reversed ? compoCount - 1 - i : i;
				componentHandler(new ComponentListItemArgs {Component = components[compoIndex], GameObject = this, Index = compoIndex});
			}
		}

		/// <summary>
		/// Routed events bubble from an object to its parent, and from a top-level object to the
		/// world.
		/// </summary>
		Ixtarex.Util.IRoutedEventNode IRoutedEventNode.Parent
		{
			get
			{
				GameObject parent = Parent;
				return parent != null ? (Ixtarex.Util.IRoutedEventNode) parent : world;
			}
		}

		/// <summary>
		/// Returns null when no handler storage exists and create is false, so read-only routing
		/// does not allocate.
		/// </summary>
		IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers(bool create)
		{
			if(handlers == null && create)
				handlers = new RoutedEventNodeHandlers();
			return handlers;
		}

		public void AddHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			RoutedEvents.AddHandler(this, routedEvent, handler);
		}
		public void RemoveHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			RoutedEvents.RemoveHandler(this, routedEvent, handler);
		}
		public void RaiseEvent<T>(RoutedEvent<T> routedEvent, T args) where T : RoutedEventArgs
		{
			RoutedEvents.RaiseEvent(this, routedEvent, args);
		}

		private event EventHandler<ComponentListItemArgs> anyChildComponentAdded;
		/// <summary>
		/// Subscribing here also subscribes the same handler on every current child, and through
		/// their accessors on every descendant; OnItemAdded and OnItemRemoved keep later-added or
		/// removed children in step. A child raises the event with itself as sender. Null handlers
		/// are ignored, and removal unsubscribes the children before this object.
		/// </summary>
		public event EventHandler<ComponentListItemArgs> AnyChildComponentAdded
		{
			add
			{
				if(value != null)
				{
					anyChildComponentAdded += value;
					Children.ForEach(x => x.AnyChildComponentAdded += value);
				}
			}
			remove
			{
				if(value != null)
				{
					Children.ForEach(x => x.AnyChildComponentAdded -= value);
					anyChildComponentAdded -= value;
				}
			}
		}

		private event EventHandler<ComponentListItemArgs> anyChildComponentRemoved;
		/// <summary>
		/// Same subtree propagation as AnyChildComponentAdded, for component removals.
		/// </summary>
		public event EventHandler<ComponentListItemArgs> AnyChildComponentRemoved
		{
			add
			{
				if(value != null)
				{
					anyChildComponentRemoved += value;
					Children.ForEach(x => x.AnyChildComponentRemoved += value);
				}
			}
			remove
			{
				if(value != null)
				{
					Children.ForEach(x => x.AnyChildComponentRemoved -= value);
					anyChildComponentRemoved -= value;
				}
			}
		}

		private event EventHandler<GameObjectListItemArgs> anyChildGameObjectAdded;
		/// <summary>
		/// Same subtree propagation, for child objects added anywhere below; raised from
		/// local_OnBeforeAnyObjectAdded, before the insert completes.
		/// </summary>
		public event EventHandler<GameObjectListItemArgs> AnyChildGameObjectAdded
		{
			add
			{
				if(value != null)
				{
					anyChildGameObjectAdded += value;
					Children.ForEach(x => x.AnyChildGameObjectAdded += value);
				}
			}
			remove
			{
				if(value != null)
				{
					Children.ForEach(x => x.AnyChildGameObjectAdded -= value);
					anyChildGameObjectAdded -= value;
				}
			}
		}

		private event EventHandler<GameObjectListItemArgs> anyChildGameObjectRemoved;
		/// <summary>
		/// Same subtree propagation, for child objects removed anywhere below; raised from
		/// local_OnAnyObjectRemoved after the world was told.
		/// </summary>
		public event EventHandler<GameObjectListItemArgs> AnyChildGameObjectRemoved
		{
			add
			{
				if(value != null)
				{
					anyChildGameObjectRemoved += value;
					Children.ForEach(x => x.AnyChildGameObjectRemoved += value);
				}
			}
			remove
			{
				if(value != null)
				{
					Children.ForEach(x => x.AnyChildGameObjectRemoved -= value);
					anyChildGameObjectRemoved -= value;
				}
			}
		}

		/// <summary>
		/// Raise helpers: the sender is this object, and nothing happens without subscribers.
		/// </summary>
		protected void OnAnyChildComponentAdded(ComponentListItemArgs args)
		{
			if(anyChildComponentAdded != null)
				anyChildComponentAdded(this, args);
		}
		protected void OnAnyChildComponentRemoved(ComponentListItemArgs args)
		{
			if(anyChildComponentRemoved != null)
				anyChildComponentRemoved(this, args);
		}
		protected void OnAnyChildGameObjectAdded(GameObjectListItemArgs args)
		{
			if(anyChildGameObjectAdded != null)
				anyChildGameObjectAdded(this, args);
		}
		protected void OnAnyChildGameObjectRemoved(GameObjectListItemArgs args)
		{
			if(anyChildGameObjectRemoved != null)
				anyChildGameObjectRemoved(this, args);
		}

		/// <summary>
		/// Maps a native scene node type to the managed component type that wraps it;
		/// LightComponent maps to EmbeddedLightComponent. Any type not listed throws
		/// InvalidOperationException.
		/// </summary>
		internal static Type ComponentTypeFromNodeType(SceneNodeType nodeType)
		{
			switch(nodeType)
			{
				case SceneNodeType.MaterialComponent:
					return typeof(MaterialComponent);
				case SceneNodeType.EmbeddedAnimatorComponent:
					return typeof(EmbeddedAnimatorComponent);
				case SceneNodeType.MeshComponent:
					return typeof(MeshComponent);
				case SceneNodeType.LightComponent:
					return typeof(EmbeddedLightComponent);
				case SceneNodeType.CameraComponent:
					return typeof(CameraComponent);
				case SceneNodeType.BillboardComponent:
					return typeof(BillboardComponent);
				case SceneNodeType.ParticleSystemComponent:
					return typeof(ParticleSystemComponent);
				case SceneNodeType.ForceComponent:
					return typeof(ForceComponent);
				case SceneNodeType.SnapComponent:
					return typeof(SnapComponent);
				case SceneNodeType.NodeBinderComponent:
					return typeof(NodeBinderComponent);
				default:
					throw new InvalidOperationException("Invalid SceneNode type.");
			}
		}

		/// <summary>
		/// Attaches this object's native handle to a scene node. An existing node is bound without
		/// keeping its children, while IntPtr.Zero creates a new node in the world's native scene.
		/// Either way, the managed SceneNodeUserData wrapper is refreshed from the node afterwards.
		/// </summary>
		internal virtual void BindToSceneNode(IntPtr sceneNode)
		{
			if(sceneNode != IntPtr.Zero)
			{
				BindToExistingSceneNode_private(sceneNode, false);
			}
			else
			{
				BindToNewSceneNode_private(((INativeReference)World).Self);
			}
			sceneNodeUserData = SceneNodeUserData.FromHandle(SceneNodeUserData_private);
		}

		/// <summary>
		/// Rebinds to another node and refreshes the user data. It then reports the parent first as
		/// IntPtr.Zero and then as the real parent's handle, so the native side detaches and
		/// reattaches the new node under the current parent.
		/// </summary>
		internal void BindToExistingSceneNode(IntPtr sceneNode, bool keepChildren)
		{
			BindToExistingSceneNode_private(sceneNode, keepChildren);
			sceneNodeUserData = SceneNodeUserData.FromHandle(SceneNodeUserData_private);

			var originalParent = Parent;
			OnParentChanged_private(IntPtr.Zero);
			OnParentChanged_private(originalParent != null ? originalParent.self: IntPtr.Zero);
		}

		/// <summary>
		/// Native notification when native node reattachment is needed. This can happen when the
		/// game object or some of it's parents are detached from the scene native node tree and
		/// attached to another native node tree (which can belong to other scene as well).
		/// When detached as part of a parent it's attached back using the same parent native node. 
		/// </summary>
		internal virtual void RelinkNativeParent()
		{
			// Reports the current parent again, or none, so the native side can reattach this
			// node.
			OnParentChanged_private(parent != null ? parent.self: IntPtr.Zero);
		}

		/// <summary>
		/// Active means Created and Enabled and (scene root or parent Active). When that changes,
		/// or forceRootUpdate is set, the new value is pushed down. The walk covers this object
		/// plus every enabled, created descendant whose Active differs, and skips the subtree of
		/// any object failing that test, so disabled branches keep their own state. Each visited
		/// object raises Changed and lets its components recompute their active state.
		/// </summary>
		private void UpdateActive(bool forceRootUpdate = false)
		{
			var oldActive = GetStatus(StatusFlags.Active);
			SetStatus(StatusFlags.Active, GetStatus(StatusFlags.Created) && GetStatus(StatusFlags.Enabled) &&
			                              (IsSceneRoot || (Parent != null && parent.GetStatus(StatusFlags.Active))));
			if(oldActive != GetStatus(StatusFlags.Active) || forceRootUpdate)
			{
				// recurse children setting status active
				// break off inactive children
				var goOldActive = GetStatus(StatusFlags.Active);
				foreach(var o in EnumerateRecursively(o => o == this 
						|| (o.GetStatus(StatusFlags.Enabled) 
							&& o.GetStatus(StatusFlags.Created)
							&& o.GetStatus(StatusFlags.Active) != goOldActive)
					))
				{
					o.SetStatus(StatusFlags.Active, goOldActive);
					o.OnChanged();
					for(var i = 0; i < o.components.Count; i++)
						o.components[i].UpdateActive();
				}
			}
		}

		/// <summary>
		/// Called after a reparent, and only acts on created objects. Moving under a started parent
		/// starts and post-starts the object; moving under an unstarted parent, or to none, stops
		/// it.
		/// </summary>
		private void UpdateStarted()
		{
			if(!GetStatus(StatusFlags.Created))
				return;
			if(!GetStatus(StatusFlags.Started) && parent != null && parent.GetStatus(StatusFlags.Started))
			{
				OnStart();
				OnPostStart();
				return;
			}
			if(GetStatus(StatusFlags.Started) &&
				(parent == null || !parent.GetStatus(StatusFlags.Started)))
				OnStop();
		}

		/// <summary>
		/// Creation flows top-down and only below created parents. An object under an uncreated
		/// parent, or one already created, destroyed or suspended, is skipped. Created is set
		/// before components and children run, so the children pass the parent check. Progress
		/// counts direct children only: with 4 children it reports 0.25, 0.5, 0.75 and 1. The
		/// forced UpdateActive makes the new subtree active when its chain allows.
		/// </summary>
		private void OnCreate(IProgress<float> progress = null)
		{
			if(parent != null && !parent.GetStatus(StatusFlags.Created))
				return;
			if(GetStatus(StatusFlags.Created)
			   || GetStatus(StatusFlags.Destroyed)
			   || GetStatus(StatusFlags.SuspendCreate))
				return;

			SetStatus(StatusFlags.Created, true);
			for(int i = 0; i < components.Count; i++)
				components[i].InvokeCreate();
			var delta = children.Count > 0 ? 1f / children.Count : 0f;
			var current = 0f;
			for(int i = 0; i < children.Count; i++)
			{
				children[i].OnCreate();
				if(progress != null)
				{
					current += delta;
					progress.Report(current);
				}
			}
			UpdateActive(true);
		}

		/// <summary>
		/// Runs once for a created, undestroyed object. It disables and stops the object, then
		/// walks the still-created subtree in reverse pre-order, so descendants and later siblings
		/// are destroyed before the objects above them. Reverse buffers the walk, so clearing
		/// Created inside the loop cannot change which objects are visited.
		/// </summary>
		private void OnDestroy()
		{
			if(!GetStatus(StatusFlags.Created) || GetStatus(StatusFlags.Destroyed))
				return;
			Enabled = false;
			OnStop();
			foreach (var _object in EnumerateRecursively(o => o.GetStatus(StatusFlags.Created) && !o.GetStatus(StatusFlags.Destroyed)).Reverse())
			{
				_object.SetStatus(StatusFlags.Created, false);
				_object.SetStatus(StatusFlags.Destroyed, true);
				// Components are destroyed last-to-first; the extra bound check keeps i valid if
				// InvokeDestroy shrinks the list.
				for(var i = _object.components.Count - 1; i >= 0 && i < _object.components.Count; i--)
				{
					var component = _object.components[i];
					component.InvokeDestroy();
				}
			}
		}

		/// <summary>
		/// Starts only created, unstarted objects whose parent has started, or a scene root in a
		/// started world. Components start before the Started bit is set and before the children,
		/// so a component's start runs while the children are still unstarted. Progress is reported
		/// per direct child, as in OnCreate.
		/// </summary>
		internal void OnStart(IProgress<float> progress = null)
		{
			bool rootIsStarted = IsSceneRoot && world.Started;
			if(!GetStatus(StatusFlags.Created) || GetStatus(StatusFlags.Started))
				return;
			if(!rootIsStarted && (parent == null || !parent.GetStatus(StatusFlags.Started)))
				return;

			for(var i = 0; i < components.Count; i++)
				components[i].InvokeStart();
			SetStatus(StatusFlags.Started, true);
			var delta = children.Count > 0 ? 1f / children.Count : 0f;
			var current = 0f;
			for(int i = 0; i < children.Count; i++)
			{
				children[i].OnStart();
				if(progress != null)
				{
					current += delta;
					progress.Report(current);
				}
			}
		}

		/// <summary>
		/// Same shape as OnStart, for the PostStarted phase: the object must already be started,
		/// and its parent must be post-started unless it is a scene root in a started world.
		/// </summary>
		internal void OnPostStart(IProgress<float> progress = null)
		{
			bool rootIsPostStarted = IsSceneRoot && world.Started;
			if(!GetStatus(StatusFlags.Created) || !GetStatus(StatusFlags.Started) || GetStatus(StatusFlags.PostStarted))
				return;
			if(!rootIsPostStarted && (parent == null || !parent.GetStatus(StatusFlags.PostStarted)))
				return;

			for(var i = 0; i < components.Count; i++)
				components[i].InvokePostStart();
			SetStatus(StatusFlags.PostStarted, true);
			var delta = children.Count > 0 ? 1f / children.Count : 0f;
			var current = 0f;
			for(int i = 0; i < children.Count; i++)
			{
				children[i].OnPostStart();
				if(progress != null)
				{
					current += delta;
					progress.Report(current);
				}
			}
		}

		/// <summary>
		/// Reverse of start. Children stop last-to-first before this object clears Started and
		/// PostStarted, and components stop last-to-first afterwards. Objects that never started
		/// are skipped.
		/// </summary>
		internal void OnStop()
		{
			if(!GetStatus(StatusFlags.Started))
				return;
			for(var i = children.Count - 1; i >= 0; i--)
				children[i].OnStop();
			SetStatus(StatusFlags.Started, false);
			SetStatus(StatusFlags.PostStarted, false);
			for(var i = components.Count - 1; i >= 0; i--)
				components[i].InvokeStop();
		}

		/// <summary>
		/// Completes a creation suspended with SuspendCreate. The bit is cleared, then Create,
		/// Start and PostStart run in order, each given a ChildProgress built from offsets 0, 0.33
		/// and 0.66 with width 0.33. Calling it on an object that is not suspended does nothing.
		/// </summary>
		public void FinishCreate(IProgress<float> progress = null)
		{
			if(GetStatus(StatusFlags.SuspendCreate))
			{
				SetStatus(StatusFlags.SuspendCreate, false);
				OnCreate(progress: ChildProgress.FromParent(progress, 0f, 0.33f));
				OnStart(progress: ChildProgress.FromParent(progress, 0.33f, 0.33f));
				OnPostStart(progress: ChildProgress.FromParent(progress, 0.66f, 0.33f));
			}
		}

		/// <summary>
		/// Scene roots only. It stops the root if started, clears its lifecycle bits, and sets
		/// SuspendCreate so a later FinishCreate runs creation again.
		/// </summary>
		internal void Uncreate()
		{
			if(!IsSceneRoot)
				throw new InvalidOperationException("Can only suspend world root");
			if(GetStatus(StatusFlags.Started))
				OnStop();
			SetStatus(StatusFlags.Created, false);
			SetStatus(StatusFlags.Started, false);
			SetStatus(StatusFlags.PostStarted, false);
			SetStatus(StatusFlags.SuspendCreate, true);
		}

		[TemplateIgnore(true)]
		public bool Active
		{
			get { return GetStatus(StatusFlags.Active); }
		}

		[TemplateIgnore(true)]
		public bool Destroyed
		{
			get { return GetStatus(StatusFlags.Destroyed); }
		}

		/// <summary>
		/// The first constructed object fixes the shared default template through
		/// TObject.FromObject; later objects leave it untouched.
		/// </summary>
		void InitTemplate()
		{
			if(defaultTemplate == null)
				defaultTemplate = TObject.FromObject(this);
		}

		[Browsable(false)]
		[TemplateIgnore(true)]
		public bool IsSceneRoot
		{
			get { return GetFlag(FlagsType.IsSceneRoot); }
			// Also sets Rooted to match and recomputes Active, since a scene root is active
			// without an active parent.
			internal set
			{
				SetFlag(FlagsType.IsSceneRoot, value);
				SetStatus(StatusFlags.Rooted, value);
				UpdateActive();
			}
		}

		/// <summary>
		/// Climbs the parent chain to the object whose declaring template is a root; returns null
		/// for objects not built from a Collada node.
		/// </summary>
		public GameObject GetColladaRoot()
		{
			if(IsColladaNode())
			{
				if(!IsColladaRoot())
				{
					return Parent.GetColladaRoot();
				}
				return this;
			}
			return null;
		}

		public bool IsColladaNode()
		{
			return this.IsTemplated() ? ((ITemplatable) this).GetDeclaringTemplate().IsColladaNode() : false;
		}

		public bool IsColladaRoot()
		{
			return IsColladaNode() ? ((ITemplatable) this).GetDeclaringTemplate().IsRoot : false;
		}

		/// <summary>
		/// Returns the declaring template's SourceName for any templated object, or null when the
		/// object has no template.
		/// </summary>
		public string GetColladaFileName()
		{
			if(!this.IsTemplated())
			{
				return null;
			}
			var template = ((ITemplatable) this).GetDeclaringTemplate();
			return template.SourceName;
		}

		/// <summary>
		/// Null when the native side finds no material of that name; otherwise the returned handle
		/// is wrapped.
		/// </summary>
		public Material GetColladaMaterial(string name)
		{
			var ptr = GetColladaMaterial_private(name);
			if(ptr == IntPtr.Zero)
				return null;
			return Material.FromHandle(ptr, false);
		}

		public bool SetColladaMaterial(string name, Material material)
		{
			return SetColladaMaterial_private(name, material.Handle);
		}

		/// <summary>
		/// Built from names up the parent chain. A scene root contributes "", so root, Level, Crate
		/// gives "/Level/Crate". A chain whose top is not a scene root starts with "unrooted", e.g.
		/// "unrooted/Crate".
		/// </summary>
		public string Path
		{
			get
			{
				if(parent != null)
					return parent.Path + "/" + Name;
				if(IsSceneRoot)
					return "";
				return "unrooted";
			}
		}

		public override string ToString()
		{
			return Path;
		}

		public GameObject FindObject(string path)
		{
			if(string.IsNullOrEmpty(path))
				return null;
			return FindObjects(path).FirstOrDefault();
		}

		/// <summary>
		/// Empty paths, and queries that are not object-to-object, yield an empty sequence instead
		/// of throwing; otherwise the PathQuery is evaluated relative to this object.
		/// </summary>
		public IEnumerable<GameObject> FindObjects(string path)
		{
			if(string.IsNullOrEmpty(path))
				return Enumerable.Empty<GameObject>();
			var query = new PathQuery(path);
			if(!query.IsSupported(PathObjectType.Object, PathObjectType.Object))
			{
				return Enumerable.Empty<GameObject>();
			}
			return query.FindObjects(this);
		}

		public T FindComponent<T>(string path) where T : Component
		{
			if(string.IsNullOrEmpty(path))
				return default(T);
			return FindComponents(path).OfType<T>().FirstOrDefault();
		}

		public Component FindComponent(string path)
		{
			if(string.IsNullOrEmpty(path))
				return null;
			return FindComponents(path).FirstOrDefault();
		}

		/// <summary>
		/// Same rules as FindObjects, but the query must lead from objects to components; T filters
		/// the matches after the search.
		/// </summary>
		public IEnumerable<T> FindComponents<T>(string path) where T : Component
		{
			if(string.IsNullOrEmpty(path))
				return Enumerable.Empty<T>();
			var query = new PathQuery(path);
			if(!query.IsSupported(PathObjectType.Object, PathObjectType.Component))
			{
				return Enumerable.Empty<T>();
			}
			return query.FindComponents(this).OfType<T>();
		}

		public IEnumerable<Component> FindComponents(string path)
		{
			if(string.IsNullOrEmpty(path))
				return Enumerable.Empty<Component>();
			var query = new PathQuery(path);
			if(!query.IsSupported(PathObjectType.Object, PathObjectType.Component))
			{
				return Enumerable.Empty<Component>();
			}
			return query.FindComponents(this);
		}

		[Browsable(false)]
		public IEnumerable<Component> Components
		{
			get { return components; }
		}

		[Browsable(false)]
		public int ComponentsCount
		{
			get { return components.Count; }
		}

		/// <summary>
		/// Resolves the type by name through TypeUtil; an unknown name returns null without
		/// creating anything.
		/// </summary>
		public Component AddComponent(string typeName, params object[] args)
		{
			var type = TypeUtil.GetType(typeName);
			if(type != null)
				return AddComponent(type, args);
			return null;
		}

		public Component AddComponent(Type type, params object[] args)
		{
			// Headless when this object's world is headless or the application was started
			// headless.
			var headless = World != null && World.Headless || GameApplication.Instance.Args.Headless;
			return AddComponent(type, headless, args);
		}

		/// <summary>
		/// Creates the component, attaches it and enables it. It then catches the component up with
		/// this object's lifecycle, in the order Create, Start, PostStart, invoking only the phases
		/// this object has already reached. A null result from CreateInstance is returned as is.
		/// </summary>
		internal Component AddComponent(Type type, bool headless, object[] args)
		{
			Component component = ComponentAssemblies.CreateInstance(this, type, headless, args ?? new object[0]);
			if(component != null)
			{
				// component must already have its template reference assigned at this point
				((IEngineFriendComponent) component).Attach();
				component.Enabled = true;
				if(GetStatus(StatusFlags.Created))
					component.InvokeCreate();
				if(GetStatus(StatusFlags.Started))
					component.InvokeStart();
				if(GetStatus(StatusFlags.PostStarted))
					component.InvokePostStart();
			}
			return component;
		}

		/// <summary>
		/// Creates a new component and add it to this game object. Components are enabled by default.
		/// </summary>
		/// <typeparam name="T">Type of the component.</typeparam>
		/// <param name="args">Additional arguments to pass to the constructor.</param>
		/// <returns>New components.</returns>
		public T AddComponent<T>(params object[] args) where T : Component
		{
			return AddComponent(typeof(T), args) as T;
		}

		/// <summary>
		/// Stops and destroys the component; the finally block makes sure it is still disposed,
		/// when it is IDisposable, and detached even if one of those callbacks throws.
		/// </summary>
		public void RemoveComponent(Component component)
		{
			try
			{
				component.InvokeStop();
				component.InvokeDestroy();
			}
			finally
			{
				var disposable = component as IDisposable;
				disposable?.Dispose();
				((IEngineFriendComponent) component).Detach();
			}
		}

		public void RemoveComponent<T>() where T : Component
		{
			RemoveComponent(GetComponent<T>());
		}

		/// <summary>
		/// Works on a snapshot, since each removal changes the components list.
		/// </summary>
		public void RemoveComponents<T>() where T : Component
		{
			foreach(var c in GetComponents<T>().ToArray())
				RemoveComponent(c);

		}

		/// <summary>
		/// Friend hook: removing the component from the list fires the component observer
		/// callbacks, and then the component is stopped.
		/// </summary>
		void IEngineFriendObject.DetachComponent(Component component)
		{
			components.Remove(component);
			component.InvokeStop();
		}

		/// <summary>
		/// Friend hook: appending the component fires the observer callbacks and renumbers the
		/// list. It then catches up Start and PostStart if the object is already in those phases;
		/// Create is not invoked here.
		/// </summary>
		void IEngineFriendObject.AttachComponent(Component component)
		{
			components.Add(component);
			if(GetStatus(StatusFlags.Started))
				component.InvokeStart();
			if(GetStatus(StatusFlags.PostStarted))
				component.InvokePostStart();
		}

		public void RemoveAllComponents()
		{
			RemoveComponents<Component>();
		}

		/// <summary>
		/// Counts components of exactly the same runtime type that come before this one. For [Mesh,
		/// Light, Mesh] the second Mesh gets 1. A component not on this object yields the total
		/// count of its type.
		/// </summary>
		public int GetComponentInstanceIndex(Component component)
		{
			var componentCount = 0;
			var componentType = component.GetType();
			for(var i = 0; i < components.Count; i++)
			{
				var checkComponent = components[i];
				if(checkComponent == component)
					break;
				if(checkComponent.GetType() == componentType)
					componentCount++;
			}
			return componentCount;
		}

		/// <summary>
		/// Inverse of GetComponentInstanceIndex: returns the index-th component whose runtime type
		/// equals componentType exactly, so subclasses do not count, or null.
		/// </summary>
		public Component GetComponentInstanceAt(Type componentType, int index)
		{
			var componentCount = 0;
			for(var i = 0; i < components.Count; i++)
			{
				var checkComponent = components[i];
				if(checkComponent.GetType() == componentType)
				{
					if(componentCount == index)
						return checkComponent;
					componentCount++;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first component assignable to type, so base classes and interfaces match
		/// too; null when none does.
		/// </summary>
		public object GetComponent(Type type)
		{
			for(int compoCount = components.Count, i = 0; i < compoCount; i++)
			{
				if(type.IsAssignableFrom(components[i].GetType()))
					return components[i];
			}
			return null;
		}

		public T GetComponent<T>() where T : Component
		{
			for(int compoCount = components.Count, i = 0; i < compoCount; i++)
			{
				T comp = components[i] as T;
				if(comp != null)
					return comp;
			}
			return null;
		}

		public IEnumerable<T> GetComponents<T>() where T : Component
		{
			for(int compoCount = components.Count, i = 0; i < compoCount; i++)
			{
				T comp = components[i] as T;
				if(comp != null)
					yield return comp;
			}
		}

		/// <summary>
		/// Components of this object and of every descendant, in the pre-order of AllChildren.
		/// </summary>
		[Browsable(false)]
		public IEnumerable<Component> AllComponents
		{
			get
			{
				foreach(var gameObject in AllChildren)
				{
					for(int i = 0; i < gameObject.components.Count; i++)
						yield return gameObject.components[i];
				}
			}
		}

		/// <summary>
		/// Lazy walk that descends only through enabled objects, so a disabled object hides its
		/// whole subtree, and yields only enabled components. It checks Enabled, not Active, so
		/// uncreated objects are included.
		/// </summary>
		[Browsable(false)]
		public IEnumerable<Component> AllActiveComponents
		{
			get
			{
				foreach(var gameObject in EnumerateRecursively(o => o.Enabled))
				{
					for(var i = 0; i < gameObject.components.Count; i++)
					{
						var component = gameObject.components[i];
						if(component.Enabled)
							yield return component;
					}
				}
			}
		}

		/// <summary>
		/// Eager counterpart of AllActiveComponents that appends to a caller's collection with an
		/// optional filter; a disabled object stops the recursion for its subtree.
		/// </summary>
		public void CollectAllActiveComponents(ICollection<Component> collection, Func<Component, bool> predicate = null)
		{
			if(!GetStatus(StatusFlags.Enabled))
				return;
			for(int compoCount = components.Count, i = 0; i < compoCount; i++)
			{
				var component = components[i];
				if(!component.Enabled)
					continue;
				if(predicate == null || predicate(component))
					collection.Add(component);
			}
			for(int childCount = children.Count, i = 0; i < childCount; i++)
				children[i].CollectAllActiveComponents(collection, predicate);
		}

		public int GetComponentIndex(Component component)
		{
			return components.IndexOf(component);
		}

		/// <summary>
		/// Out-of-range or unchanged indices are ignored; otherwise the component is removed and
		/// reinserted so the list callbacks renumber cachedIndex.
		/// </summary>
		public void SetComponentIndex(Component component, int index)
		{
			int currentIndex = components.IndexOf(component);
			if(index == currentIndex || index < 0 || index >= components.Count)
				return;
			components.Remove(component);
			components.Insert(index, component);
		}

		[Browsable(false)]
		public IEnumerable<GameObject> Children
		{
			get { return children; }
		}

		[Browsable(false)]
		public int ChildrenCount
		{
			get { return children.Count; }
		}

		/// <summary>
		/// A recursive search uses AllChildren, which starts with this object itself, so it can
		/// return this object when its own name matches. The direct search checks children only.
		/// </summary>
		public GameObject GetChildByName(string name, bool recursive = false)
		{
			if(recursive)
			{
				return AllChildren.FirstOrDefault(x => x.Name == name);
			}

			for(var i = 0; i < children.Count; i++)
			{
				var child = children[i];
				if(child.Name == name)
					return child;
			}
			return null;
		}

		public IEnumerable<GameObject> GetChildrenByName(string name, bool recursive = false)
		{
			return (recursive ? AllChildren : Children).Where(x => x.Name == name);
		}

		/// <summary>
		/// Iterative pre-order walk over this object and all descendants using GetNext, so deep
		/// trees need no recursion. It reads cachedIndex live, so the tree must not be restructured
		/// while it runs.
		/// </summary>
		[Browsable(false)]
		public IEnumerable<GameObject> AllChildren
		{
			get
			{
				GameObject current = this;
				while(current != null)
				{
					yield return current;
					current = GetNext(current, this);
				}
			}
		}

		/// <summary>
		/// Pre-order walk that yields this object only if the predicate accepts it; any descendant
		/// the predicate rejects is skipped together with its whole subtree.
		/// </summary>
		public IEnumerable<GameObject> EnumerateRecursively(Func<GameObject, bool> predicate)
		{
			if(!predicate(this))
			{
				yield break;
			}

			GameObject current = this;
			while(current != null)
			{
				yield return current;
				current = GetNext(current, this, predicate);
			}
		}

		/// <summary>
		/// Next node in pre-order within root's subtree. It takes the first child if there is one;
		/// otherwise it climbs while the current node is its parent's last child, then steps to the
		/// next sibling. Example: root with children A (holding A1) and B gives root, A, A1, B;
		/// from A1 the climb reaches A, which is not last, so B follows. Relies on cachedIndex
		/// matching each node's list position.
		/// </summary>
		private static GameObject GetNext(GameObject current, GameObject root)
		{
			if(current.children.Count > 0)
			{
				return current.children[0];
			}
			while(current != root && current.cachedIndex >= current.parent.children.Count - 1)
			{
				current = current.parent;
			}
			if(current != root)
			{
				return current.parent.children[current.cachedIndex + 1];
			}
			return null;
		}

		/// <summary>
		/// Predicate-aware step: a first child is entered only if accepted. A rejected child is
		/// treated like a finished node, so the search moves on to its next sibling or upward and
		/// never into it. Reaching root while climbing ends the walk.
		/// </summary>
		private static GameObject GetNext(GameObject current, GameObject root, Func<GameObject, bool> predicate)
		{
			if(current.children.Count > 0)
			{
				current = current.children[0];
				if(predicate(current))
					return current;
			}
			if(current == root)
				return null;

			do
			{
				while(current.cachedIndex >= current.parent.children.Count - 1)
				{
					current = current.parent;
					if(current == root)
						return null;
				}
				current = current.parent.children[current.cachedIndex + 1];
			} while(!predicate(current));
			return current;
		}

		public void DebugLog(int indent = 0)
		{
			foreach(var child in Children)
				child.DebugLog(indent + 1);
		}

		/// <summary>
		/// Indexer over a game object's flags byte. It writes the field directly, so setting
		/// through it raises neither Changed nor OnFlagsChanged, and its constructor is private.
		/// </summary>
		public class GameObjectFlags
		{
			GameObject gameObject;

			private GameObjectFlags(GameObject gameObject)
			{
				this.gameObject = gameObject;
			}

			public bool this[FlagsType flag]
			{
				get { return (gameObject.flags & flag) != 0; }
				set
				{
					if(this[flag] != value)
					{
						if(value)
							gameObject.flags |= flag;
						else
							gameObject.flags = (FlagsType)((byte)gameObject.flags & ~(byte)flag);
					}
				}
			}
			public FlagsType Value { get { return gameObject.flags; } }
		}

		string name;

		ObservableList<Component> components;

		ObservableList<GameObject> children;

		GameObject parent;

		/// <summary>
		/// Position of this object in its parent's children list, -1 until first inserted; kept
		/// current by the observer callbacks and read by the comparers and GetNext.
		/// </summary>
		int cachedIndex = -1;

		/// <summary>
		/// Managed wrapper of the native node's user data, refreshed whenever the object binds to a
		/// scene node.
		/// </summary>
		private SceneNodeUserData sceneNodeUserData;

		/// <summary>
		/// Render layers set explicitly through RenderLayers; null means the default, which
		/// OnRenderLayersChanged turns into "EditorOnly" for editor-only objects.
		/// </summary>
		private string renderLayers;

		private ValueChangedEventHandler<object> referenceChanged;

		World world;

		StatusFlags statusFlags;

		FlagsType flags;

		/// <summary>
		/// Native object handle; it becomes IntPtr.Zero once released, which IsDisposed and each
		/// checked native wrapper test.
		/// </summary>
		[TemplateIgnore(true)]
		private IntPtr self;

		private bool disposed;

		/// <summary>
		/// When false, the native object is not owned: CloseHandle leaves it alive and finalization
		/// is suppressed.
		/// </summary>
		private bool autoDestroy = true;

		/// <summary>
		/// Size of each GameObjectSceneOrderComparer buffer, and so the longest ancestor chain,
		/// counting the object itself, that it can compare.
		/// </summary>
		private const int MaxDepth = 128;

		private GameObject(World world)
			: this(world, IntPtr.Zero)
		{
		}

		/// <summary>
		/// Order matters: managed state and the observed lists exist before native construction and
		/// binding, which are virtual and may be overridden, and the default template is captured
		/// last, from a fully bound object.
		/// </summary>
		private GameObject(World world, IntPtr sceneNode)
		{
			if(world == null)
				throw new System.ArgumentNullException("world");
			this.world = world;
			SetStatus(StatusFlags.Enabled, true);
			flags = FlagsType.CanSave;
			children = new ObservableList<GameObject>(this);
			components = new ObservableList<Component>(this);
			InitNative(sceneNode);
			InitTemplate();
		}

		/// <summary>
		/// Creates the native object, binds it to a scene node, and hooks up the managed teardown
		/// that Dispose raises.
		/// </summary>
		private void InitNative(IntPtr sceneNode)
		{
			ConstructNative();
			BindToSceneNode(sceneNode);
			Disposing += GameObject_Disposing;
		}

		/// <summary>
		/// Setting the same parent does nothing. Another world, the object itself and any
		/// descendant are rejected, which keeps the tree acyclic within one world. Then Rooted is
		/// cleared when detaching, the object leaves the old list (firing removal events), the
		/// field is stored and native is told. Rooted is inherited before the new list fires its
		/// insert events, and finally started and active state are updated for the new position.
		/// </summary>
		[Browsable(false)]
		[TemplateIgnore(true)]
		public GameObject Parent
		{
			get { return parent; }
			set
			{
				if(value == parent)
					return;
				if(value != null && value.World != world)
					throw new InvalidOperationException("Can't reparent to a different world.");
				if(value == this)
					throw new InvalidOperationException("Can't reparent to self.");
				if(value != null && value.Parents.Contains(this))
					throw new InvalidOperationException("Can't reparent to a descendent object.");

				// scene root status - we need to update it before removal but also later( if parent is set )
				if(value == null)
					SetStatus(StatusFlags.Rooted, false);

				// Remove old parent
				if(parent != null)
					parent.children.Remove(this);
				parent = value;
				OnChanged();
				OnParentChanged_private(parent != null ? parent.self: IntPtr.Zero);

				// Set to new parent
				if(parent != null)
				{
					SetStatus(StatusFlags.Rooted, parent.GetStatus(StatusFlags.Rooted));
					parent.children.Add(this);
				}

				// update started status
				UpdateStarted();

				// Active status is inherited and changes as a result of the reparent. Update from here on.
				UpdateActive();
			}
		}

		/// <summary>
		/// Reading uses IndexOf and gives -1 without a parent. Writing moves the object among its
		/// siblings by removing and reinserting it; indices outside the list, or equal to the
		/// current one, are ignored.
		/// </summary>
		[TemplateIgnore(true)]
		[Browsable(false)]
		public int ChildIndex
		{
			get { return parent != null ? parent.children.IndexOf(this) : -1; }
			set
			{
				// Update order, ensuring order is valid
				if(parent != null && value != ChildIndex && value >= 0 && value < parent.children.Count)
				{
					parent.children.Remove(this);
					parent.children.Insert(value, this);
				}
			}
		}

		/// <summary>
		/// Ancestors from the direct parent upward, excluding this object; ParentsAndSelf starts
		/// with this object instead.
		/// </summary>
		[Browsable(false)]
		public IEnumerable<GameObject> Parents
		{
			get
			{
				GameObject current = Parent;
				while(current != null)
				{
					yield return current;
					current = current.Parent;
				}
			}
		}

		public IEnumerable<GameObject> ParentsAndSelf
		{
			get
			{
				GameObject current = this;
				while(current != null)
				{
					yield return current;
					current = current.Parent;
				}
			}
		}

		[TemplateIgnore(true)]
		[Browsable(false)]
		public World World { get { return world; } }

		/// <summary>
		/// Returns the object itself, the owner of a component, or null for anything else.
		/// </summary>
		public static GameObject Of(object obj)
		{
			if(obj == null)
				return null;
			if(obj is GameObject)
				return (GameObject)obj;
			if(obj is Component)
				return ((Component)obj).GameObject;
			return null;
		}

		/* Updates the world transform */
		public void Translate(Vector3 translation, Space space = Space.World)
		{
			// Object space means along the object's own axes: the offset is rotated by
			// WorldRotation before being added, so (0,0,1) moves one unit along the object's local
			// Z.
			if(space == Space.Object)
				translation = WorldRotation * translation;
			WorldPosition += translation;
		}

		/* Updates the world transform */
		public void Rotate(Quaternion rotation, Space space = Space.World)
		{
			// An object-space rotation R becomes W * R * W^-1. Pre-multiplying the current W then
			// gives W * R, so R turns the object about its own axes. In world space, R is
			// pre-multiplied directly.
			if(space == Space.Object)
				rotation = WorldRotation * rotation * WorldRotation.Inverse();
			WorldRotation = rotation * WorldRotation;
		}

		public void BeginTransformUpdate()
		{
			BeginTransformUpdate_private();
		}

		public void EndTransformUpdate()
		{
			EndTransformUpdate_private();
		}

		/// <summary>
		/// Each transform setter asserts in debug builds that the value is finite, naming the
		/// object's Path in the message, then forwards to native code; release builds forward
		/// without checking.
		/// </summary>
		[Category("010.Transforms"), Description("Object local translation, relative to it's parent.")]
		public Vector3 LocalPosition
		{
			get { return LocalPosition_private; }
			set
			{
				System.Diagnostics.Debug.Assert(value.IsValid, "You are atempting to set a value that represents INFINITY or NaN, game might break. The error is happening in object with path: " + Path);
				LocalPosition_private = value;
			}
		}

		[Category("010.Transforms"), Description("Object local rotation quaternion, relative to it's parent.")]
		public Quaternion LocalRotation
		{
			get { return LocalRotation_private; }
			set
			{
				System.Diagnostics.Debug.Assert(value.IsValid, "You are atempting to set a value that represents INFINITY or NaN, game might break. The error is happening in object with path: " + Path);
				LocalRotation_private = value;
			}
		}

		/// <summary>
		/// Snapshot of world scale, rotation and position, each read separately from native; the
		/// setter writes position, then scale, then rotation.
		/// </summary>
		[TemplateIgnore(true), Browsable(false)]
		public Transform WorldTransform
		{
			get
			{
				return new Transform
				{
					Scale = WorldScale_private,
					Rotation = WorldRotation_private,
					Translation = WorldPosition_private,
				};
			}
			set 
			{
				WorldPosition_private = value.Translation;
				WorldScale_private = value.Scale;
				WorldRotation_private = value.Rotation;
			}
		}

		[Category("010.Transforms"), Description("Object local scale, relative to it's parent.")]
		public Vector3 LocalScale
		{
			get { return LocalScale_private; }
			set
			{
				System.Diagnostics.Debug.Assert(value.IsValid, "You are atempting to set a value that represents INFINITY or NaN, game might break. The error is happening in object with path: " + Path);
				LocalScale_private = value;
			}
		}

		/// <summary>
		/// Effective scale along each local axis, measured as the world-space length of that unit
		/// axis after ObjectToWorld, so the parents' scale is included. If the world transform
		/// scales local X by 2, (1,0,0) lands 2 units from the transformed origin and X is 2.
		/// </summary>
		public Vector3 AppliedScale
		{
			get
			{
				var zero = ObjectToWorld(Vector3.Zero);
				var xValue = Vector3.Distance(zero, ObjectToWorld(Vector3.Zero.WithX(1)));
				var yValue = Vector3.Distance(zero, ObjectToWorld(Vector3.Zero.WithY(1)));
				var zValue = Vector3.Distance(zero, ObjectToWorld(Vector3.Zero.WithZ(1)));
				return new Vector3(xValue, yValue, zValue);
			}
		}

		[TemplateIgnore(true), TemplatePropertyDependency(nameof(LocalPosition))]
		[Category("010.Transforms"), Description("Object translation, relative to the world.")]
		public Vector3 WorldPosition
		{
			get { return WorldPosition_private; }
			set
			{
				System.Diagnostics.Debug.Assert(value.IsValid, "You are atempting to set a value that represents INFINITY or NaN, game might break. The error is happening in object with path: " + Path);
				WorldPosition_private = value;
			}
		}

		[TemplateIgnore(true), TemplatePropertyDependency(nameof(LocalRotation))]
		[Category("010.Transforms"), Description("Object rotation quaternion, relative to the world.")]
		public Quaternion WorldRotation
		{
			get { return WorldRotation_private; }
			set
			{
				System.Diagnostics.Debug.Assert(value.IsValid, "You are atempting to set a value that represents INFINITY or NaN, game might break. The error is happening in object with path: " + Path);
				WorldRotation_private = value;
			}
		}

		public Vector3 ObjectToObject(GameObject targetSpace, Vector3 vector)
		{
			return targetSpace.WorldToObject(ObjectToWorld(vector));
		}

		/// <summary>
		/// Converts the array in place: it is pinned, every point is taken to world space by this
		/// object, then into targetSpace's local space, with one native call each.
		/// </summary>
		public unsafe void ObjectToObject(GameObject targetSpace, Vector3[] vectors)
		{
			fixed(Vector3* ptr = vectors)
			{
				ObjectToWorld_private((IntPtr)ptr, vectors.Length);
				targetSpace.WorldToObject_private((IntPtr)ptr, vectors.Length);
			}
		}

		public unsafe void ObjectToWorld(Vector3[] vectors)
		{
			fixed(Vector3* ptr = vectors)
				ObjectToWorld_private((IntPtr)ptr, vectors.Length);
		}

		public unsafe void RotateObjectToWorld(Vector3[] vectors)
		{
			fixed(Vector3* ptr = vectors)
				RotateObjectToWorld_private((IntPtr)ptr, vectors.Length);
		}

		public unsafe void WorldToObject(Vector3[] vectors)
		{
			fixed(Vector3* ptr = vectors)
				WorldToObject_private((IntPtr)ptr, vectors.Length);
		}

		/// <summary>
		/// Front, Up and Right are the object's world-space axes, computed by rotating the fixed
		/// unit axes by WorldRotation.
		/// </summary>
		[Scriptable]
		[Browsable(false)]
		public Vector3 Front { get { return WorldRotation * Vector3.Front; } }

		[Scriptable]
		[Browsable(false)]
		public Vector3 Up { get { return WorldRotation * Vector3.Up; } }

		[Scriptable]
		[Browsable(false)]
		public Vector3 Right { get { return WorldRotation * Vector3.Right; } }

		#region Logical object flags
		/// <summary>
		/// Goes through the Flags property so Changed fires, then calls OnFlagsChanged only when
		/// the byte actually changed.
		/// </summary>
		public void SetFlag(FlagsType flag, bool value)
		{
			if(GetFlag(flag) != value)
			{
				var oldFlags = Flags;
				if(value)
					Flags |= flag;
				else
					Flags = (FlagsType)((byte)Flags & ~(byte)flag);
				if(oldFlags != Flags)
					OnFlagsChanged(oldFlags, Flags);
			}
		}
		public bool GetFlag(FlagsType flag)
		{
			return (Flags & flag) != 0;
		}
		public bool GetStatus(StatusFlags flag)
		{
			return (statusFlags & flag) != 0;
		}
		/// <summary>
		/// Status bits change silently, with no Changed event and no side effects, so callers such
		/// as Enabled and Locked raise their own updates.
		/// </summary>
		public void SetStatus(StatusFlags flag, bool value)
		{
			if(GetStatus(flag) != value)
			{
				if(value)
					statusFlags |= flag;
				else
					statusFlags = (StatusFlags)((short)statusFlags & ~(short)flag);
			}
		}

		[TemplateIgnore(true), Browsable(false)]
		public bool KeepOnLoad
		{
			get { return GetFlag(FlagsType.KeepOnLoad); }
			set { SetFlag(FlagsType.KeepOnLoad, value); }
		}

		[TemplateIgnore(true), Browsable(false)]
		public bool EditorOnly
		{
			get { return GetFlag(FlagsType.EditorOnly); }
			// Each SetFlag call raises its own change, so toggling this can raise Changed several
			// times.
			set
			{
				SetFlag(FlagsType.EditorOnly, value);
				// EditorOnly objects must be saved but not loaded
				SetFlag(FlagsType.KeepOnLoad, value);
				SetFlag(FlagsType.CanSave, !value);
			}
		}

		[TemplateIgnore(true), Browsable(false)]
		public bool Pickable
		{
			get { return GetFlag(FlagsType.Pickable); }
			set { SetFlag(FlagsType.Pickable, value); }
		}

		[TemplateIgnore(true), Browsable(false)]
		public bool CanSave
		{
			get { return GetFlag(FlagsType.CanSave); }
			set { SetFlag(FlagsType.CanSave, value); }
		}

		/// <summary>
		/// When EditorOnly toggles and no explicit render layers are set, the default layer is
		/// recomputed, so editor-only objects move to "EditorOnly" and back.
		/// </summary>
		protected virtual void OnFlagsChanged(FlagsType oldFlags, FlagsType newFlags)
		{
			if(oldFlags.HasFlag(FlagsType.EditorOnly) != newFlags.HasFlag(FlagsType.EditorOnly) && renderLayers == null)
				OnRenderLayersChanged();
			OnChanged();
		}

		/// <summary>
		/// Suppressed once the object is Destroyed.
		/// </summary>
		protected virtual void OnChanged()
		{
			if(!Destroyed)
				Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Locking affects the whole subtree: components and children are notified recursively
		/// before this object raises Changed.
		/// </summary>
		protected virtual void OnLockedChanged()
		{
			foreach(var component in components)
				component.OnLockedChanged();
			foreach(var child in children)
				child.OnLockedChanged();
			OnChanged();
		}

		[Browsable(false)]
		[TemplateIgnore(false)]
		public FlagsType Flags
		{
			get { return flags; }
			set
			{
				if(flags != value)
				{
					flags = value;
					OnChanged();
				}
			}
		}

		#endregion

		public Line3 WorldToObject(Line3 line)
		{
			return new Line3(WorldToObject(line.Start), WorldToObject(line.End));
		}

		public Line3 ObjectToWorld(Line3 line)
		{
			return new Line3(ObjectToWorld(line.Start), ObjectToWorld(line.End));
		}

		public SceneNodeUserData SceneNodeUserData
		{
			get { return sceneNodeUserData; }
		}

		/// <summary>
		/// The getter reads the layers currently stored in native user data, which may be the
		/// derived "EditorOnly" default rather than the value set here.
		/// </summary>
		public string RenderLayers
		{
			get { return sceneNodeUserData.RenderLayers; }
			set
			{
				if(renderLayers != value)
				{
					renderLayers = value;
					OnRenderLayersChanged();
				}
			}
		}

		private void OnRenderLayersChanged()
		{
			// Explicit layers win; null layers on an editor-only object fall back to "EditorOnly",
			// and on other objects stay null.
			sceneNodeUserData.RenderLayers = EditorOnly && renderLayers == null ? "EditorOnly" : renderLayers;
		}

		event ValueChangedEventHandler<object> IVolatileObject.ReferenceChanged
		{
			add { referenceChanged += value; }
			remove { referenceChanged -= value; }
		}

		/// <summary>
		/// Raises ReferenceChanged with this object as both sender and event source.
		/// </summary>
		void IVolatileObject.OnReferenceChanged(object newReference)
		{
			referenceChanged?.Invoke(this, new ValueChangedEventArgs<object>(this, newReference));
		}

		/// <summary>
		/// The setter only stores the name and pushes it to native code; uniqueness among siblings
		/// is handled by SetName and GetUniqueName.
		/// </summary>
		[Category("000.Game Object"), Description("Object's name.\nThe engine and some components might use the name to reference objects.")]
		[NodeName]
		[AllowEmpty(false)]
		[TemplateIgnore(true)]
		public string Name
		{
			get { return name; }
			set
			{
				if(name != value)
				{
					name = value;
					OnNameChanged_private(name);
					OnChanged();
				}
			}
		}

		/// <summary>
		/// Renames under the parent's uniqueness rules, excluding this object from the taken-name
		/// check, so keeping the current name never forces a suffix.
		/// </summary>
		public void SetName(string newName, RenameMode mode = RenameMode.Default)
		{
			var parent = Parent;
			if(parent != null)
				newName = parent.GetUniqueName(newName, this, mode);
			Name = newName;
		}

		public void MakeNameUnique(RenameMode mode = RenameMode.Default)
		{
			SetName(name, mode);
		}

		/// <summary>
		/// Default mode means IncrementSmallest, and a free name, or NoRename, is returned
		/// unchanged. Otherwise the text from the last '#' on is dropped and a suffix added: Guid
		/// mode appends a lowercase braced GUID, and the other modes try #2, #3 and so on until one
		/// is free. With "Crate" and "Crate#2" taken, both "Crate" and "Crate#2" yield "Crate#3".
		/// </summary>
		public string GetUniqueName(string name, IGameNode forNode = null, RenameMode mode = RenameMode.Default)
		{
			if(mode == RenameMode.Default)
				mode = RenameMode.IncrementSmallest;
			if(mode == RenameMode.NoRename || !IsNameTaken(name, forNode))
				return name;

			var @base = name;
			var i = name.LastIndexOf('#');
			if(i != -1)
				@base = @base.Substring(0, i);

			if(mode == RenameMode.Guid)
				return @base + "#" + Guid.NewGuid().ToString("B").ToLower();

			var resultBuilder = new System.Text.StringBuilder(@base.Length + 10);
			var result = "";
			resultBuilder.Append(@base);
			resultBuilder.Append('#');
			var index = @base.Length + 1;
			var done = false;
			var tryNumber = 2;
			// One builder is reused: each try inserts the number after '#', reads the candidate,
			// then cuts the number off again.
			while(!done)
			{
				resultBuilder.Insert(index, tryNumber);
				result = resultBuilder.ToString();
				done = !IsNameTaken(result, forNode);
				resultBuilder.Remove(index, result.Length - index);
				tryNumber++;
			}
			return result;
		}

		/// <summary>
		/// Only saveable children compete for names, and components are checked only when this
		/// object itself can be saved; except lets a node ignore its own name.
		/// </summary>
		public bool IsNameTaken(string name, IGameNode except = null)
		{
			for(int childCount = children.Count, i = 0; i < childCount; i++)
			{
				GameObject o = children[i];
				if(o.CanSave && o.Name == name && (IGameNode) o != except)
					return true;
			}
			if(CanSave)
			{
				for(int componentCount = components.Count, i = 0; i < componentCount; i++)
				{
					var o = components[i];
					if(o.Name == name && (IGameNode) o != except)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Child objects first, then the components that are game nodes.
		/// </summary>
		public IEnumerable<IGameNode> Nodes
		{
			get { return children.Concat(components.OfType<IGameNode>()); }
		}

		[Category("000.Game Object")]
		[Description("Set if the object, its children and components are enabled.\nDisabled objects will not be visible and won't get updated.")]
		public bool Enabled
		{
			get { return GetStatus(StatusFlags.Enabled); }
			// Stores the bit, mirrors it to the native node and recomputes Active for the subtree;
			// setting the current value does nothing.
			set
			{
				if(GetStatus(StatusFlags.Enabled) != value)
				{
					SetStatus(StatusFlags.Enabled, value);
					SetEnabled_private(value);
					UpdateActive();
				}
			}
		}

		/// <summary>
		/// Internal method for fast enable/disable single components by
		/// visual culling tools, it will not alter the enable state of
		/// the object. </summary>
		/// <param name="visible"> Object native visibility. </param>
		public void SetVisibleDebug(bool visible)
		{
			// A disabled object stays hidden even when visible is true, since the value is
			// combined with Enabled.
			SetEnabled_private(visible & this.Enabled);
		}

		GameObject IGameNode.ParentNode
		{
			get { return Parent; }
		}

		[Category("000.Game Object"), Description("Locks the object and prevent it from being edited.")]
		public bool Locked
		{
			get { return GetStatus(StatusFlags.Locked); }
			set
			{
				if(GetStatus(StatusFlags.Locked) != value)
				{
					SetStatus(StatusFlags.Locked, value);
					OnLockedChanged();
				}
			}
		}

		/// <summary>
		/// Locked and editor-only state are inherited: true when this object or any ancestor has it
		/// set.
		/// </summary>
		public bool IsLocked()
		{
			return Locked || (Parent != null && Parent.IsLocked());
		}

		public bool IsEditorOnly()
		{
			return EditorOnly || (Parent != null && Parent.IsEditorOnly());
		}

		#region Native Interop Members
		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		/// <summary>
		/// Stores the native handle; for a handle not owned (autoDestroy false) finalization is
		/// suppressed, since there is nothing to release.
		/// </summary>
		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			this.self = _self;
			this.autoDestroy = autoDestroy;
			if(!autoDestroy)
				GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the native object only when it is owned, and clears self so IsDisposed turns
		/// true and later checked native calls throw ObjectDisposedException.
		/// </summary>
		private void CloseHandle()
		{
			if(self != IntPtr.Zero && autoDestroy)
			{
				GameObject_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs once. Managed teardown through Disposing happens only for explicit disposal, then
		/// the native handle is closed, and later calls do nothing.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(!disposed)
			{
				if(disposing)
					Disposing?.Invoke();
				CloseHandle();
				disposed = true;
			}
		}

		/// <summary>
		/// Reached only for objects never disposed; it writes a warning to the console and does not
		/// release the native object.
		/// </summary>
		~GameObject()
		{
			Console.WriteLine("WARNING: Object of type " + typeof(GameObject).Name + " was not disposed");
		}

		/// <summary>
		/// Virtual so subclasses with their own native class can construct it; the default creates
		/// an owned native object.
		/// </summary>
		protected virtual void ConstructNative()
		{
			InitSelf(GameObject_Construct());
		}
		#endregion

		#region Native Methods

		/// <summary>
		/// Builds, lazily and under a type-wide lock, the map from an assembly-qualified type and
		/// member name to this class's member token. It then packs level into the top byte as token
		/// | level &lt;&lt; 24, so token 5 at level 1 gives 0x1000005. A key missing from the map
		/// leaves token 0, so the result carries only the level bits.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected static int GetFastAccessToken(FastTokenKey fastTokenKey, int level)
		{
			if(fastAccessTokens == null)
			{
				// Capacity 78 matches the number of entries below.
				fastAccessTokens = new Dictionary<FastTokenKey, int>(78)
				{
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Changed")] = 1,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "handlers")] = 2,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "anyChildComponentAdded")] = 3,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "anyChildComponentRemoved")] = 4,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "anyChildGameObjectAdded")] = 5,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "anyChildGameObjectRemoved")] = 6,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "template")] = 7,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "templateLayer")] = 8,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "overrides")] = 9,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "cachedIndex")] = 10,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "world")] = 11,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "statusFlags")] = 12,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "flags")] = 13,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "name")] = 14,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "components")] = 15,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "children")] = 16,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "parent")] = 17,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "sceneNodeUserData")] = 18,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "renderLayers")] = 19,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "referenceChanged")] = 20,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "self")] = 21,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Disposing")] = 22,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "autoDestroy")] = 23,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "disposed")] = 24,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Ixtarex.Util.IRoutedEventNode.Parent")] = 25,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Active")] = 26,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Destroyed")] = 27,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "IsSceneRoot")] = 28,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "DefaultTemplate")] = 29,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Template")] = 30,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Ixtarex.Templates.ITemplatable.Template")] = 31,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Ixtarex.Templates.ITemplatable.TemplateLayer")] = 32,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Ixtarex.Templates.ITemplatable.TemplateConverter")] = 33,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Path")] = 34,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Components")] = 35,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "ComponentsCount")] = 36,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "AllComponents")] = 37,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "AllActiveComponents")] = 38,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Children")] = 39,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "ChildrenCount")] = 40,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "AllChildren")] = 41,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Name")] = 42,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Nodes")] = 43,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Enabled")] = 44,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Ixtarex.Engine.IGameNode.ParentNode")] = 45,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Locked")] = 46,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Parent")] = 47,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "ChildIndex")] = 48,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Parents")] = 49,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "ParentsAndSelf")] = 50,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "World")] = 51,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "LocalPosition")] = 52,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "LocalRotation")] = 53,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "WorldTransform")] = 54,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "LocalScale")] = 55,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "AppliedScale")] = 56,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "WorldPosition")] = 57,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "WorldRotation")] = 58,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Front")] = 59,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Up")] = 60,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Right")] = 61,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "KeepOnLoad")] = 62,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "EditorOnly")] = 63,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Pickable")] = 64,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "CanSave")] = 65,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Flags")] = 66,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "SceneNodeUserData")] = 67,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "RenderLayers")] = 68,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "Ixtarex.Engine.INativeReference.Self")] = 69,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "LocalPosition_private")] = 70,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "WorldPosition_private")] = 71,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "LocalScale_private")] = 72,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "WorldScale_private")] = 73,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "NodeId")] = 74,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "SceneNodeUserData_private")] = 75,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "WorldRotation_private")] = 76,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "NodeNameId")] = 77,
					[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.GameObject", "LocalRotation_private")] = 78
				};
			}
			fastAccessTokens.TryGetValue(fastTokenKey, out int num);
			num |= level << 24;
			return num;
		}
		/// <summary>
		/// Built on first use by GetFastAccessToken and shared by all instances.
		/// </summary>
		private static Dictionary<FastTokenKey, int> fastAccessTokens;

		/// <summary>
		/// GameObject has no base with fast access, so only level 0 is its own; the member is the
		/// one its token map gives the token.
		/// </summary>
		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			if(level != 0)
				throw new FastAccessException(token);
			FastAccessChain.Own(this, typeof(GameObject), token, true, value);
		}

		/// <summary>
		/// Reads the member that the token names; like SetFastValue it accepts only level 0 and
		/// throws FastAccessException otherwise.
		/// </summary>
		object IFastAccess.GetFastValue(int token, int level)
		{
			if(level != 0)
				throw new FastAccessException(token);
			return FastAccessChain.Own(this, typeof(GameObject), token, false, null);
		}

		/// <summary>
		/// Native entry points: every instance function takes the native handle first, bools cross
		/// as a single byte (U1), and structs are passed as pointers to caller memory.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_Destruct(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr GameObject_Construct();
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_BindToExistingSceneNode_private(IntPtr self, IntPtr sceneNode, [MarshalAs(UnmanagedType.U1)] bool keepChildren);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_BindToNewSceneNode_private(IntPtr self, IntPtr world);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_OnParentChanged_private(IntPtr self, IntPtr newParent);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_OnNameChanged_private(IntPtr self, string name);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr GameObject_GetSceneNodeUserData_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetSceneNodeUserData(IntPtr self, IntPtr userData);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetTransforms(IntPtr goList, IntPtr worldTransform, int count);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_BeginTransformUpdate_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_EndTransformUpdate_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetLocalPosition_private(IntPtr self, IntPtr value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_GetLocalPosition_private(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetLocalRotation_private(IntPtr self, IntPtr value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_GetLocalRotation_private(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetLocalScale_private(IntPtr self, IntPtr value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_GetLocalScale_private(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetEnabled_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool GameObject_IsEnabled_private(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetWorldPosition_private(IntPtr self, IntPtr value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_GetWorldPosition_private(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetWorldScale_private(IntPtr self, IntPtr value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_GetWorldScale_private(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetWorldRotation_private(IntPtr self, IntPtr value);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_GetWorldRotation_private(IntPtr self, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_ObjectToWorld(IntPtr self, IntPtr vector3, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_ObjectToWorld_private(IntPtr self, IntPtr vectors, int count);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_RotateObjectToWorld_private(IntPtr self, IntPtr vectors, int count);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_WorldToObject(IntPtr self, IntPtr vector3, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_RotateObjectToWorld(IntPtr self, IntPtr vector3, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_RotateWorldToObject(IntPtr self, IntPtr vector3, IntPtr ret);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_WorldToObject_private(IntPtr self, IntPtr vectors, int count);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_OffsetFromCamera(IntPtr self, float offset);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr GameObject_GetColladaMaterial_private(IntPtr self, string name);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool GameObject_SetColladaMaterial_private(IntPtr self, string name, IntPtr material);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr GameObject_GetNodeNameId(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr GameObject_GetNodeId(IntPtr self);
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] private static extern void GameObject_SetNodeId(IntPtr self, string uid);
		/// <summary>
		/// Each wrapper below refuses a released handle with ObjectDisposedException before calling
		/// native code.
		/// </summary>
		protected void BindToExistingSceneNode_private(IntPtr sceneNode, [MarshalAs(UnmanagedType.U1)] bool keepChildren)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_BindToExistingSceneNode_private. GameObject is disposed.");
			GameObject_BindToExistingSceneNode_private(_self, sceneNode, keepChildren);
		}

		protected void BindToNewSceneNode_private(IntPtr world)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_BindToNewSceneNode_private. GameObject is disposed.");
			GameObject_BindToNewSceneNode_private(_self, world);
		}

		protected void OnParentChanged_private(IntPtr newParent)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_OnParentChanged_private. GameObject is disposed.");
			GameObject_OnParentChanged_private(_self, newParent);
		}

		protected void OnNameChanged_private(string name)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_OnNameChanged_private. GameObject is disposed.");
			GameObject_OnNameChanged_private(_self, name);
		}

		public void SetSceneNodeUserData(IntPtr userData)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetSceneNodeUserData. GameObject is disposed.");
			GameObject_SetSceneNodeUserData(_self, userData);
		}

		/// <summary>
		/// Static batch call that forwards the raw pointers and count unchanged; no handle is
		/// involved.
		/// </summary>
		public static void SetTransforms(IntPtr goList, IntPtr worldTransform, int count)
		{
			GameObject_SetTransforms(goList, worldTransform, count);
		}

		protected void BeginTransformUpdate_private()
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_BeginTransformUpdate_private. GameObject is disposed.");
			GameObject_BeginTransformUpdate_private(_self);
		}

		protected void EndTransformUpdate_private()
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_EndTransformUpdate_private. GameObject is disposed.");
			GameObject_EndTransformUpdate_private(_self);
		}

		protected void SetEnabled_private([MarshalAs(UnmanagedType.U1)] bool value)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetEnabled_private. GameObject is disposed.");
			GameObject_SetEnabled_private(_self, value);
		}

		protected bool IsEnabled_private()
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_IsEnabled_private. GameObject is disposed.");
			return GameObject_IsEnabled_private(_self);
		}

		/// <summary>
		/// Value conversions pass the addresses of the argument and of a local result, which native
		/// code fills in; both live on the stack for the duration of the call.
		/// </summary>
		public unsafe Vector3 ObjectToWorld(Vector3 vector3)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_ObjectToWorld. GameObject is disposed.");
			Vector3 ret = new Vector3();
			IntPtr ptr0 = (IntPtr)(&vector3);
			IntPtr ptr1 = (IntPtr)(&ret);
			GameObject_ObjectToWorld(_self, ptr0, ptr1);
			return ret;
		}

		protected void ObjectToWorld_private(IntPtr vectors, int count)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_ObjectToWorld_private. GameObject is disposed.");
			GameObject_ObjectToWorld_private(_self, vectors, count);
		}

		protected void RotateObjectToWorld_private(IntPtr vectors, int count)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_RotateObjectToWorld_private. GameObject is disposed.");
			GameObject_RotateObjectToWorld_private(_self, vectors, count);
		}

		public unsafe Vector3 WorldToObject(Vector3 vector3)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_WorldToObject. GameObject is disposed.");
			Vector3 ret = new Vector3();
			IntPtr ptr0 = (IntPtr)(&vector3);
			IntPtr ptr1 = (IntPtr)(&ret);
			GameObject_WorldToObject(_self, ptr0, ptr1);
			return ret;
		}

		public unsafe Vector3 RotateObjectToWorld(Vector3 vector3)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_RotateObjectToWorld. GameObject is disposed.");
			Vector3 ret = new Vector3();
			IntPtr ptr0 = (IntPtr)(&vector3);
			IntPtr ptr1 = (IntPtr)(&ret);
			GameObject_RotateObjectToWorld(_self, ptr0, ptr1);
			return ret;
		}

		public unsafe Vector3 RotateWorldToObject(Vector3 vector3)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_RotateWorldToObject. GameObject is disposed.");
			Vector3 ret = new Vector3();
			IntPtr ptr0 = (IntPtr)(&vector3);
			IntPtr ptr1 = (IntPtr)(&ret);
			GameObject_RotateWorldToObject(_self, ptr0, ptr1);
			return ret;
		}

		protected void WorldToObject_private(IntPtr vectors, int count)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_WorldToObject_private. GameObject is disposed.");
			GameObject_WorldToObject_private(_self, vectors, count);
		}

		public void OffsetFromCamera(float offset)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_OffsetFromCamera. GameObject is disposed.");
			GameObject_OffsetFromCamera(_self, offset);
		}

		protected IntPtr GetColladaMaterial_private(string name)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetColladaMaterial_private. GameObject is disposed.");
			return GameObject_GetColladaMaterial_private(_self, name);
		}

		protected bool SetColladaMaterial_private(string name, IntPtr material)
		{
			var _self = ((INativeReference)this).Self;
			if(_self == IntPtr.Zero)
				throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetColladaMaterial_private. GameObject is disposed.");
			return GameObject_SetColladaMaterial_private(_self, name, material);
		}

		protected unsafe Vector3 LocalPosition_private
		{
			get
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetLocalPosition_private. GameObject is disposed.");
				Vector3 ret = new Vector3();
				IntPtr ptr0 = (IntPtr)(&ret);
				GameObject_GetLocalPosition_private(_self, ptr0);
				return ret;
			}

			set
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetLocalPosition_private. GameObject is disposed.");
				IntPtr ptr0 = (IntPtr)(&value);
				GameObject_SetLocalPosition_private(_self, ptr0);
			}
		}

		protected unsafe Vector3 WorldPosition_private
		{
			get
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetWorldPosition_private. GameObject is disposed.");
				Vector3 ret = new Vector3();
				IntPtr ptr0 = (IntPtr)(&ret);
				GameObject_GetWorldPosition_private(_self, ptr0);
				return ret;
			}

			set
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetWorldPosition_private. GameObject is disposed.");
				IntPtr ptr0 = (IntPtr)(&value);
				GameObject_SetWorldPosition_private(_self, ptr0);
			}
		}

		protected unsafe Vector3 LocalScale_private
		{
			get
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetLocalScale_private. GameObject is disposed.");
				Vector3 ret = new Vector3();
				IntPtr ptr0 = (IntPtr)(&ret);
				GameObject_GetLocalScale_private(_self, ptr0);
				return ret;
			}

			set
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetLocalScale_private. GameObject is disposed.");
				IntPtr ptr0 = (IntPtr)(&value);
				GameObject_SetLocalScale_private(_self, ptr0);
			}
		}

		protected unsafe Vector3 WorldScale_private
		{
			get
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetWorldScale_private. GameObject is disposed.");
				Vector3 ret = new Vector3();
				IntPtr ptr0 = (IntPtr)(&ret);
				GameObject_GetWorldScale_private(_self, ptr0);
				return ret;
			}

			set
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetWorldScale_private. GameObject is disposed.");
				IntPtr ptr0 = (IntPtr)(&value);
				GameObject_SetWorldScale_private(_self, ptr0);
			}
		}

		/// <summary>
		/// Converts the native ANSI string pointer to a managed string; the setter passes the
		/// string straight through.
		/// </summary>
		public string NodeId
		{
			get { return Marshal.PtrToStringAnsi(GameObject_GetNodeId(((INativeReference)this).Self)); }
			set { GameObject_SetNodeId(((INativeReference)this).Self, value); }
		}

		/// <summary>
		/// Raw user-data pointer that BindToSceneNode turns into the SceneNodeUserData wrapper.
		/// </summary>
		protected IntPtr SceneNodeUserData_private
		{
			get
			{
				var ret = GameObject_GetSceneNodeUserData_private(((INativeReference)this).Self);
				return ret;
			}
		}

		protected unsafe Quaternion WorldRotation_private
		{
			get
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetWorldRotation_private. GameObject is disposed.");
				Quaternion ret = new Quaternion();
				IntPtr ptr0 = (IntPtr)(&ret);
				GameObject_GetWorldRotation_private(_self, ptr0);
				return ret;
			}

			set
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetWorldRotation_private. GameObject is disposed.");
				IntPtr ptr0 = (IntPtr)(&value);
				GameObject_SetWorldRotation_private(_self, ptr0);
			}
		}

		public string NodeNameId { get { return Marshal.PtrToStringAnsi(GameObject_GetNodeNameId(((INativeReference)this).Self)); } }

		protected unsafe Quaternion LocalRotation_private
		{
			get
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_GetLocalRotation_private. GameObject is disposed.");
				Quaternion ret = new Quaternion();
				IntPtr ptr0 = (IntPtr)(&ret);
				GameObject_GetLocalRotation_private(_self, ptr0);
				return ret;
			}

			set
			{
				var _self = ((INativeReference)this).Self;
				if(_self == IntPtr.Zero)
					throw new ObjectDisposedException("GameObject", "Failed to call GameObject_SetLocalRotation_private. GameObject is disposed.");
				IntPtr ptr0 = (IntPtr)(&value);
				GameObject_SetLocalRotation_private(_self, ptr0);
			}
		}
		#endregion
	}
}
