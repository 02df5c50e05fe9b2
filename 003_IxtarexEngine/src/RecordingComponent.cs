using System;
using System.Runtime.InteropServices;
using Ixtarex.Engine.UI.Flash.Media;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Wraps a native recording object, but the recording controls are static and go straight to
    /// the native engine, so start and stop never need an instance.
    /// </summary>
    public class RecordingComponent : IDisposable, INativeReference
    {
        [TemplateIgnore(true)]
        private IntPtr self;
        private bool   disposed;
        private bool   autoDestroy = true;

        [TemplateIgnore(true)]
        IntPtr INativeReference.Self { get { return this.self; } }

        /// <summary>
        /// All entry points use the Cdecl convention and must match the native exports of
        /// "nativeengine" exactly, or calls fail at run time.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]        static private extern void     RecordingComponent_Destruct(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]        static private extern IntPtr   RecordingComponent_Construct(Int32 instanceId);
        /// <summary>
        /// The native bool is marshalled as one byte (U1), not the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.U1)]
        static private extern bool                RecordingComponent_IsRecordingSupported();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]        static private extern void     RecordingComponent_StartRecording();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]        static private extern void     RecordingComponent_StartRecordingWithMicrophone();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]        static private extern void     RecordingComponent_StopRecording();
        
        /// <summary>
        /// Destructor event.
        /// </summary>
        protected event Action Disposing;
        
        /// <summary>
        /// Initializes the self-native memory
        /// </summary>
        /// <param name="_self">Native handler</param>
        /// <param name="autoDestroy">Indicates if the class is responsible to destruct the native memory</param>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            this.self        = _self;
            this.autoDestroy = autoDestroy;

            //if the native side is responsible to destroy, no point calling dispose twice (Once in C#, and once in C++)
            if (!autoDestroy)
                GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Cleans Native memory
        /// </summary>
        private void CloseHandle()
        {
            // Frees the native object only when this side owns it (autoDestroy), and zeroes the
            // pointer so a second call does nothing.
            if (this.self != IntPtr.Zero && autoDestroy)
            {
                RecordingComponent_Destruct(this.self);
                this.self = IntPtr.Zero;
            }              
        }      
        
        /// <summary>
        /// Disposes of C# object: ends subscriptions to events
        /// </summary>
        /// <remarks>Will also free native memory if needed</remarks>
        void IDisposable.Dispose()
        {
            // Suppressing finalization after an explicit dispose keeps the finalizer warning from
            // firing for objects that were disposed.
            Dispose2(true);
            GC.SuppressFinalize(this);        
        }

        /// <summary>
        /// Disposes of C# object: ends subscriptions to events 
        /// </summary>
        /// <remarks>Will also free native memory if needed</remarks>
        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        /// <param name="disposing">Indicates if handles must be closed immediately</param>
        /// <remarks>This is implementation for IDisposable pattern, split into a an additional overloads to allow extending classes</remarks>
        protected virtual void Dispose2(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls a no-op, so Disposing is raised at
            // most once.
            if (!this.disposed)
            {
                // Disposing subscribers run only on an explicit dispose, never from a finalizer
                // path.
                if (disposing)
                {
                    //local variable so it's not subject to multithreading stuff.
                    var disposingCopy = Disposing;
                    if (disposingCopy!=null)
                        disposingCopy();
                }
                // The native handle is closed whether or not disposing is true.
                CloseHandle();
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only logs a warning; it never frees the native memory.
        /// </summary>
        ~RecordingComponent()
        {
            Console.WriteLine("WARNING: Object of type RecordingComponent was not disposed");
        }
        /// <summary>
        /// Construct the native memory, can be overloaded if a class needs to construct a different native object
        /// </summary>
        /// <param name="instanceId">Performance instance id</param>
        protected virtual void ConstructNative(Int32 instanceId)
		{
			// The handle returned here is owned by this object by default, so Dispose destructs
			// it.
			InitSelf(RecordingComponent_Construct(instanceId));
		}
        
        /// <summary>
        /// Check if the current platform supports recording
        /// </summary>
        static public bool IsRecordingSupported()
        {
            bool __result;
            __result = RecordingComponent_IsRecordingSupported();
            return __result;
        }

        /// <summary>
        /// Start the recording
        /// </summary>
        static public void StartRecording()
        {
            RecordingComponent_StartRecording();
        }

        /// <summary>
        /// Start recording with microphone audio
        /// </summary>
        static public void StartRecordingWithMicrophone()
        {
            RecordingComponent_StartRecordingWithMicrophone();
        }

        /// <summary>
        /// Stops the recording and generate the replay file
        /// </summary>
        static public void StopRecording()
        {
            RecordingComponent_StopRecording();
        }
    }
}
