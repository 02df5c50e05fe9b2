/*
 * Wraps a native material user data object. Instances normally come from FromHandle, which wraps
 * an existing pointer without taking ownership. Get and SortByMaterial forward that pointer to the
 * "nativeengine" library. The dispose and finalize pattern matches ColladaFactory, but a borrowed
 * pointer is never destructed.
 */
using System;

namespace Ixtarex.Engine
{
	public class MaterialUserData : IDisposable, INativeReference
	{
		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void MaterialUserData_Destruct( System.IntPtr self );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern System.IntPtr MaterialUserData_Construct();

		/// <summary>
		/// Returns a raw pointer that this class does not interpret or own.
		/// </summary>
		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern System.IntPtr MaterialUserData_Get( System.IntPtr self );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		[return: System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )]
		private static extern bool MaterialUserData_GetSortByMaterial( System.IntPtr self );

		[System.Runtime.InteropServices.DllImport( "nativeengine", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
		private static extern void MaterialUserData_SetSortByMaterial( System.IntPtr self, [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )] bool sortByMaterial );

		[Ixtarex.Templates.TemplateIgnore( true )]
		System.IntPtr INativeReference.Self { get { return self; } }
		[Ixtarex.Templates.TemplateIgnore( true )]
		System.IntPtr self = System.IntPtr.Zero;

		bool disposed = false;

		protected event System.Action Disposing;

		bool autoDestroy = true;
		protected void InitSelf( System.IntPtr _self, bool autoDestroy = true )
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if ( !autoDestroy )
			{
				System.GC.SuppressFinalize( this );
			}
		}

		private void CloseHandle()
		{
			if ( self != System.IntPtr.Zero && autoDestroy )
			{
				MaterialUserData_Destruct( self );
				self = System.IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2( true );
			System.GC.SuppressFinalize( this );
		}
		public void Dispose()
		{
			( this as IDisposable ).Dispose();
		}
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
		~MaterialUserData()
		{
			System.Console.WriteLine( "WARNING: Object of type MaterialUserData was not disposed" );
		}

		/// <summary>
		/// Passes autoDestroy false, so this wrapper never calls MaterialUserData_Destruct and
		/// finalization is suppressed immediately.
		/// </summary>
		private MaterialUserData( System.IntPtr self )
		{
			InitSelf( self, false );
		}

		/// <summary>
		/// The only public way to get an instance. Disposing the result only raises Disposing and
		/// sets the flag; the native object stays alive.
		/// </summary>
		public static MaterialUserData FromHandle( System.IntPtr handle )
		{
			return new MaterialUserData( handle );
		}

		/// <summary>
		/// A zero handle, for example from FromHandle(IntPtr.Zero), throws ObjectDisposedException
		/// instead of reaching native code.
		/// </summary>
		public System.IntPtr Get()
		{
			System.IntPtr self = ( ( INativeReference )this ).Self;
			if ( self == System.IntPtr.Zero ) throw new System.ObjectDisposedException( "MaterialUserData", "Failed to call MaterialUserData_Get. MaterialUserData is disposed." );
			return MaterialUserData_Get( self );
		}

		/// <summary>
		/// Unlike Get, these accessors forward Self without checking for zero.
		/// </summary>
		public bool SortByMaterial
		{
			get
			{
				return MaterialUserData_GetSortByMaterial( (this as INativeReference).Self );
			}
			set
			{
				MaterialUserData_SetSortByMaterial( ( this as INativeReference ).Self, value );
			}
		}

		/// <summary>
		/// Unlike FromHandle, this takes ownership with autoDestroy true, so Dispose destructs the
		/// native object.
		/// </summary>
		protected virtual void ConstructNative()
		{
			InitSelf( MaterialUserData_Construct() );
		}
	}
}
