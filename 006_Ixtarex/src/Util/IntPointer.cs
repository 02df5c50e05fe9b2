/*
 * Copies a marshalable T into a block from AllocHGlobal and exposes the block's address as Handle
 * for unmanaged calls. Dispose frees the block, and an instance that was never disposed throws
 * from its finalizer.
 */
using System;
using System.Runtime.InteropServices;
namespace Ixtarex.Util
{
    /// <summary>
    /// A helper class to manage unmanaged memory resources.
    /// </summary>
    /// 
    public class IntPointer<T>: IDisposable
    {
        public IntPointer(T obj, bool isReference = false)
        {
            try
            {
                int sizeOf = Marshal.SizeOf(typeof(T));
                Handle = Marshal.AllocHGlobal(sizeOf);
                Marshal.StructureToPtr(obj, Handle, false);
            }
            catch
            {
                // Suppresses finalization when construction fails, so the throwing finalizer never
                // runs for an object the caller never received.
                GC.SuppressFinalize(this);
                throw;
            }
        }

        public T GetValue()
        {
            return (T)Marshal.PtrToStructure(Handle, typeof(T));
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Frees any memory the marshaler allocated for reference fields inside the structure
            // before the block itself is freed.
            Marshal.DestroyStructure(Handle, typeof(T));
            Marshal.FreeHGlobal(Handle);
            Handle = IntPtr.Zero;
        }

        public IntPtr Handle { get; private set; }

        ~IntPointer()
        {
            throw new InvalidOperationException("A 'IntPointer' was not disposed. Make sure you use 'IntPointer' only in 'using' blocks or that it is disposed in a 'finally' block as it MUST stay short lived.");
        }
    }
}
