/*
 * Per-user messaging session. During Init it creates one MessagingTransport for each of six
 * transport types bound to the user's Session. For the local player's component it then asks the
 * server to start every transport's receiver through a remote call. On the server, InitAsync
 * subscribes to the user's CRM component so that secured give actions are turned into gift
 * messages on the secured transport. OnStop detaches the transports and the CRM handler.
 * ConfirmProcessed has every transport delete the messages it has delivered, all at once. Fast
 * access exposes handlers as token 1 and passes other names to MessagingBaseComponent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ixtarex.OnlinePlatform;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using System;
using Ixtarex.Aspects;


namespace Ixtarex.Engine
{
    [Ixtarex.Engine.Component("Online Platform/Social/Messaging Session Manager", true)]
    public class MessagingSessionComponent : Ixtarex.Engine.MessagingBaseComponent, Ixtarex.Aspects.IFastAccess
    {
        /// <summary>
        /// This dictionary is filled only in Init and only when a Session exists. Until then, and
        /// for a component without a Session, it stays empty.
        /// </summary>
        protected Dictionary<Ixtarex.Engine.MessagingTransportType, Ixtarex.Engine.MessagingTransport> handlers = new Dictionary<MessagingTransportType, MessagingTransport>();

        public MessagingTransport GetTransport(MessagingTransportType transport)
        {
            MessagingTransport ret;
            // TryGetValue leaves ret at null when the type was never added, so callers get null
            // rather than an exception.
            handlers.TryGetValue(transport, out ret);
            return ret;
        }

        protected override void Init()
        {
            base.Init();
            // Dictionary.Add throws on a duplicate key, so Init must run only once per instance
            // while the dictionary is filled.
            if (Session != null)
            {
                handlers.Add(MessagingTransportType.secured, new MessagingTransport(this, MessagingTransportType.secured, Session));                            
                handlers.Add(MessagingTransportType.inbox, new MessagingTransport(this, MessagingTransportType.inbox, Session));            
                handlers.Add(MessagingTransportType.apns, new MessagingTransport(this, MessagingTransportType.apns, Session));
                handlers.Add(MessagingTransportType.mpns, new MessagingTransport(this, MessagingTransportType.mpns, Session));
                handlers.Add(MessagingTransportType.gcm, new MessagingTransport(this, MessagingTransportType.gcm, Session));   
                handlers.Add(MessagingTransportType.wns, new MessagingTransport(this, MessagingTransportType.wns, Session));

                // Receivers are started only from the component that belongs to the local player,
                // through the remote method below.
                if (BelongsToLocalPlayer)
                {
                    InitServerReceivers();
                }
            }
        }
        
        /// <summary>
        /// CRM listening is set up before base.InitAsync and only when this world is the server.
        /// </summary>
        protected async override Task InitAsync(System.Threading.CancellationToken ct)
        {
            if (World.IsServer())
            {
                await StartListenCrm(ct);

                // StartListenCrm swallows its own cancellation, so this check is what still
                // surfaces a cancelled token to the caller.
                ct.ThrowIfCancellationRequested();
            }
            
            await base.InitAsync(ct);            
        }

        /// <summary>
        /// The CRM component is fetched per user by FedId. A null CRM or a missing component leaves
        /// nothing subscribed.
        /// </summary>
        private async Task StartListenCrm(System.Threading.CancellationToken ct)
        {
            try
            {
                if (World.CRM != null)
                {
                    var component = await World.CRM.GetUserComponentAsync<CRMComponent>(FedId, ct);
                    ct.ThrowIfCancellationRequested();

                    if (component != null)
                        component.PointcutActionTriggered += Crm_PointcutActionTriggered;
                }
            }
            catch (OperationCanceledException)
            {
                // we can ignore this exception
            }
        }

        /// <summary>
        /// Only actions of type "give_bundle_secured" or "give_object_secured" produce a message;
        /// other types are skipped. For one item named "gem" with quantity 5, the body is
        /// {"gifts":[{"name":"gem","value":"5"}],"message":&lt;description&gt;}, with the quantity
        /// stored as a string.
        /// </summary>
        private void Crm_PointcutActionTriggered(object sender, CRMComponent.PointcutActionTriggeredArgs e)
        {                  
            foreach (var a in e.Actions)
            {
                if (a.Action.Type == "give_bundle_secured" || a.Action.Type == "give_object_secured")
                {
                    var gifts = new JArray();
                    foreach (var i in a.Action.Items)
                    {
                        var gift = new JObject();
                        gift["name"] = i.Item;
                        gift["value"] = i.Quantity.ToString();
                        gifts.Add(gift);
                    }

                    var message = new JObject();
                    message["gifts"] = gifts;
                    message["message"] = a.Action.Description;
                    // The post is fire-and-forget on the component's own CancellationToken,
                    // flagged as a gift with alertKairos set. The event handler therefore does not
                    // wait for delivery.
                    MoreAsync.FireAndForgetTask(GetTransport(MessagingTransportType.secured).PostMessage(FedId, message.ToString(Formatting.None), alertKairos: true, isGift: true, ct: CancellationToken));
                }
            }
        }

        /// <summary>
        /// Unsubscribing is attempted only once the component is initialized. It uses the
        /// synchronous lookup instead of the async one used when subscribing.
        /// </summary>
        private void StopListenCrm()
        {
            if (World.CRM != null && IsInitialized)
            {
                var component = World.CRM.GetUserComponent<CRMComponent>(FedId);

                if(component!=null)
                 component.PointcutActionTriggered -= Crm_PointcutActionTriggered;
            }
        }

        /// <summary>
        /// The body runs only where CheckAndInvoke returns false. When it returns true, the method
        /// returns at once without touching the transports.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        protected virtual void InitServerReceivers()
        {
            if (this.RemoteCall().CheckAndInvoke())
                return;

            foreach (var pair in handlers)
            {
                // Each receiver is started without being awaited and runs under the component's
                // CancellationToken. A slow transport therefore does not hold up the others.
                MoreAsync.FireAndForgetTask(pair.Value.InitMessageReceiver(CancellationToken));                        
            }
        }

        /// <summary>
        /// base.OnStop runs first. Then every transport detaches its alert handler, and finally the
        /// CRM handler is removed.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            foreach (var pair in handlers)
            {
                pair.Value.Stop();
            }

            StopListenCrm();
        }
        /// <summary>
        /// All transports delete concurrently. Task.WhenAll completes only after every one finishes
        /// and faults if any of them throws.
        /// </summary>
        protected async Task ConfirmProcessed(System.Threading.CancellationToken ct)
        {
            await Task.WhenAll(handlers.Values.Select(transport => transport.ConfirmProcessed(ct)));
        }
        
        
            /// <summary>
            /// Only "handlers" is owned here, as token 1. Any other name goes to
            /// MessagingBaseComponent at level + 1, which in turn passes it to UserComponentBase.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected static int __BaseNameToNumChildren(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
            {
                if (__BaseNameToNumChildren_map == null)
                { 
                    __BaseNameToNumChildren_map = new Dictionary<Ixtarex.Aspects.FastTokenKey, int>()
                    {
                        { new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MessagingSessionComponent", "handlers"), 1 },
                    };
                }

                int tokenLevel;
                if (!__BaseNameToNumChildren_map.TryGetValue(fastTokenKey, out tokenLevel))
                {
                    tokenLevel = Ixtarex.Engine.MessagingBaseComponent.__BaseNameToNumChildren(fastTokenKey, level + 1);
                }
                else
                {
                    // we merge our level with the level from the fast token
                    tokenLevel |= (level << 24);
                }

                return tokenLevel;
            }
            
        static Dictionary<Ixtarex.Aspects.FastTokenKey, int> __BaseNameToNumChildren_map;
        
        void Ixtarex.Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else switch (token)
            {
            // The value must be the exact dictionary type, or the cast throws
            // InvalidCastException.
            case 1: handlers = (Dictionary<Ixtarex.Engine.MessagingTransportType, Ixtarex.Engine.MessagingTransport>)value; break;
            default:
                throw new Ixtarex.Aspects.FastAccessException(token);                
            }
        }
                
        object Ixtarex.Aspects.IFastAccess.GetFastValue(int token, int level)
        {
            object obj;
            if (level != 0)
            {
                obj = base.GetFastValue(token, level - 1);
            }
            else switch (token)
            {
            case 1: obj = handlers; break;
            default:
                throw new Ixtarex.Aspects.FastAccessException(token);                
            }
        return obj;
        }
    }
}
