/*
 * Components that tie scene objects to the native engine and to shared game state. A sphere mesh
 * binds itself to a native scene node. A manager merges the technique maps that map components
 * load from XML files and feeds the result to a native object. An opacity component fades its
 * object's materials in and out depending on whether the camera can see it. An input component
 * passes every call through to one GameInput it owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Ixtarex.Engine.Input;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine;

[Component("Graphics/Geometry/Sphere", false)]
public class SphereMeshComponent : MeshComponent
{
	/// <summary>
	/// A zero handle creates a new sphere scene node for the owning game object's native handle; a
	/// non-zero handle skips that call. Either way, userData is then rebuilt from UserData_private.
	/// </summary>
	public override void BindToNode(nint sceneNode)
	{
		if (sceneNode == IntPtr.Zero)
		{
			BindToNewSceneNodeSphere_private(((INativeReference)GameObject).Self);
		}
		userData = SceneNodeUserData.FromHandle(UserData_private);
	}
}

/// <summary>
/// Owns one native technique-map manager. It rebuilds a merged TechniqueMapModule from every active
/// TechniqueMapComponent whenever one is added or removed or changes its module, then reloads the
/// native side from that module's text.
/// </summary>
[Component("Global Components/Technique Map Manager", true)]
public class TechniqueMapManagerComponent : Component, IDisposable, INativeReference
{
	[TemplateIgnore(true)]
	private nint self;

	private bool disposed;

	private bool autoDestroy = true;

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
	private static extern void TechniqueMapManagerComponent_Destruct(nint self);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint TechniqueMapManagerComponent_Construct();

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_LoadFromFile_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern void TechniqueMapManagerComponent_LoadFromFile_private(nint self, string fileName);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_LoadFromText_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern void TechniqueMapManagerComponent_LoadFromText_private(nint self, nint text, int len);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_Unload_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern void TechniqueMapManagerComponent_Unload_private(nint self);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_GetCurrentTechniqueMap_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern int TechniqueMapManagerComponent_GetCurrentTechniqueMap_private(nint self);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_SetCurrentTechniqueMap_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern void TechniqueMapManagerComponent_SetCurrentTechniqueMap_private(nint self, int value);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_GetTechniqueMapCount_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern int TechniqueMapManagerComponent_GetTechniqueMapCount_private(nint self);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_GetTechniqueMapName_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint TechniqueMapManagerComponent_GetTechniqueMapName_private(nint self, int index);

	[DllImport("nativeengine", EntryPoint = "TechniqueMapManagerComponent_GetTechniqueMapIndex_private", CallingConvention = CallingConvention.Cdecl)]
	private static extern int TechniqueMapManagerComponent_GetTechniqueMapIndex_private(nint self, string name);

	/// <summary>
	/// ConstructNative must run first because UpdateModule calls Unload_private and
	/// LoadFromText_private, and both throw ObjectDisposedException while the handle is zero.
	/// </summary>
	public TechniqueMapManagerComponent()
	{
		ConstructNative();
		foreach (TechniqueMapComponent existing in World.EnumerateActiveComponents<TechniqueMapComponent>())
		{
			existing.ModuleChanged += MaterialManagerComponent_ModuleChanged;
		}
		UpdateModule();
		// Each map component added later gets its ModuleChanged hooked in ComponentAdded.
		// Components that already exist when this runs are subscribed above.
		World.GroupEvents(ComponentGroup.FromType(typeof(TechniqueMapComponent))).ComponentAdded += MaterialManagerComponent_ComponentAdded;
		World.GroupEvents(ComponentGroup.FromType(typeof(TechniqueMapComponent))).ComponentRemoved += MaterialManagerComponent_ComponentRemoved;
	}

	/// <summary>
	/// Only the group-level handlers are detached here; the native handle is released through
	/// Dispose, not in this method.
	/// </summary>
	protected override void OnDestroy()
	{
		World.GroupEvents(ComponentGroup.FromType(typeof(TechniqueMapComponent))).ComponentAdded -= MaterialManagerComponent_ComponentAdded;
		World.GroupEvents(ComponentGroup.FromType(typeof(TechniqueMapComponent))).ComponentRemoved -= MaterialManagerComponent_ComponentRemoved;
	}

	/// <summary>
	/// Hooks the new component before rebuilding so its later file changes also trigger a rebuild;
	/// the cast relies on the group holding only TechniqueMapComponent.
	/// </summary>
	private void MaterialManagerComponent_ComponentAdded(Component component, ComponentGroup group)
	{
		((TechniqueMapComponent)component).ModuleChanged += MaterialManagerComponent_ModuleChanged;
		UpdateModule();
	}

	private void MaterialManagerComponent_ModuleChanged(TechniqueMapComponent obj)
	{
		UpdateModule();
	}

	private void MaterialManagerComponent_ComponentRemoved(Component component, ComponentGroup group)
	{
		((TechniqueMapComponent)component).ModuleChanged -= MaterialManagerComponent_ModuleChanged;
		UpdateModule();
	}

	/// <summary>
	/// Starts from an empty module on every call, so maps from removed components drop out.
	/// Components whose Module is null, such as one with an empty FileName, add nothing. Merging
	/// follows the enumeration order of active components.
	/// </summary>
	private void UpdateModule()
	{
		Module = new TechniqueMapModule();
		foreach (TechniqueMapComponent enumerateActiveComponent in World.EnumerateActiveComponents<TechniqueMapComponent>())
		{
			if (enumerateActiveComponent.Module != null)
			{
				Module.MergeWith(enumerateActiveComponent.Module);
			}
		}
		// The previous native maps are unloaded before the merged text is loaded, so the native
		// side holds only the current merge.
		Unload_private();
		string s = Module.ToString();
		// The length passed to native code is a UTF-8 byte count, not a character count; a
		// two-character string with one "é" gives 3 bytes.
		byte[] bytes = Encoding.UTF8.GetBytes(s);
		unsafe
		{
			// fixed pins the array so the garbage collector cannot move it while native code reads
			// through the pointer.
			fixed (byte* text = bytes)
			{
				LoadFromText_private((nint)text, bytes.Length);
			}
		}
		// Raised only after the native side is reloaded, so listeners that query Current see the
		// new maps.
		this.ModuleChanged?.Invoke();
	}

	/// <summary>
	/// The getter turns the native current index into its name. The setter maps null or empty to -1
	/// and sends any other name through the native index lookup.
	/// </summary>
	[Choice("CurrentChoices")]
	public string Current
	{
		get
		{
			return GetTechniqueMapName_private(CurrentTechniqueMap_private);
		}
		set
		{
			CurrentTechniqueMap_private = (string.IsNullOrEmpty(value) ? (-1) : GetTechniqueMapIndex_private(value));
		}
	}

	/// <summary>
	/// Maps each merged map name to itself, giving the choice list for Current; Module is set
	/// during construction, so this is usable right after the constructor.
	/// </summary>
	public Dictionary<string, string> CurrentChoices => Module.Maps.ToDictionary((KeyValuePair<string, TechniqueMap> p) => p.Key, (KeyValuePair<string, TechniqueMap> p) => p.Key);

	public event Action ModuleChanged;

	public TechniqueMapModule Module { get; private set; }

	[TemplateIgnore(true)]
	nint INativeReference.Self => self;

	protected event Action Disposing;

	/// <summary>
	/// With autoDestroy false the native object is treated as owned elsewhere: CloseHandle will not
	/// destruct it, and the finalizer is suppressed.
	/// </summary>
	protected void InitSelf(nint _self, bool autoDestroy = true)
	{
		self = _self;
		this.autoDestroy = autoDestroy;
		if (!autoDestroy)
		{
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Zeroing self after destructing makes later checked wrapper calls throw
	/// ObjectDisposedException instead of passing a freed pointer.
	/// </summary>
	private void CloseHandle()
	{
		if (self != IntPtr.Zero && autoDestroy)
		{
			TechniqueMapManagerComponent_Destruct(self);
			self = IntPtr.Zero;
		}
	}

	/// <summary>
	/// The disposed flag in Dispose2 makes repeated calls no-ops; the finalizer is suppressed
	/// because disposal has already run.
	/// </summary>
	void IDisposable.Dispose()
	{
		Dispose2(true);
		GC.SuppressFinalize(this);
	}

	public void Dispose()
	{
		((IDisposable)this).Dispose();
	}

	/// <summary>
	/// Disposing is raised only on the explicit Dispose path (disposing true); the handle is closed
	/// in every case before the flag is set.
	/// </summary>
	protected virtual void Dispose2(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				Disposing?.Invoke();
			}
			CloseHandle();
			disposed = true;
		}
	}

	/// <summary>
	/// Only logs a warning; it does not call Dispose2, so an undisposed owned handle is not
	/// destructed here.
	/// </summary>
	~TechniqueMapManagerComponent()
	{
		Console.WriteLine("WARNING: Object of type TechniqueMapManagerComponent was not disposed");
	}

	/// <summary>
	/// Virtual so a subclass can supply its native object another way; it runs from the constructor
	/// before any native call.
	/// </summary>
	protected virtual void ConstructNative()
	{
		InitSelf(TechniqueMapManagerComponent_Construct(), true);
	}

	/// <summary>
	/// Each checked wrapper below reads Self and throws ObjectDisposedException on a zero handle
	/// before calling into native code.
	/// </summary>
	protected void LoadFromFile_private(string fileName)
	{
		nint handle = ((INativeReference)this).Self;
		if (handle == IntPtr.Zero)
		{
			throw new ObjectDisposedException("TechniqueMapManagerComponent", "Failed to call TechniqueMapManagerComponent_LoadFromFile_private. TechniqueMapManagerComponent is disposed.");
		}
		TechniqueMapManagerComponent_LoadFromFile_private(handle, fileName);
	}

	protected void LoadFromText_private(nint text, int len)
	{
		nint handle = ((INativeReference)this).Self;
		if (handle == IntPtr.Zero)
		{
			throw new ObjectDisposedException("TechniqueMapManagerComponent", "Failed to call TechniqueMapManagerComponent_LoadFromText_private. TechniqueMapManagerComponent is disposed.");
		}
		TechniqueMapManagerComponent_LoadFromText_private(handle, text, len);
	}

	protected void Unload_private()
	{
		nint handle = ((INativeReference)this).Self;
		if (handle == IntPtr.Zero)
		{
			throw new ObjectDisposedException("TechniqueMapManagerComponent", "Failed to call TechniqueMapManagerComponent_Unload_private. TechniqueMapManagerComponent is disposed.");
		}
		TechniqueMapManagerComponent_Unload_private(handle);
	}

	protected string GetTechniqueMapName_private(int index)
	{
		nint handle = ((INativeReference)this).Self;
		if (handle == IntPtr.Zero)
		{
			throw new ObjectDisposedException("TechniqueMapManagerComponent", "Failed to call TechniqueMapManagerComponent_GetTechniqueMapName_private. TechniqueMapManagerComponent is disposed.");
		}
		// PtrToStringAnsi copies the native character string into a new managed string and returns
		// null for a zero pointer.
		return Marshal.PtrToStringAnsi(TechniqueMapManagerComponent_GetTechniqueMapName_private(handle, index));
	}

	protected int GetTechniqueMapIndex_private(string name)
	{
		nint handle = ((INativeReference)this).Self;
		if (handle == IntPtr.Zero)
		{
			throw new ObjectDisposedException("TechniqueMapManagerComponent", "Failed to call TechniqueMapManagerComponent_GetTechniqueMapIndex_private. TechniqueMapManagerComponent is disposed.");
		}
		return TechniqueMapManagerComponent_GetTechniqueMapIndex_private(handle, name);
	}

	protected int TechniqueMapCount_private => TechniqueMapManagerComponent_GetTechniqueMapCount_private(((INativeReference)this).Self);

	protected int CurrentTechniqueMap_private
	{
		get
		{
			return TechniqueMapManagerComponent_GetCurrentTechniqueMap_private(((INativeReference)this).Self);
		}
		set
		{
			TechniqueMapManagerComponent_SetCurrentTechniqueMap_private(((INativeReference)this).Self, value);
		}
	}
}

/// <summary>
/// Holds one TechniqueMapModule parsed from the XML file named by FileName and tells listeners
/// whenever that module is replaced or cleared.
/// </summary>
[Component("Graphics/Technique Map", true)]
public class TechniqueMapComponent : Component
{
	private string fileName;

	/// <summary>
	/// The field starts as null, so assigning "" runs the setter: Module is cleared, ModuleChanged
	/// fires while nothing is subscribed yet, and no file is read.
	/// </summary>
	public TechniqueMapComponent()
	{
		FileName = "";
	}

	[FileName("Glitch Technique Map", "*.xml")]
	public string FileName
	{
		get
		{
			return fileName;
		}
		// Setting the same name does nothing. Otherwise Module is cleared and fileName is stored
		// before loading, so a missing file or a parse failure leaves the new name with a null
		// Module. A successful load raises ModuleChanged twice, first with null and then with the
		// parsed module.
		set
		{
			if (fileName != value)
			{
				Module = null;
				fileName = value;
				this.ModuleChanged?.Invoke(this);
				// Clearing Module raises ModuleChanged, so the manager is told even for an empty
				// name or a failed load.
				if (!string.IsNullOrEmpty(fileName))
				{
					// Existence is checked first; a missing file throws FileNotFoundException
					// after fileName has already changed.
					if (!TalrolinStream.Exists(fileName))
					{
						throw new FileNotFoundException(fileName);
					}
					string text = AssetStream.ReadAllText(fileName, false);
					Module = TechniqueMapModule.FromString(text);
					this.ModuleChanged?.Invoke(this);
				}
			}
		}
	}

	public event Action<TechniqueMapComponent> ModuleChanged;

	public TechniqueMapModule Module { get; private set; }
}

/// <summary>
/// Fades the "Opacity" parameter of every IMaterialProvider on its game object toward 1 while the
/// object is seen and toward 0 while it is hidden. Each instance raycasts from the camera only once
/// every maxInstanceID frames.
/// </summary>
[Component("Graphics/VFX/OpacityRayCast", false)]
public class OpacityRayCastComponent : Component
{
	private float opacity;

	private Line3 viewDir;

	private List<IMaterialProvider> matProviders;

	/// <summary>
	/// Counts instances started since the type was loaded; the shown code only increments it.
	/// </summary>
	private static int instanceCount;

	private int maxInstanceID;

	private int frameCount;

	private bool initialized;

	private bool objectVisible;

	public float TransitionSpeed { get; set; }

	public OpacityRayCastComponent()
	{
		TransitionSpeed = 4f;
		initialized = false;
		opacity = 0f;
		maxInstanceID = 8;
		frameCount = 0;
		objectVisible = true;
	}

	/// <summary>
	/// While the world is stopped, this runs once per initialized flag, turning depth testing back
	/// on and showing materials fully opaque for editing; OnStart clears the flag, so this repeats
	/// after each play session.
	/// </summary>
	public override void OnEditorUpdate()
	{
		if (!World.IsRunning && !initialized)
		{
			matProviders = GameObject.AllComponents.OfType<IMaterialProvider>().ToList();
			foreach (IMaterialProvider matProvider in matProviders)
			{
				matProvider.Materials.SetDepthTestEnabled(true);
				matProvider.Materials.SetParameter("Opacity", 1f);
			}
			initialized = true;
		}
	}

	/// <summary>
	/// During play, depth testing is turned off and opacity starts at 0, so objects fade in once
	/// they are found visible.
	/// </summary>
	public override void OnStart()
	{
		opacity = 0f;
		matProviders = GameObject.AllComponents.OfType<IMaterialProvider>().ToList();
		foreach (IMaterialProvider matProvider in matProviders)
		{
			matProvider.Materials.SetDepthTestEnabled(false);
		}
		// Staggers instances so each raycasts on a different frame of the maxInstanceID cycle. The
		// counter is static and shared by every instance started.
		frameCount = instanceCount % maxInstanceID;
		instanceCount++;
		initialized = false;
	}

	/// <summary>
	/// Outside the frustum the object counts as hidden at once. Inside it, visibility changes only
	/// on raycast frames and otherwise keeps its last value, which starts as true.
	/// </summary>
	public void setOpacity(CameraComponent cam)
	{
		// Example: the third instance started gets frameCount 2, and its first raycast happens on
		// its sixth call, when frameCount reaches 8.
		frameCount++;
		if (cam.IsInFrustumCone(GameObject.WorldPosition))
		{
			if (frameCount % maxInstanceID == 0)
			{
				viewDir = new Line3(cam.GameObject.WorldPosition, GameObject.WorldPosition);
				// The object counts as visible only when nothing in the default query mask lies on
				// the line from the camera to the object.
				objectVisible = !World.CollideAnyWithLine(viewDir, CollisionMask.DefaultQuery);
			}
		}
		else
		{
			objectVisible = false;
		}
		// The step grows with the static instance count. With a frame of 0.016 s, TransitionSpeed
		// 4, 2 instances and maxInstanceID 8: 0.016 × 4 × 2 / 8 = 0.016 per frame, about 63 frames
		// from 0 to 1.
		float num = World.DeltaTime.Seconds * TransitionSpeed * (float)instanceCount / (float)maxInstanceID;
		if (objectVisible)
		{
			opacity = GameMath.Min(1f, opacity + num);
		}
		else
		{
			opacity = GameMath.Max(0f, opacity - num);
		}
		// Materials get the current opacity every frame, even when it did not change.
		foreach (IMaterialProvider matProvider in matProviders)
		{
			matProvider.Materials.SetParameter("Opacity", opacity);
		}
	}

	/// <summary>
	/// With no render camera, setOpacity is skipped and materials keep their last opacity.
	/// </summary>
	public override void OnUpdate()
	{
		CameraComponent camera = World.RenderInfo.Camera;
		if (camera != null)
		{
			setOpacity(camera);
		}
	}
}

/// <summary>
/// Each component owns its own GameInput and forwards every call to it; derived components build
/// their actions through the protected factory methods.
/// </summary>
[Component("Input/Game Input", true)]
public class GameInputComponent : Component, IBindableInput
{
	private readonly GameInput gameInput = new GameInput();

	protected InputAction CreateInputAction(string name)
	{
		return gameInput.CreateInputAction(name);
	}

	protected InputActionAxis CreateInputAxisAction(InputAction negative, InputAction positive)
	{
		return gameInput.CreateInputAxisAction(negative, positive);
	}

	protected InputActionDoubleAxis CreateInputDoubleAxisAction(InputAction xNegative, InputAction xPositive, InputAction yNegative, InputAction yPositive)
	{
		return gameInput.CreateInputDoubleAxisAction(xNegative, xPositive, yNegative, yPositive);
	}

	/// <summary>
	/// Virtual so derived input components can add work around committing the wrapped GameInput.
	/// </summary>
	public virtual void Commit()
	{
		gameInput.Commit();
	}

	public void Reset()
	{
		gameInput.Reset();
	}

	public Action<float> GetValueSetter(string valueName)
	{
		return gameInput.GetValueSetter(valueName);
	}
}
