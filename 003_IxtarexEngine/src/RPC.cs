/*
 * Represents a remote procedure call: a hashed method id, a target component kept in unresolved
 * form, and arguments stored with BitStream reference wrappers where their type needs one.
 * Arguments and the component are resolved lazily when read. Execution looks up the registered
 * method in synchronization and appends default values and the remote source for trailing
 * parameters. It invokes the method by reflection while IsExecutingRPC is set, then requests
 * synchronization, after the task completes for async methods.
 */
using Ixtarex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace Ixtarex.Engine {
    public class RPC {
        public BitStream.UnresolvedComponent UnresolvedComponent;
        
        /// <summary>
        /// Cached reliability; null until first read or an explicit set.
        /// </summary>
        private bool? reliable;

        /// <summary>
        /// Names are hashed to method ids, so both constructor forms target the same method.
        /// </summary>
        public RPC(string name, Component component, params object[] args)
            : this(HashSum.ComputeHash(name).Value, component, args) { }

        private List<object> unresolvedArguments = new List<object>();

        /// <summary>
        /// Needs a resolvable component, since validation queries synchronization for the method's
        /// parameters.
        /// </summary>
        public RPC(int methodId, Component component, params object[] args) {
            MethodId = methodId;
            Component = component;

            foreach (var arg in args) AddArg(arg);
            ValidateArguments();
        }
        
        /// <summary>
        /// Indexing parameters for each argument throws when more arguments are passed than the
        /// method declares.
        /// </summary>
        private void ValidateArguments() {
            var parameters = Component.World.Synchronization.GetRPC(MethodId, Component.GetType()).Parameters;
            var m_Args = Args.ToArray();
            var types =
                parameters.Where(x => x.ParameterType != typeof(RemoteSource))
                .Select(x => x.ParameterType.Name).ToArray();
            for (var i = 0; i < m_Args.Length; i++)
            {
                var param = parameters[i];
            }
        }

        public RPC(string name, BitStream.UnresolvedComponent unresolvedComponent, params object[] args)
            : this(HashSum.ComputeHash(name).Value, unresolvedComponent, args) { }

        /// <summary>
        /// No validation here, as the component may not be resolvable yet.
        /// </summary>
        public RPC(int methodId, BitStream.UnresolvedComponent unresolvedComponent, params object[] args) {
            MethodId = methodId;
            UnresolvedComponent = unresolvedComponent;
            foreach (var arg in args) AddArg(arg);
        }

        public string Name {
            get {
                // Unresolvable components yield a placeholder, e.g. id 42 gives
                // "UnresolvedMethodId_42".
                if (Component == null) return string.Format("UnresolvedMethodId_{0}", MethodId);
                return Component.World.Synchronization.GetRPC(MethodId, Component.GetType()).MethodInfo.Name;
            }
        }
        public int MethodId { get; set; }

        public IReadOnlyList<object> UnresolvedArguments {
            get { return unresolvedArguments; }
        }
       


        internal RemoteSource Source { get; set; }

        public bool Reliable {
            get {
                // A null attribute from synchronization counts as reliable; the result is cached
                // after the first read.
                if (!reliable.HasValue) {
                    reliable = true;
                    var syncAttribute = Component.World.Synchronization.GetRPCAttribute(MethodId, Component.GetType());
                    reliable = syncAttribute == null || syncAttribute.Reliable;
                }
                return reliable.Value;
            }
            set {
                reliable = value;
            }
        }

        public IEnumerable<object> Args {
            get {
                // Resolved on every enumeration, not cached.
                return unresolvedArguments.Select(X => {
                    var reference = X as BitStream.IUnresolvedReference;
                    if (reference != null) return reference.Resolve();
                    return X;
                });
            }
        }

        public virtual Type ComponentType {
            get { return UnresolvedComponent.ComponentType; }
        }

        BitStream.UnresolvedComponent GetUnresolvedComponent(Component comonent) {
            return new BitStream.UnresolvedComponent(
                new BitStream.UnresolvedGameObject(comonent.World, comonent.GameObject.GetNetworkId()),
                comonent.GetType(),
                comonent.GameObject.GetComponentInstanceIndex(comonent));
        }

        /// <summary>
        /// Each read resolves afresh; setting wraps the component in a new unresolved reference.
        /// </summary>
        public virtual Component Component {
            get { return (Component)UnresolvedComponent.Resolve(); }
            set { UnresolvedComponent = new BitStream.UnresolvedComponent(value); }
        }

        void AddArg(object obj) {
            var objType = obj?.GetType();
            // Types that BitStream maps to a different reference type are stored wrapped, others
            // as given.
            var refType = BitStream.GetUnresolvedReferenceType(objType);
            if (refType != objType) {
                unresolvedArguments.Add(BitStream.CreateUnresolvedReference(refType, obj));
            }
            else
            {
                unresolvedArguments.Add(obj);
            }
        }

        public void Execute(IChannel source) {
            // The source is stored so FormatArguments can pass it to RemoteSource parameters.
            Source = new RemoteSource(source);
            Execute();
        }

        public void Execute() {
            // Does nothing when the component cannot be resolved.
            if (Component != null) {
                // invoke locally
                var world = Component.World;
                var rpcInfo = world.Synchronization.GetRPC(MethodId, Component.GetType());
                var methodInfo = rpcInfo.MethodInfo;
                var rpcCall = Execute(methodInfo, FormatArguments(methodInfo, rpcInfo.Parameters, Source));

                // Async methods request synchronization only after their task completes;
                // synchronous ones request it immediately.
                if (methodInfo.IsAsyncMethod()) {
                    ExecuteRPCAsync((Task)rpcCall).FireAndForgetTask();
                }
                else {
                    world.Synchronization.RequestSynchronization();
                }
            }
        }

        async Task ExecuteRPCAsync(Task rpc)
        {
            await rpc;
            Component.World.Synchronization.RequestSynchronization();
        }

        /// <summary>
        /// Returns the method's result: null for a plain Task, the Result value for a generic task,
        /// e.g. a Task&lt;int&gt; finishing with 5 returns a boxed 5.
        /// </summary>
        public async Task<object> ExecuteAsync() {
            var rpcInfo = Component.World.Synchronization.GetRPC(MethodId, Component.GetType());
            var methodInfo = rpcInfo.MethodInfo;

            //execute the method
            var result = Execute(methodInfo, FormatArguments(methodInfo, rpcInfo.Parameters,Source));
            
            // if the method was async,wait for the task to be completed
            if (methodInfo.IsAsyncMethod()) {
                var task = (Task)result;
                await task;
                if (methodInfo.ReturnType == typeof(Task)) result = null;
                else result = task.GetType().GetProperty("Result").GetValue(task);
            }
            Component.World.Synchronization.RequestSynchronization();
            return result;
        }

        /// <summary>
        /// Supplied arguments come first, with nested RPC arguments given this source. Each
        /// parameter beyond them gets the source if typed RemoteSource, else its default value.
        /// E.g. M(int a, string b = "x", RemoteSource s) called with 3 receives 3, "x", source.
        /// </summary>
        IEnumerable<object> FormatArguments(
            MethodInfo methodInfo,
            ParameterInfo[] parameters,
            RemoteSource context) {
            var index = 0;
            foreach (var arg in Args) {
                var parameterInfo = parameters[index++];

                if (arg is RPC) (arg as RPC).Source = context;

                yield return arg;
            }
            for (var i = UnresolvedArguments.Count; i < parameters.Length; i++) {
                if (parameters[i].ParameterType != typeof(RemoteSource))
                    yield return parameters[i].DefaultValue;
                else {

                    yield return context;
                }
            }
        }

        object Execute(MethodInfo methodInfo, IEnumerable<object> args) {
            var world = Component.World;
            var synchronization = world.Synchronization;
            // The flag is cleared even if the invoked method throws.
            synchronization.IsExecutingRPC = true;
            try {
                // Exceptions from the invoked method arrive wrapped in TargetInvocationException.
                return methodInfo.Invoke(Component, args.ToArray());
            }
            finally {
                synchronization.IsExecutingRPC = false;
            }
        }
    }
}
