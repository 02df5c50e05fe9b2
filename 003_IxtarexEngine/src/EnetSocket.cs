/*
 * Binds the socket to its native counterpart: an IntPtr handle made by EnetSocket_Construct, cdecl
 * entry points in the nativeengine library, and the dispose path that releases the handle. Each
 * wrapper method reads the handle through INativeReference.Self and throws ObjectDisposedException
 * once the handle is zero; otherwise it forwards its arguments unchanged to the matching export.
 * Disposal runs in a set order. Dispose2 first raises Disposing, so the other partial part can
 * disconnect, shut down and unregister while the handle is still valid. CloseHandle then destroys
 * the native object and zeroes the handle.
 */
using System;
using System.Runtime.InteropServices;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
public partial class EnetSocket : IDisposable, INativeReference
{
    /// <summary>
    /// Exposes the raw handle that every wrapper reads before calling native code.
    /// </summary>
    [TemplateIgnore(true)]
    IntPtr INativeReference.Self { get { return self; } }


    /// <summary>
    /// Raised at most once, from Dispose2, and only on an explicit Dispose, before the handle is
    /// closed.
    /// </summary>
    protected event Action Disposing;

    /// <summary>
    /// With autoDestroy false the finalizer is suppressed at once, and CloseHandle will never
    /// destroy the native object.
    /// </summary>
    protected void InitSelf(IntPtr _self, bool autoDestroy = true)
    {
         self = _self;
         this.autoDestroy = autoDestroy;
         if (!autoDestroy)
            GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Close native object. After that the object can not be used in native functions.
    /// </summary>
    private void CloseHandle()
    {
        // Zeroing self makes every later wrapper call throw ObjectDisposedException, and a second
        // call here does nothing.
        if (self != System.IntPtr.Zero && autoDestroy)
        {
            EnetSocket_Destruct(self);
            self = IntPtr.Zero;
        }
    }

    void IDisposable.Dispose()
    {
        // Passing true lets the Disposing handlers run. Suppressing the finalizer keeps its
        // warning from firing for an object that was disposed.
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        ((IDisposable)this).Dispose();
    }


    /// <summary>
    /// The disposed flag stops repeated calls. Disposing handlers run only when disposing is true,
    /// so a call with false only closes the handle.
    /// </summary>
    protected virtual void Dispose2(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                Action disp = Disposing;
                if (disp != null)
                    disp();
            }
            CloseHandle();
            disposed = true;
        }
    }

    /// <summary>
    /// Only prints a warning and does not release the native object; reaching it means Dispose was
    /// never called.
    /// </summary>
    ~EnetSocket()
    {
        // This code should never be called. if that happens something is wrong.
        System.Console.WriteLine("WARNING: Object of type EnetSocket was not disposed");
    }


    /// Native object constructor. Calls EnetSocket::EnetSocket(EnetSocket const&)
    protected virtual void ConstructNative(int instance, OnConnectionFunction OnConnected, OnConnectionFunction OnDisconnected, OnPacketReceivedFunction OnPacketReceived)
    {
        // Native code receives the instance id and the three callbacks and returns the handle
        // stored in self. With autoDestroy true, Dispose destroys that handle.
        InitSelf(EnetSocket_Construct(instance, OnConnected, OnDisconnected, OnPacketReceived), true);
    }
    /// <summary>
    /// Every export uses cdecl, which matches the UnmanagedFunctionPointer convention on the
    /// callback delegates.
    /// </summary>
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_Destruct(IntPtr self);
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr EnetSocket_Construct(Int32 instance, OnConnectionFunction OnConnected,
        OnConnectionFunction OnDisconnected, OnPacketReceivedFunction OnPacketReceived);

    /// <summary>
    /// Called by StartServer, which sets State to Server only when this returns true.
    /// </summary>
    protected bool StartServer_private(System.UInt32 connections, System.Int32 listenPort, System.UInt32 channelLimit)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_StartServer_private. EnetSocket is disposed.");
        return EnetSocket_StartServer_private(self, connections, listenPort, channelLimit);
    }

    /// <summary>
    /// Called by StartClient, which sets State to ClientConnecting only when this returns true.
    /// </summary>
    protected bool StartClient_private(System.String ip, System.Int32 port, System.UInt32 channelCount)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_StartClient_private. EnetSocket is disposed.");
        return EnetSocket_StartClient_private(self, ip, port, channelCount);
    }
    /// <summary>
    /// MarshalAs I1 reads each native return as a one-byte bool instead of the four-byte default
    /// bool marshaling.
    /// </summary>
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_StartServer_private(IntPtr self, System.UInt32 connections, System.Int32 listenPort, System.UInt32 channelLimit);
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_StartClient_private(IntPtr self, System.String ip, System.Int32 port, System.UInt32 channelCount);
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_Disconnect(IntPtr self, Int32 peerId);


    /// <summary>
    /// Disconnects one peer. The parameterless overload below calls a separately named export.
    /// </summary>
    public bool Disconnect(Int32 peerId)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_Disconnect. EnetSocket is disposed.");
        return EnetSocket_Disconnect(self, peerId);
    }

    /// <summary>
    /// CloseAsync, the Disposing handler and OnDisconnected call this, and it must run before
    /// CloseHandle zeroes self or it throws.
    /// </summary>
    public bool Shutdown()
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_Shutdown. EnetSocket is disposed.");
        return EnetSocket_Shutdown(self);
    }

    /// <summary>
    /// Close and CloseAsync call this. It binds to EnetSocket_Disconnect0, so its native entry
    /// point keeps a name distinct from the per-peer one.
    /// </summary>
    public bool Disconnect()
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_Disconnect0. EnetSocket is disposed.");
        return EnetSocket_Disconnect0(self);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_Shutdown(IntPtr self);
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_Disconnect0(IntPtr self);

    /// <summary>
    /// The pointer must stay valid for the whole call. The managed overloads pin their array with
    /// fixed and hold lock(this) around this call.
    /// </summary>
    public bool SendPacket(System.IntPtr data, System.Int32 dataLength, System.Int32 peerId, System.UInt32 channelId, PacketType type)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_SendPacket. EnetSocket is disposed.");
        return EnetSocket_SendPacket(self, data, dataLength, peerId, channelId, type);
    }

    /// <summary>
    /// Returns nothing, unlike the other wrappers, so the caller gets no success flag.
    /// </summary>
    public void FlushHost()
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_FlushHost. EnetSocket is disposed.");
        EnetSocket_FlushHost(self);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_SendPacket(IntPtr self, System.IntPtr data, System.Int32 dataLength, System.Int32 peerId, System.UInt32 channelId, PacketType type);
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_FlushHost(IntPtr self);

    /// <summary>
    /// Forwards to native code and returns its bool unchanged. It takes no lock, unlike the managed
    /// SendPacket overloads.
    /// </summary>
    public bool Update()
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_Update. EnetSocket is disposed.");
        return EnetSocket_Update(self);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_Update(IntPtr self);

    /// <summary>
    /// These two getters skip the zero-handle check and pass self to native code as read.
    /// IsConnected and OnDisconnected read ConnectedPeers.
    /// </summary>
    public System.Int32 ConnectedPeers { get {
        var self = ((INativeReference)this).Self;
        return EnetSocket_GetConnectedPeers(self); } }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern System.Int32 EnetSocket_GetConnectedPeers(IntPtr self);

    public System.Int32 Port { get {
        var self = ((INativeReference)this).Self;
        return EnetSocket_GetPort(self); } }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern System.Int32 EnetSocket_GetPort(IntPtr self);

    /// <summary>
    /// Checks one peer by id, whereas ConnectedPeers reports a count.
    /// </summary>
    public bool IsPeerConnected(System.Int32 peerId)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_IsPeerConnected. EnetSocket is disposed.");
        return EnetSocket_IsPeerConnected(self, peerId);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool EnetSocket_IsPeerConnected(IntPtr self, System.Int32 peerId);

    /// <summary>
    /// Timeout getters and setters act per peer. OnConnected calls all three setters for each new
    /// peer before raising Connected.
    /// </summary>
    public System.Int32 GetTimeoutLimit(System.Int32 peerId)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_GetTimeoutLimit. EnetSocket is disposed.");
        return EnetSocket_GetTimeoutLimit(self, peerId);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern System.Int32 EnetSocket_GetTimeoutLimit(IntPtr self, System.Int32 peerId);

    public void SetTimeoutLimit(System.Int32 peerId, System.Int32 timeoutLimit)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_SetTimeoutLimit. EnetSocket is disposed.");
        EnetSocket_SetTimeoutLimit(self, peerId, timeoutLimit);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_SetTimeoutLimit(IntPtr self, System.Int32 peerId, System.Int32 timeoutLimit);

    public System.Int32 GetTimeoutMinimum(System.Int32 peerId)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_GetTimeoutMinimum. EnetSocket is disposed.");
        return EnetSocket_GetTimeoutMinimum(self, peerId);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern System.Int32 EnetSocket_GetTimeoutMinimum(IntPtr self, System.Int32 peerId);

    public void SetTimeoutMinimum(System.Int32 peerId, System.Int32 timeoutMinimum)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_SetTimeoutMinimum. EnetSocket is disposed.");
        EnetSocket_SetTimeoutMinimum(self, peerId, timeoutMinimum);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_SetTimeoutMinimum(IntPtr self, System.Int32 peerId, System.Int32 timeoutMinimum);

    public System.Int32 GetTimeoutMaximum(System.Int32 peerId)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_GetTimeoutMaximum. EnetSocket is disposed.");
        return EnetSocket_GetTimeoutMaximum(self, peerId);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern System.Int32 EnetSocket_GetTimeoutMaximum(IntPtr self, System.Int32 peerId);

    public void SetTimeoutMaximum(System.Int32 peerId, System.Int32 timeoutMaximum)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_SetTimeoutMaximum. EnetSocket is disposed.");
        EnetSocket_SetTimeoutMaximum(self, peerId, timeoutMaximum);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_SetTimeoutMaximum(IntPtr self, System.Int32 peerId, System.Int32 timeoutMaximum);

    /// <summary>
    /// Per-peer setting forwarded as given, with no range check on the managed side.
    /// </summary>
    public void SetPingInterval(System.Int32 peerId, System.Int32 pingInterval)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_SetPingInterval. EnetSocket is disposed.");
        EnetSocket_SetPingInterval(self, peerId, pingInterval);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_SetPingInterval(IntPtr self, System.Int32 peerId, System.Int32 pingInterval);

    /// <summary>
    /// The three throttle values pass through unchanged as unsigned ints.
    /// </summary>
    public void ConfigureThrottle(System.Int32 peerId, System.UInt32 interval, System.UInt32 acceleration, System.UInt32 deceleration)
    {
        var self = ((INativeReference)this).Self;
        if (self == IntPtr.Zero)
            throw new ObjectDisposedException("EnetSocket", "Failed to call EnetSocket_ConfigureThrottle. EnetSocket is disposed.");
        EnetSocket_ConfigureThrottle(self, peerId, interval, acceleration, deceleration);
    }
    [DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    private static extern void EnetSocket_ConfigureThrottle(IntPtr self, System.Int32 peerId, System.UInt32 interval, System.UInt32 acceleration, System.UInt32 deceleration);

    /// <summary>
    /// These numeric values go to native code as they are, so they must match its packet type
    /// values.
    /// </summary>
    public enum PacketType
    {
        Reliable = 0,
        Unreliable = 1,
    }

    /// <summary>
    /// Named peer ids. Cast to int before passing them to methods that take an Int32 peerId.
    /// </summary>
    public enum PeerId
    {
        All = -1,
        Server = 0,
    }
    /// <summary>
    /// MarshalAs fixes each argument at four bytes. The instance id is the key that lets the static
    /// callbacks find the socket in instancesIdMap.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnConnectionFunction([MarshalAs(UnmanagedType.I4)] int instance, [MarshalAs(UnmanagedType.I4)] int peerId);
    /// <summary>
    /// data points to native memory, and OnPacketReceived copies dataLength bytes from it into a
    /// managed buffer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnPacketReceivedFunction([MarshalAs(UnmanagedType.I4)] int instance, [MarshalAs(UnmanagedType.I4)] int peerId, [MarshalAs(UnmanagedType.U4)] UInt32 channelId, IntPtr data, [MarshalAs(UnmanagedType.I4)] Int32 dataLength, [MarshalAs(UnmanagedType.I4)] Int32 roundTripTime);

    /// <summary>
    /// Key into instancesIdMap, assigned in the constructor and removed during Disposing.
    /// </summary>
    private int instanceId;
    /// <summary>
    /// Decides whether CloseHandle destroys the native object; set by InitSelf.
    /// </summary>
    private bool autoDestroy = true;
    [TemplateIgnore(true)]
    System.IntPtr self = System.IntPtr.Zero;
    /// <summary>
    /// Set by Dispose2 so that cleanup runs only once.
    /// </summary>
    private bool disposed = false;
}
}
