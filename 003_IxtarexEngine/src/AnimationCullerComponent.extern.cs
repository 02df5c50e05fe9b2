/*
 * Declares the cdecl entry points into the nativeengine library and owns the native pointer.
 * ConstructNative gets the pointer from the native constructor and stores it through InitSelf.
 * Start_private and Stop_private check that the pointer is nonzero before forwarding it.
 * Dispose(true) raises Disposing first, then CloseHandle destroys the native object when
 * autoDestroy is set, and the disposed flag turns later Dispose calls into no-ops. The finalizer
 * only prints a warning and never frees the native object.
 */
using Ixtarex.Aspects;
using Ixtarex.Templates;

using System;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006

namespace Ixtarex.Engine
{
    public partial class AnimationCullerComponent : INativeReference, IDisposable
    {
        [TemplateIgnore( true )]
        private IntPtr self;
        protected event Action Disposing;

        /// <summary>
        /// With autoDestroy false, CloseHandle never destructs or zeroes the pointer, and
        /// finalization is suppressed at once, so the native object's lifetime is left outside this
        /// wrapper.
        /// </summary>
        protected void InitSelf( IntPtr _self, bool autoDestroy = true )
        {
            self = _self;
            this.autoDestroy = autoDestroy;

            if( !autoDestroy )
            { GC.SuppressFinalize( this ); }
        }

        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void AnimationCullerComponent_Destruct( IntPtr self );
        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr AnimationCullerComponent_Construct();
        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void AnimationCullerComponent_Start_private( IntPtr self, IntPtr gameObjectOwner );
        [DllImport( "nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void AnimationCullerComponent_Stop_private( IntPtr self );

        [TemplateIgnore( true )]
        IntPtr INativeReference.Self => self;

        private void CloseHandle()
        {
            // Zeroing after destruction makes later Start_private or Stop_private calls throw
            // ObjectDisposedException instead of passing a dangling pointer.
            if( self != IntPtr.Zero && autoDestroy )
            {
                AnimationCullerComponent_Destruct( self );
                self = IntPtr.Zero;
            }
        }

        private bool disposed = false;

        void IDisposable.Dispose()
        {
            Dispose( true );
            // Suppressing finalization here keeps the "not disposed" warning from printing for
            // objects that were disposed correctly.
            GC.SuppressFinalize( this );
        }

        public void Dispose()
        {
            ( this as IDisposable ).Dispose();
        }

        protected virtual void Dispose( bool disposing )
        {
            if( !this.disposed )
            {
                // Subscribers to Disposing run only on an explicit dispose, while the handle is
                // still valid.
                if( disposing )
                {
                    Disposing?.Invoke();
                }

                CloseHandle();

                disposed = true;
            }
        }

        ~AnimationCullerComponent()
        {
            // The finalizer does not call Dispose, so an undisposed instance keeps its native
            // object and only logs this line.
            Console.WriteLine( "WARNING: Object of type AnimationCullerComponent was not disposed" );
        }

        /// <summary>Calls the native constructor for the native <see cref="AnimationCullerComponent" />.</summary>
        [TemplateIgnore( true )]
        protected virtual void ConstructNative()
        {
            var result = AnimationCullerComponent_Construct();

            InitSelf( result );
        }

        /// <summary>Calls the native method <see cref="AnimationCullerComponent_Start_private" />.</summary>
        protected void Start_private( IntPtr gameObjectOwner )
        {
            var self = this as INativeReference;
            if( self.Self == IntPtr.Zero )
            {
                throw new ObjectDisposedException( "AnimationCullerComponent", "Failed to call AnimationCullerComponent_Start_private. AnimationCullerComponent is disposed." );
            }
            AnimationCullerComponent_Start_private( self.Self, gameObjectOwner );
        }

        /// <summary>Calls the native method <see cref="AnimationCullerComponent_Stop_private" />.</summary>
        protected void Stop_private()
        {
            var self = this as INativeReference;
            if( self.Self == IntPtr.Zero )
            {
                throw new ObjectDisposedException( "AnimationCullerComponent", "Failed to call AnimationCullerComponent_Stop_private. AnimationCullerComponent is disposed." );
            }
            AnimationCullerComponent_Stop_private( self.Self );
        }
    }
}

#pragma warning restore IDE1006
