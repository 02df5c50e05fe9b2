/*
 * Decides whether a component's remote method call should go over the network, and does the
 * sending. RemoteUtil.ShouldInvoke compares the method's [Remote] caller and callee permissions
 * with whether this side acts as server or client. RemoteCallContext sends a one-way RPC by
 * queueing it, writing it into a packet, or recording it as a command when the commander is
 * enabled. RemoteRequestContext registers with the synchronization component, sends a SendRequest
 * RPC carrying its request id, and awaits SetResponse, a cancellation or a timeout. Each exception
 * type carries the method name involved.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class InvalidRemoteContextException : Exception
    {
        public InvalidRemoteContextException(string message, string methodName)
            : base(message)
        {
            MethodName = methodName;
        }

        public string MethodName { get; }
    }

    public class RemoteAttributeMissingException : Exception
    {
        public RemoteAttributeMissingException(string methodName) : this($"Method \"{methodName}\" is missing the attribute [Remote]", methodName)
        { }

        public RemoteAttributeMissingException(string message, string methodName)
            : base(message)
        {
            MethodName = methodName;
        }

        public string MethodName { get; }
    }

    public class UnauthorizedRemoteCallerException : Exception
    {
        public UnauthorizedRemoteCallerException(string message, string methodName)
            : base(message)
        {
            MethodName = methodName;
        }

        public string MethodName { get; }
    }

    static class RemoteUtil
    {
        /// <summary>
        /// True means the call should be sent to the remote side; false means run it locally or
        /// send nothing. With no synchronization component it returns false without further checks.
        /// </summary>
        internal static bool ShouldInvoke(Component component, int methodId, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (component == null)
            {
                // A null component throws here, with an empty method name because none can be
                // looked up.
                throw new InvalidRemoteContextException("RemoteContext should be created using the component extension method : this.RemoteCall() or this.RemoteRequest() for remote method", "");
            }

            SynchronizationComponent synchro = component.World?.Synchronization;
            bool shouldInvoke = false;
            if (synchro != null)
            {
                var rpcInfo = synchro.GetRPC(methodId, component.GetType());
                var remoteAttribute = rpcInfo.RemoteAttribute;
                if (remoteAttribute == null)
                {
                    throw new RemoteAttributeMissingException(rpcInfo.MethodInfo.Name);
                }

                // This side counts as Server when the world is the server or the synchronization
                // component is not a server slave. Otherwise it counts as Client.
                RemoteAttribute.Permission currentExecutor = component.World.IsServer() || !synchro.IsServerSlave ? RemoteAttribute.Permission.Server : RemoteAttribute.Permission.Client;

                // A callee exactly equal to this side means the method runs here and is not sent.
                if (remoteAttribute.Callee == currentExecutor)
                {
                    return false;
                }

                // Sending requires the application world to be running, no RPC currently
                // executing, and a server or server-slave link.
                shouldInvoke = GameApplication.Instance.World.IsRunning  && !synchro.IsExecutingRPC && (synchro.IsServer || synchro.IsServerSlave);

                // A callee that excludes this side forces sending even when the conditions above
                // failed.
                if (!shouldInvoke && !remoteAttribute.Callee.HasFlag(currentExecutor))
                {
                    shouldInvoke = true;
                }

                if (shouldInvoke && !component.World.IsServer())
                {
                    // An offline client never sends, overriding the result above.
                    if (component.World.Client?.CurrentClientMode == ClientComponent.ClientMode.Offline)
                    {
                        shouldInvoke = false;
                    }
                }

                // Only calls that will be sent are checked against the caller permission. Example:
                // a method allowing only Server as caller, sent from the Client side, throws here.
                if (shouldInvoke && !remoteAttribute.Caller.HasFlag(currentExecutor))
                {
                    throw new UnauthorizedRemoteCallerException($"Caller {currentExecutor} is not authorized for remote method {rpcInfo.MethodInfo.Name}", rpcInfo.MethodInfo.Name);
                }
            }
            return shouldInvoke;
        }
    }

    public class RemoteRequestContext
    {
        /// <summary>
        /// Created anew by each InvokeAsync and completed by SetResponse, Cancel or the
        /// cancellation registration. The TrySet methods make any later completion a no-op.
        /// </summary>
        TaskCompletionSource<Response> tcs;
        Component component;
        public string Name { get; private set; }
        public string File { get; private set; }
        public string Member { get; private set; }
        public int Line { get; private set; }
        public int MethodId { get; private set; }
        /// <summary>
        /// 30000 ms, so an unanswered request is cancelled after 30 seconds.
        /// </summary>
        public int TimeoutMS { get; set; } = 30000;
        public CancellationToken CancellationToken { get; set; }


        public bool ShouldInvoke => RemoteUtil.ShouldInvoke(component, MethodId, File, Member, Line);

        internal RemoteRequestContext(Component component, string name, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            this.component = component;
            Name = name;
            File = file;
            Member = member;
            Line = line;
            // The id is a hash of the name, so the same name always gives the same id, which
            // GetRPC uses to look up the method.
            MethodId = HashSum.ComputeHash(Name).Value;
            // Defaults to the world's token, so cancelling that token cancels pending requests.
            // Callers may replace it before InvokeAsync.
            CancellationToken = component.World.CancellationToken;
        }

        internal void Cancel()
        {
            tcs.TrySetCanceled();
        }

        internal void SetResponse(Response response)
        {
            // Any response clears IsExecutingRPC. Success completes the task, Failed faults it
            // with a RemoteRequestException carrying the value's text, and anything else cancels
            // it.
            component.World.Synchronization.IsExecutingRPC = false;
            if (response.Result == Response.ResponseCode.Success)
            {
                tcs.TrySetResult(response);
            }
            else if (response.Result == Response.ResponseCode.Failed)
            {
                tcs.TrySetException(new RemoteRequestException(response.Value?.ToString()));
            }
            else
            {
                tcs.TrySetCanceled();
            }
        }


        
        public struct Response
        {
            public enum ResponseCode
            {
                Success,
                Failed,
                Cancelled
            }

            public Response(ResponseCode result, object value = null, uint id = 0)
            {
                Result = result;
                Value = value;
                Id = id;
            }

            public ResponseCode Result { get; private set; }
            public object Value { get; private set; }
            public uint Id { get; private set; }
        }

        public async Task<Object> InvokeAsync(params object[] args)
        {
            // Each call replaces tcs, so with two calls in flight on one context, SetResponse
            // completes only the newer task.
            this.tcs = new TaskCompletionSource<Response>();
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken))
            {
                // Disposing the registration and the linked source when these using blocks end
                // removes both the callback and the timeout.
                using (CancellationTokenRegistration ctr = cts.Token.Register(() => { tcs.TrySetCanceled(); })) // cancel task if cancellation token from world cancelled or timed out
                { 
                    cts.CancelAfter((TimeSpan)new AsyncTimeout(TimeoutMS));
                    SynchronizationComponent sync = component.World.Synchronization;
                    // The id from AddRequest travels with the RPC as the second argument of
                    // SendRequest.
                    uint reqID = sync.AddRequest(this);
                    RPC rpc = new RPC(MethodId, component, args);
                    // SendRequest is invoked on the synchronization component itself with queue
                    // set to true, wrapping the target RPC.
                    new RemoteCallContext(sync, true, "SendRequest").Invoke(rpc, reqID);
                    var response = await tcs.Task;
                    if (response.Result == Response.ResponseCode.Cancelled || tcs.Task.IsCanceled)
                    {
                        throw new TaskCanceledException($"Remote request {Name} cancelled");
                    }
                    else if (response.Result != Response.ResponseCode.Success || tcs.Task.IsFaulted)
                    {
                        throw new InvalidOperationException($"Remote request {Name} failed");
                    }

                return response.Value;
                }
            }
        }


    }
    /// <summary>
    /// Holds what one one-way remote call needs. Its fields are set only by the constructor, and as
    /// a struct it is copied when passed.
    /// </summary>
    public struct RemoteCallContext
    {
        private Component component;

        string name;
        int methodId;
        /// <summary>
        /// true hands the RPC to the synchronization component's queue; false writes it into a
        /// network packet immediately.
        /// </summary>
        bool queue;
        bool isCommand;

        string file;
        string member;
        int line;

        internal RemoteCallContext(Component component, bool queue, string name, bool isCommand = false, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            this.component = component;
            this.name = name;
            this.file = file;
            this.member = member;
            this.line = line;
            methodId = HashSum.ComputeHash(name).Value;
            this.queue = queue;
            this.isCommand = isCommand;
        }

        public bool ShouldInvoke => IsCommand ? ShouldInvokeCommand : ShouldInvokeCall;

        /// <summary>
        /// Command mode applies only when the context was built with isCommand and the world's
        /// commander exists and is enabled. A null anywhere along that chain gives false.
        /// </summary>
        bool IsCommand => isCommand ? component?.World?.Commander?.Enabled ?? false : false;

        /// <summary>
        /// While the commander is executing a frame, ShouldInvoke is false for commands.
        /// </summary>
        bool ShouldInvokeCommand => !component.World.Commander.IsExecutingFrame;

        bool ShouldInvokeCall => RemoteUtil.ShouldInvoke(component, methodId);

        public void Invoke(params object[] args)
        {
            if (IsCommand)
            {
                InvokeCommand(args);
            }
            else
            {
                InvokeCall(args);
            }
        }

        public bool CheckAndInvoke(params object[] args)
        {
            // ShouldInvoke is evaluated once; the same value decides whether to invoke and is
            // returned.
            bool shouldInvoke = ShouldInvoke;
            if (shouldInvoke)
            {
                Invoke(args);
            }
            return shouldInvoke;
        }

        public void InvokeFor(IChannel channel, params object[] args)
        {
            SynchronizationComponent sync = component.World?.Synchronization;
            // Nothing is sent when there is no world, no synchronization component, or the world
            // is not running.
            if (component.World != null && sync != null && component.World.IsRunning)
            {
                RPC rpc = new RPC(methodId, component, args);
                if (queue)
                {
                    sync.QueueRPC(rpc, new RemoteSource(channel));
                }
                else
                {
                    NetworkPacket packet = sync.GetRPCNetworkPacket(rpc, channel);
                    packet.BitStream.Write(rpc);
                    // With SendRPCOncePerUpdate set, the RPC is only written into the packet; this
                    // method sends nothing.
                    if (!sync.SendRPCOncePerUpdate)
                    {
                        sync.SendPacket(packet, channel);
                    }
                }
            }
        }

        private void InvokeCall(params object[] args)
        {
            SynchronizationComponent sync = component.World?.Synchronization;
            if (component.World != null && sync != null && component.World.IsRunning)
            {
                RPC rpc = new RPC(methodId, component, args);
                if (queue)
                {
                    sync.QueueRPC(rpc, null);
                }
                else
                {
                    NetworkPacket packet = sync.GetRPCNetworkPacket(rpc, null);
                    packet.BitStream.Write(rpc);
                    if (!sync.SendRPCOncePerUpdate)
                    {
                        // Reliability comes from the RPC's own flag, whereas InvokeFor sends on
                        // the given channel.
                        sync.SendPacket(packet, rpc.Reliable ? TransportProtocol.Reliable : TransportProtocol.Unreliable);
                    }
                }
            }
        }

        public bool InvokeCommand(params object[] args)
        {
            component.World.Commander.IsSubCommand(name);

            // Inside a commander frame, all that happens is clearing IsExecutingRPC and returning
            // true. Outside a frame, a synchronization component that controls command flow
            // records the RPC as a command and returns false. Invoke discards this return value.
            if (component.World.Commander.IsExecutingFrame)
            {

                component.World.Synchronization.IsExecutingRPC = false;
                return true;
            }
            else if (component.World.Synchronization.ControlsCommandFlow)
            {
                component.World.Commander.AddCommand(new RPC(methodId, component, args));
                return false;
            }
            return false;
        }
    }
}
