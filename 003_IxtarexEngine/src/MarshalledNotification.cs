/*
 * Wraps a native notification object reached through P/Invoke and exposes its type, text, user
 * data and two launch flags as properties. Each property read or write calls straight into the
 * native library through the stored pointer, so no value is cached on the managed side. An
 * instance either owns its native object (ConstructNative, autoDestroy true) or only points at one
 * (the pointer constructor and the static factories, autoDestroy false). Dispose runs the
 * Disposing event, then destructs the native object only when it is owned.
 */
using Ixtarex.Engine;
using Ixtarex.Templates;
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class MarshalledNotification : IDisposable, INativeReference
    {
        #region PInvoke
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_Destruct(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MarshalledNotification_Construct();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MarshalledNotification_GetNativePtr(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern NotificationType MarshalledNotification_GetType(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_SetType(IntPtr self, NotificationType value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MarshalledNotification_GetText(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_SetText(IntPtr self, string value);
        /// <summary>
        /// U1 marshals the bool as a single byte, both for this return value and for the setter
        /// parameters below, instead of the default four-byte form.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MarshalledNotification_GetWasAppLaunchedFromNotification(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_SetWasAppLaunchedFromNotification(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MarshalledNotification_GetWasInBackground(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_SetWasInBackground(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MarshalledNotification_GetUserData(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_SetUserData(IntPtr self, string value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MarshalledNotification_NewNative();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MarshalledNotification_DestroyNative(IntPtr mn);
        #endregion

        #region Private vars
        /// <summary>
        /// Guards Dispose2 so that a second Dispose call does no work.
        /// </summary>
        private bool disposed = false;
        /// <remarks>This field is used as a pointer to update internal state data. Internal use only.</remarks>
        [TemplateIgnore(true)]
        IntPtr self;
        /// <remarks>This field is used internally to keep track of system memory ownership.</remarks>
        bool autoDestroy = true;
        #endregion

        #region Constructors
        public MarshalledNotification()
        {
            // WARNING: it will be constructed as co-owner, please make sure you always call Dispose() when you don't need it
            // You should not call this constructor from managed code
        }

        /// <summary>
        /// The autoDestroy default is false here, unlike InitSelf, so wrapping a pointer never
        /// makes this object responsible for freeing it.
        /// </summary>
        public MarshalledNotification(IntPtr nativePtr, bool autoDestroy = false)
        {
            IsNativeProxy = true;
            this.InitSelf(nativePtr, autoDestroy);
        }
        #endregion

        #region Static member method
        public static MarshalledNotification CreateUnmanagedNotification()
        {
            // The new native object is wrapped without ownership, so disposing the wrapper leaves
            // it alive; DestroyNative is the call offered for releasing it.
            return new MarshalledNotification(NewNative());
        }

        /// <summary>
        /// Same non-owning wrap as the constructor, so the pointer's owner must outlive every use
        /// of the returned wrapper.
        /// </summary>
        public static MarshalledNotification FromUnmanagedPtr(IntPtr ptr)
        {
            return new MarshalledNotification(ptr);
        }
        #endregion

        #region WrapperInterface
        public bool IsNativeProxy { get; private set; }
        public bool IsManaged { get { return !IsNativeProxy; } }

        #region IDisposable Support
        protected event Action Disposing;

        /// <summary>
        /// Every property wrapper below reads the pointer through this explicit interface member
        /// instead of the field.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Passing false suppresses the finalizer at once, so the not-disposed warning can only
        /// appear for owning instances.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            self = _self;
            this.autoDestroy = autoDestroy;
            // suppress the finalizer since the native side will be doing all the clean-up
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }

        void CloseHandle()
        {
            // Both conditions must hold: a zero pointer means there is nothing to free, and a
            // non-owned pointer belongs to the native side. Zeroing afterwards keeps a later call
            // from destructing twice.
            if (self != IntPtr.Zero && autoDestroy)
            {
                MarshalledNotification_Destruct(self);
                self = IntPtr.Zero;
            }
        }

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
        /// Disposing listeners fire only on an explicit Dispose (disposing true); CloseHandle runs
        /// in either case, and the flag is set last so the whole body runs at most once.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (Disposing != null)
                        Disposing();
                }

                CloseHandle();

                disposed = true;
            }
        }
        /// <summary>
        /// Only logs. It can run only for an owning instance that was never disposed, because
        /// InitSelf and Dispose both suppress finalization in the other cases.
        /// </summary>
        ~MarshalledNotification()
        {
            Console.WriteLine("WARNING: Object of type {0} was not disposed", typeof(MarshalledNotification).Name);
        }
        #endregion

        #region Fields and Properties wrappers
        protected virtual void ConstructNative()
        {
            // Creates an owned native object, so Dispose will destruct it; this is how the
            // parameterless constructor's object gets a pointer.
            InitSelf(MarshalledNotification_Construct());
        }

        public static IntPtr NewNative()
        {
            return MarshalledNotification_NewNative();
        }

        public static void DestroyNative(IntPtr mn)
        {
            MarshalledNotification_DestroyNative(mn);
        }

        public string UserData
        {
            get
            {
                // PtrToStringAnsi copies the native characters into a new managed string and
                // returns null for a zero pointer; the native buffer itself is not released here.
                return Marshal.PtrToStringAnsi(MarshalledNotification_GetUserData(((INativeReference)this).Self));
            }
            set
            {
                MarshalledNotification_SetUserData(((INativeReference)this).Self, value);
            }
        }

        public string Text
        {
            get
            {
                return Marshal.PtrToStringAnsi(MarshalledNotification_GetText(((INativeReference)this).Self));
            }
            set
            {
                MarshalledNotification_SetText(((INativeReference)this).Self, value);
            }
        }

        public bool WasAppLaunchedFromNotification
        {
            get
            {
                bool __ret = MarshalledNotification_GetWasAppLaunchedFromNotification(((INativeReference)this).Self);
                return __ret;
            }
            set
            {
                MarshalledNotification_SetWasAppLaunchedFromNotification(((INativeReference)this).Self, value);


            }
        }

        public IntPtr NativePtr
        {
            get
            {
                // Returns whatever pointer the native getter reports for this object, which is a
                // separate native call from reading Self.
                IntPtr __ret = MarshalledNotification_GetNativePtr(((INativeReference)this).Self);
                return __ret;
            }
        }

        public bool WasInBackground
        {
            get
            {
                bool __ret = MarshalledNotification_GetWasInBackground(((INativeReference)this).Self);
                return __ret;
            }
            set
            {
                MarshalledNotification_SetWasInBackground(((INativeReference)this).Self, value);


            }
        }

        public NotificationType Type
        {
            get
            {
                // The enum crosses the boundary as its underlying integer, so the native and
                // managed NotificationType values must match.
                NotificationType __ret = MarshalledNotification_GetType(((INativeReference)this).Self);
                return __ret;
            }
            set
            {
                MarshalledNotification_SetType(((INativeReference)this).Self, value);


            }
        }

        #endregion
        #endregion
    }
}
