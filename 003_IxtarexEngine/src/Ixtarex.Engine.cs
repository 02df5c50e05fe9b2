/*
 * Exposes a native billboard component to managed code. Each public member reads the native handle
 * from INativeReference.Self, throws ObjectDisposedException when the handle is zero, and
 * otherwise calls the matching nativeengine export. The Type and Orientation getters read the
 * value back from native, while their setters also record it in managed fields. OnRender runs the
 * native update on every render call. The IFastAccess members read and write members by integer
 * token; GetFastToken maps member names to tokens and passes names it does not know up to
 * SceneNodeComponent one level higher.
 */
#pragma warning disable 109

using System;
using System.Runtime.InteropServices;
using Ixtarex;
using Ixtarex.Aspects;
 namespace Ixtarex.Engine { 
[ComponentAttribute("Graphics/Geometry/Billboard", false)]
[KeepInHeadlessModeAttribute(false)]
public class BillboardComponent : Ixtarex.Engine.SceneNodeComponent, Ixtarex.Aspects.IFastAccess
{
	/// <summary>
	/// Name-to-token table, null until the first GetFastToken call builds it; it holds the six
	/// members this class answers for at level 0.
	/// </summary>
	private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokenIds;

	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern System.IntPtr BillboardComponent_Construct();
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern int BillboardComponent_GetBillboardType(System.IntPtr self);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_SetBillboardType(System.IntPtr self,int type);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern int BillboardComponent_GetBillboardOrientation(System.IntPtr self);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_SetBillboardOrientation(System.IntPtr self,int orientation);
	/// <summary>
	/// Native writes the Vector3 through the ret pointer instead of returning it; the Front getter
	/// supplies that buffer.
	/// </summary>
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_GetFront(System.IntPtr self,System.IntPtr ret);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_SetFront(System.IntPtr self,System.IntPtr front);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_GetUp(System.IntPtr self,System.IntPtr ret);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_SetUp(System.IntPtr self,System.IntPtr up);
	[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
	private static extern void BillboardComponent_Update_private(System.IntPtr self);

	/// <summary>
	/// Values are 0, 1 and 2 in declaration order, and the Type property casts the native int
	/// straight to and from them, so reordering the names changes which native value each name
	/// means.
	/// </summary>
	public enum TypeEnum : int
	{
		None,
		Free,
		UpOnly,
	}

	public TypeEnum Type
	{
		get
		{
			// Reads native state on every call rather than the type field, so it reports what the
			// native component holds.
			return (TypeEnum)GetBillboardType();
		}

		set
		{
			// The managed copy changes before the native call, so if SetBillboardType throws on a
			// disposed component, the field has already been updated.
			type = value;
			SetBillboardType((int)value);
		}
	}

	public BillboardOrientation Orientation
	{
		get
		{
			return (BillboardOrientation)GetBillboardOrientation();
		}

		set
		{
			orientation = value;
			SetBillboardOrientation((int)value);
		}
	}


		/// <summary>
		/// These managed copies start as Free and ParallelToCameraAxis. Only the property setters
		/// and fast-access tokens 1 and 2 change them; native reads never refresh them.
		/// </summary>
		private BillboardComponent.TypeEnum type = BillboardComponent.TypeEnum.Free;

		private BillboardOrientation orientation = BillboardOrientation.ParallelToCameraAxis;


		public override void OnRender(RenderInfo renderInfo)
		{
			// Runs the native update on every render pass and throws ObjectDisposedException if
			// the handle is zero.
			Update_private();
		}


	/// <summary>
	/// Passes a zero scene node to the other constructor.
	/// </summary>
	public BillboardComponent() : this(System.IntPtr.Zero)
	{
	}

	public BillboardComponent(System.IntPtr sceneNode) : base(sceneNode)
	{
	}

	protected override void ConstructNative()
	{
		// Stores the handle from the native constructor as this wrapper's Self, and every later
		// wrapper call depends on it being nonzero.
		InitSelf(BillboardComponent_Construct(), true);
	}

	public  int GetBillboardType()
	{
		// The same check repeats in every wrapper below: a zero Self is treated as disposed, and
		// native is never called with it.
		var self = ((INativeReference)this).Self;
		if (self == System.IntPtr.Zero)
		{
			throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_GetBillboardType. BillboardComponent is disposed.");
		}
		return BillboardComponent_GetBillboardType(self);
	}

	public  void SetBillboardType(int type)
	{
		var self = ((INativeReference)this).Self;
		if (self == System.IntPtr.Zero)
		{
			throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_SetBillboardType. BillboardComponent is disposed.");
		}
		BillboardComponent_SetBillboardType(self,type);
	}

	public  int GetBillboardOrientation()
	{
		var self = ((INativeReference)this).Self;
		if (self == System.IntPtr.Zero)
		{
			throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_GetBillboardOrientation. BillboardComponent is disposed.");
		}
		return BillboardComponent_GetBillboardOrientation(self);
	}

	public  void SetBillboardOrientation(int orientation)
	{
		var self = ((INativeReference)this).Self;
		if (self == System.IntPtr.Zero)
		{
			throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_SetBillboardOrientation. BillboardComponent is disposed.");
		}
		BillboardComponent_SetBillboardOrientation(self,orientation);
	}

	protected  void Update_private()
	{
		var self = ((INativeReference)this).Self;
		if (self == System.IntPtr.Zero)
		{
			throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_Update_private. BillboardComponent is disposed.");
		}
		BillboardComponent_Update_private(self);
	}

	public  unsafe Vector3 Front
	{
		get
		{
			var self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero)
			{
				throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_GetFront. BillboardComponent is disposed.");
			}
			// Zeroed stack struct whose address native fills; a local does not move, so taking its
			// address needs no pinning.
			Vector3 ret = default(Vector3);
			BillboardComponent_GetFront(self,(System.IntPtr)(&ret));
			return ret;
		}

		set
		{
			var self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero)
			{
				throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_SetFront. BillboardComponent is disposed.");
			}
			// Passes the address of the setter's own copy of value, stack memory that stays valid
			// only for the duration of this call.
			BillboardComponent_SetFront(self,(System.IntPtr)(&value));
		}
	}

	public  unsafe Vector3 Up
	{
		get
		{
			var self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero)
			{
				throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_GetUp. BillboardComponent is disposed.");
			}
			Vector3 ret = default(Vector3);
			BillboardComponent_GetUp(self,(System.IntPtr)(&ret));
			return ret;
		}

		set
		{
			var self = ((INativeReference)this).Self;
			if (self == System.IntPtr.Zero)
			{
				throw new System.ObjectDisposedException("BillboardComponent", "Failed to call BillboardComponent_SetUp. BillboardComponent is disposed.");
			}
			BillboardComponent_SetUp(self,(System.IntPtr)(&value));
		}
	}

    void Ixtarex.Aspects.IFastAccess.SetFastValue(int token, int level, object value)
    {
        // Level counts how many class steps up the hierarchy the token belongs to: 0 means this
        // class, and anything higher goes to the base with one step removed, so level 2 reaches
        // the base as level 1.
        if (level != 0)
        {
            base.SetBaseFastValue(token, level - 1, value);
            return;
        }
        switch (token)
        {
            // Tokens 1 and 2 write only the managed fields, with no native call, while tokens 3 to
            // 6 go through the properties and reach native.
            case 1: // type
                this.type = (Ixtarex.Engine.BillboardComponent.TypeEnum) value;
                break;
            case 2: // orientation
                this.orientation = (Ixtarex.Engine.BillboardOrientation) value;
                break;
            case 3: // Type
                this.Type = (Ixtarex.Engine.BillboardComponent.TypeEnum) value;
                break;
            case 4: // Orientation
                this.Orientation = (Ixtarex.Engine.BillboardOrientation) value;
                break;
            case 5: // Front
                this.Front = (Vector3) value;
                break;
            case 6: // Up
                this.Up = (Vector3) value;
                break;
            default:
                // At level 0, an unknown token throws instead of being passed on to the base.
                throw new Ixtarex.Aspects.FastAccessException(token);
        }
    }

    object Ixtarex.Aspects.IFastAccess.GetFastValue(int token, int level)
    {
        if (level != 0)
        {
            return base.GetBaseFastValue(token, level - 1);
        }
        switch (token)
        {
            case 1: // type
                // Tokens 1 and 2 return the stored fields, which can differ from what native
                // reports through tokens 3 and 4.
                return (object) this.type;
            case 2: // orientation
                return (object) this.orientation;
            case 3: // Type
                return (object) this.Type;
            case 4: // Orientation
                return (object) this.Orientation;
            case 5: // Front
                return (object) this.Front;
            case 6: // Up
                return (object) this.Up;
            default:
                throw new Ixtarex.Aspects.FastAccessException(token);
        }
    }

    /// <summary>
    /// Synchronized on a static method locks on the type, so the lazy table build runs only once
    /// even when callers arrive concurrently.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    protected static new int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
    {
        if (fastTokenIds == null)
        {
            fastTokenIds = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(6)
            {
                [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BillboardComponent", "type")] = 1,
                [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BillboardComponent", "orientation")] = 2,
                [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BillboardComponent", "Type")] = 3,
                [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BillboardComponent", "Orientation")] = 4,
                [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BillboardComponent", "Front")] = 5,
                [new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BillboardComponent", "Up")] = 6,
            };
        }
        int token;
        // Keys not found here are looked up in SceneNodeComponent with level raised by one, which
        // matches SetFastValue stepping level down by one on the way back.
        if (!fastTokenIds.TryGetValue(fastTokenKey, out token))
        {
            token = Ixtarex.Engine.SceneNodeComponent.GetFastToken(fastTokenKey, level + 1);
        }
        else
        {
            // Level is placed in the bits from 24 upward and the low bits keep the token: Front at
            // level 2 gives 5 | (2 << 24) = 33554437, and at level 0 it stays 5.
            token |= level << 24;
        }
        return token;
    }
}
 } 
#pragma warning restore 109
