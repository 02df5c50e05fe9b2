/*
 * Wraps a native COLLADA factory object behind a managed handle that can be disposed, and forwards
 * a set of static settings to the "nativeengine" library. The constructor calls the virtual
 * ConstructNative, which asks the native side for an object and stores its pointer through
 * InitSelf. Dispose raises Disposing, then CloseHandle destructs the native object and zeroes the
 * pointer. The static members pass no instance pointer, while CreateCustomRootSceneNode does.
 * Strings coming back from the library are copied into managed strings with PtrToStringAnsi.
 */
using System;

namespace Ixtarex.Engine
{
	public class ColladaFactory : IDisposable, INativeReference
	{
		/// <summary>
		/// Every import uses Cdecl. String parameters have no CharSet, so they marshal as ANSI.
		/// Bool values are marked U1 so they cross as one byte rather than the default four-byte
		/// form.
		/// </summary>
		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_Destruct( System.IntPtr self );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern System.IntPtr ColladaFactory_Construct();

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		[return: System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )]
		private static extern bool ColladaFactory_GetCreateCustomRootSceneNode( System.IntPtr self );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_SetCreateCustomRootSceneNode( System.IntPtr self, [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )] bool value );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern int ColladaFactory_GetShaderDefinesCount();

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern System.IntPtr ColladaFactory_GetShaderDefine( int i );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_AddShaderDefine( string define );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_RemoveShaderDefine( string define );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_AddBatchedColladaDb( string path );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_ClearBatchedColladaDb();

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		[return: System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )]
		private static extern bool ColladaFactory_GetNeedVertexColor1Stream();

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_SetNeedVertexColor1Stream( [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )] bool value );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern System.IntPtr ColladaFactory_GetCustomHardwareTransformFeedbackeffect();

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_SetCustomHardwareTransformFeedbackeffect( string effectFilename );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_updateTransformSceneNodeFlags( string colladaFilename );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void ColladaFactory_resetTransformSceneNodeFlags();

		/// <summary>
		/// The pointer is exposed only through the explicit INativeReference.Self, so callers must
		/// cast to the interface to reach it.
		/// </summary>
		[Ixtarex.Templates.TemplateIgnore( true )]
		System.IntPtr INativeReference.Self { get { return self; } }
		[Ixtarex.Templates.TemplateIgnore( true )]
		System.IntPtr self = System.IntPtr.Zero;

		/// <summary>
		/// Makes Dispose2 run its work once; later Dispose calls do nothing.
		/// </summary>
		bool disposed = false;

		/// <summary>
		/// Raised only on an explicit Dispose and before CloseHandle, so handlers can still use
		/// Self.
		/// </summary>
		protected event System.Action Disposing;

		/// <summary>
		/// When false the pointer is borrowed: CloseHandle never destructs it, and finalization is
		/// suppressed up front.
		/// </summary>
		bool autoDestroy = true;
		/// <summary>
		/// Must run before any instance member uses Self. ConstructNative calls it with the default
		/// autoDestroy of true, so this wrapper owns the native object.
		/// </summary>
		protected void InitSelf( System.IntPtr _self, bool autoDestroy = true )
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if ( !autoDestroy )
			{
				System.GC.SuppressFinalize( this );
			}
		}

		/// <summary>
		/// Setting self to zero after Destruct means a repeated call cannot destruct the same
		/// pointer twice. A borrowed pointer is left as is.
		/// </summary>
		private void CloseHandle()
		{
			if ( self != System.IntPtr.Zero && autoDestroy )
			{
				ColladaFactory_Destruct( self );
				self = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// SuppressFinalize comes after Dispose2, so a disposed object never reaches the warning
		/// finalizer.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2( true );
			System.GC.SuppressFinalize( this );
		}
		public void Dispose()
		{
			( this as IDisposable ).Dispose();
		}
		/// <summary>
		/// disposing is true on the Dispose path, and only then does the event fire. The disposed
		/// flag is set last.
		/// </summary>
		protected virtual void Dispose2( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing )
				{
					Disposing?.Invoke();
				}

				CloseHandle();

				disposed = true;
			}
		}
		/// <summary>
		/// Runs only for owned objects that were never disposed. It prints a warning and does not
		/// call Dispose2.
		/// </summary>
		~ColladaFactory()
		{
			System.Console.WriteLine( "WARNING: Object of type ColladaFactory was not disposed" );
		}

		/// <summary>
		/// None of the static members reads self, so they need no ColladaFactory instance and are
		/// not affected by Dispose.
		/// </summary>
		public static int GetShaderDefinesCount()
		{
			return ColladaFactory_GetShaderDefinesCount();
		}

		public static string GetShaderDefine( int i )
		{
			// PtrToStringAnsi copies the returned native string and gives null for a zero pointer.
			// The index goes to native code unchecked.
			return System.Runtime.InteropServices.Marshal.PtrToStringAnsi( ColladaFactory_GetShaderDefine( i ) );
		}

		public static void AddShaderDefine( string define )
		{
			ColladaFactory_AddShaderDefine( define );
		}

		public static void RemoveShaderDefine( string define )
		{
			ColladaFactory_RemoveShaderDefine( define );
		}

		public static void AddBatchedColladaDb( string path )
		{
			ColladaFactory_AddBatchedColladaDb( path );
		}

		public static void ClearBatchedColladaDb()
		{
			ColladaFactory_ClearBatchedColladaDb();
		}

		public static bool GetNeedVertexColor1Stream()
		{
			return ColladaFactory_GetNeedVertexColor1Stream();
		}

		/// <summary>
		/// The value is forwarded to the import, where the U1 marshaling takes effect.
		/// </summary>
		public static void SetNeedVertexColor1Stream( [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )] bool value )
		{
			ColladaFactory_SetNeedVertexColor1Stream( value );
		}

		public static string GetCustomHardwareTransformFeedbackeffect()
		{
			return System.Runtime.InteropServices.Marshal.PtrToStringAnsi( ColladaFactory_GetCustomHardwareTransformFeedbackeffect() );
		}

		public static void SetCustomHardwareTransformFeedbackeffect( string effectFilename )
		{
			ColladaFactory_SetCustomHardwareTransformFeedbackeffect( effectFilename );
		}

		public static void updateTransformSceneNodeFlags( string colladaFilename )
		{
			ColladaFactory_updateTransformSceneNodeFlags( colladaFilename );
		}

		public static void resetTransformSceneNodeFlags()
		{
			ColladaFactory_resetTransformSceneNodeFlags();
		}

		/// <summary>
		/// Both accessors pass Self straight through with no zero check, unlike
		/// MaterialUserData.Get.
		/// </summary>
		public bool CreateCustomRootSceneNode
		{
			get
			{
				return ColladaFactory_GetCreateCustomRootSceneNode( (this as INativeReference).Self );
			}
			set
			{
				ColladaFactory_SetCreateCustomRootSceneNode( ( this as INativeReference ).Self, value );
			}
		}

		/// <summary>
		/// Because ConstructNative is virtual, an override runs here before any derived constructor
		/// body.
		/// </summary>
		public ColladaFactory()
		{
			ConstructNative();
		}

		protected virtual void ConstructNative()
		{
			InitSelf( ColladaFactory_Construct() );
		}
	}
}
