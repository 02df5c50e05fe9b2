/*
 * Connects a native in-app purchase library to the engine's components. The constructor pushes
 * signatures and a game-object record into native state. InitAsync on the local player's instance
 * then creates the native object, waits until OnUpdate sees the library report itself ready, and
 * initializes it with service URLs, store configuration, popup redirections and server time.
 * BuyItem keeps one pending purchase in buyItemTcs and pendingItem, and native code reports the
 * outcome through the static OnPurchaseResult callback, which routes through mainInstance to
 * ProcessResult. On success ProcessResultRemote moves the work to the server, where CheckInventory
 * compares the stored inventory profile with the provider's inventory and publishes the difference
 * as a synced PendingPurchaseCompletedArgs or a GoogleRedeemCode event.
 */
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using static Ixtarex.OnlinePlatform.StandardCrm;
using Ixtarex.Templates;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static Ixtarex.Engine.CrmBaseComponent;
using static Ixtarex.Engine.RemoteAttribute;

namespace Ixtarex.Engine
{
    [Component("Online Platform/Business/IAP Store", false)]
    public partial class IapStoreComponent : CrmBaseComponent, IDisposable, INativeReference, IFastAccess
    {
        #region fast_gen

        /// <summary>
        /// Pushes signature data and the IAP game object into native state at construction, before
        /// any native instance exists; the wrapper calls used here take no handle. GetSignatures,
        /// GetSignatureKey and GetIapGameObject are virtual, so a derived override runs here before
        /// the derived constructor's body and can rely only on that class's field initializers.
        /// </summary>
        public IapStoreComponent()
        {
            UpdateSignatures();
            UpdateIAPGameObject();
        }

        /// <summary>
        /// Returns the raw handle: IntPtr.Zero before ConstructNative runs and after CloseHandle
        /// releases it, which is how Init_private detects a component with no live native object.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get
            {
                return this.self;
            }
        }

        /// <summary>
        /// Raised by Dispose2 only on explicit disposal and before the native handle is released,
        /// so handlers can still use the native object.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// With autoDestroy false the component does not own the native object: CloseHandle leaves
        /// it alone and finalization is suppressed, so the finalizer's warning is never printed.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            this.self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destroys the native object only when one exists and this component owns it, then zeroes
        /// the handle so a second call does nothing.
        /// </summary>
        private void CloseHandle()
        {
            if (this.self != IntPtr.Zero && this.autoDestroy)
            {
                IapStoreComponent_Destruct(self);
                this.self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Suppressing finalization after disposal stops the finalizer from printing its warning.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the interface so both disposal entry points share Dispose2.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Runs once, because the disposed flag turns later calls into no-ops. Disposing handlers
        /// fire only when disposing is true, while the handle is closed in either case.
        /// </summary>
        protected virtual void Dispose2(bool disposing) { 
            if (!this.disposed)
            {
        
                if (disposing)
                {
                    Action disposingHandler = this.Disposing;
                    if (disposingHandler != null)
                    {
                        disposingHandler();
                    }
                }
                this.CloseHandle();
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only writes a warning; it does not call Dispose2 or release the native
        /// handle.
        /// </summary>
        ~IapStoreComponent()
        {
            System.Console.WriteLine("WARNING: Object of type IapStoreComponent was not disposed");
            
        }

        /// <summary>
        /// Creates an owned native instance and hands it the static PurchaseResultDelegate; holding
        /// that delegate in a static field keeps it reachable for as long as native code may call
        /// it.
        /// </summary>
        protected virtual void ConstructNative(PurchaseResultFunc onPurchaseResult)
        {
            this.InitSelf(IapStoreComponent_Construct(onPurchaseResult));
        }


        /// <summary>
        /// This is the only wrapper here that checks the handle. A zero handle, from never
        /// constructing natively or from disposal, throws ObjectDisposedException instead of
        /// passing a null pointer to native code.
        /// </summary>
        protected void Init_private(string datacenter, string ecommUrl, string crmIapUrl)
        {
            IntPtr ptr;
            if ((ptr = ((INativeReference)this).Self) == IntPtr.Zero)
            {
                throw new ObjectDisposedException("IapStoreComponent", "Failed to call IapStoreComponent_Init_private. IapStoreComponent is disposed.");
            }
            IapStoreComponent_Init_private(ptr, datacenter, ecommUrl, crmIapUrl);
        }

        /// <summary>
        /// Like the other static wrappers below, this passes no handle, so it acts on state the
        /// native library keeps outside any one instance.
        /// </summary>
        protected static void BuyItem_private(string itemId, string accessToken)
        {
            IapStoreComponent_BuyItem_private(itemId, accessToken);
        }

        protected static void RefreshStore_private(IntPtr iapConfig, string accessToken)
        {
            IapStoreComponent_RefreshStore_private(iapConfig, accessToken);
        }

        protected static void SetServerTime_private(string serverTime)
        {
            IapStoreComponent_SetServerTime_private(serverTime);
        }

        protected static bool HasPendingTransactions_private()
        {
            return IapStoreComponent_HasPendingTransactions_private();
        }

        protected static void CheckAppReceipt_private(AppReceiptCheckFunc appReceiptCheck, string accessToken)
        {
            IapStoreComponent_CheckAppReceipt_private(appReceiptCheck, accessToken);
        }

        protected static void ClearSignatures_private()
        {
            IapStoreComponent_ClearSignatures_private();
        }

        protected static void AddSignature_private(string json)
        {
            IapStoreComponent_AddSignature_private(json);
        }

        /// <summary>
        /// The four key words are passed as separate unsigned arguments, in the array order
        /// UpdateSignatures reads them.
        /// </summary>
        protected static void SetKey_private(uint k0, uint k1, uint k2, uint k3)
        {
            IapStoreComponent_SetKey_private(k0, k1, k2, k3);
        }

        protected static void ClearIAPGameObject_private()
        {
            IapStoreComponent_ClearIAPGameObject_private();
        }

        /// <summary>
        /// Takes one JSON object per call; UpdateIAPGameObject sends exactly one after clearing.
        /// </summary>
        protected static void AddIAPGameObject_private(string json)
        {
            IapStoreComponent_AddIAPGameObject_private(json);
        }

        /// <summary>
        /// Polled by OnUpdate until it returns true; WaitLibInitialization depends on that polling.
        /// </summary>
        protected static bool IsInitialized_private()
        {
            return IapStoreComponent_IsInitialized_private();
        }






        /// <summary>
        /// Queried from the native instance behind the handle on every read; nothing is cached on
        /// the managed side.
        /// </summary>
        public bool LimitationsActive
        {
            get
            {
                return IapStoreComponent_GetLimitationsActive(((INativeReference)this).Self);
            }
        }


        /// <summary>
        /// Writes the member chosen by token. A nonzero level means the token belongs to a base
        /// class, so it is forwarded with the level reduced by one, and only level 0 is handled
        /// here.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level!=0)
            {
                base.SetFastValue(token, level - 1, value);
                return;
            }
            switch (token)
            {
                // Tokens 16, 19 and 20 name read-only members (inventory, INativeReference.Self,
                // LimitationsActive), so a write to them is accepted and ignored.
                case 16:  
                    
                case 19:  
                    
                case 20:  
                    break;
                case 1:  
                    
                    this.provider= (ICrmStandardDataProvider)value ; 
                    break;
                case 2:  
                    
                    this.GoogleRedeemCode= (EventHandler<IapStoreComponent.GoogleRedeemCodeArgs>)value ; 
                    break;
                case 3:  
                    
                    this.PurchaseLimitReached= (EventHandler<IapStoreComponent.PurchaseLimitReachedArgs>)value ; 
                    break;
                case 4:  
                    
                    this.PurchaseFailed= (EventHandler<IapStoreComponent.PurchaseFailedArgs>)value ; 
                    break;
                case 5:  
                    
                    this.PurchaseCompleted= (EventHandler<IapStoreComponent.PurchaseCompletedArgs>)value ; 
                    break;
                case 6:  
                    
                    this.ctsrc= (CancellationTokenSource)value ; 
                    break;
                case 7:  
                    
                    this.pendingPurchaseCompletedArgs= (IapStoreComponent.PurchaseCompletedArgs)value ; 
                    break;
                case 8:  
                    
                    this.pendingItem= (string)value ; 
                    break;
                case 9:  
                    
                    this.buyItemTcs= (TaskCompletionSource<bool>)value ; 
                    break;
                case 10:  
                    
                    this.LibInitialized= (EventHandler)value ; 
                    break;
                case 11:  
                    
                    this.libInitialized= (bool)value ; 
                    break;
                case 12:  
                    
                    this.self= (IntPtr)value ; 
                    break;
                case 13:  
                    
                    this.Disposing= (Action)value ; 
                    break;
                case 14:  
                    
                    this.autoDestroy= (bool)value ; 
                    break;
                case 15:  
                    
                    this.disposed= (bool)value ; 
                    break;
                case 17:  
                    // setter for property LimitExpiration
                    this.LimitExpiration = (DateTime)value;
                    break;
                case 18:  
                    // setter for property PendingPurchaseCompletedArgs
                    this.PendingPurchaseCompletedArgs = (IapStoreComponent.PurchaseCompletedArgs)value;
                    break;
                // Any token missing from this switch, such as 0 or anything above 20, throws
                // FastAccessException.
                default:
                    throw new FastAccessException(token);
            }
        }
        /// <summary>
        /// Synchronized on the type, so lazy map creation and lookups never run on two threads at
        /// once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            Dictionary<FastTokenKey, int> fastTokenMap = IapStoreComponent.fastTokenMap;
            // Built once on the first call and kept in the static fastTokenMap; each key pairs the
            // assembly-qualified class name with a member name.
            if (fastTokenMap == null)
            {
                fastTokenMap = (IapStoreComponent.fastTokenMap = new Dictionary<FastTokenKey, int>(20)
                {
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "provider"),
                        1
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "GoogleRedeemCode"),
                        2
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "PurchaseLimitReached"),
                        3
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "PurchaseFailed"),
                        4
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "PurchaseCompleted"),
                        5
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "ctsrc"),
                        6
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "pendingPurchaseCompletedArgs"),
                        7
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "pendingItem"),
                        8
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "buyItemTcs"),
                        9
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "LibInitialized"),
                        10
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "libInitialized"),
                        11
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "self"),
                        12
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "Disposing"),
                        13
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "autoDestroy"),
                        14
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "disposed"),
                        15
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "inventory"),
                        16
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "LimitExpiration"),
                        17
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "PendingPurchaseCompletedArgs"),
                        18
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "Ixtarex.Engine.INativeReference.Self"),
                        19
                    },
                    {
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.IapStoreComponent", "LimitationsActive"),
                        20
                    }
                    
                });
            }
            int num;
            if (!fastTokenMap.TryGetValue(fastTokenKey, out num))
            {
                // A name unknown here is looked up in CrmBaseComponent one level deeper, so its
                // token comes back already tagged with that level.
                num = CrmBaseComponent.GetFastToken(fastTokenKey, level+1);
            }
            else
            {
                // The level goes into the top byte. Example: "pendingItem" has token 8, and a
                // lookup at level 2 returns 8 | (2 << 24) = 33554440.
                num |= level << 24;
            }
            return num;
        }

        /// <summary>
        /// Null until the first GetFastToken call.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokenMap;
        #endregion fast_gen
        /// <summary>
        /// One signature entry for the native library. UpdateSignatures sends it as a JSON object
        /// with key and signature as strings and v0 and v1 as decimal strings, so v0 = 42 becomes
        /// "42".
        /// </summary>
        public struct Signature
        {
            public string key;
            public string signature;
            public ulong v0;
            public ulong v1;
            public Signature(string key, string signature, ulong v0, ulong v1)
            {
                this.key = key;
                this.signature = signature;
                this.v0 = v0;
                this.v1 = v1;
            }
        }

        /// <summary>
        /// A single record sent to native code by UpdateIAPGameObject as a JSON object with the
        /// fields data, seed1 and seed2.
        /// </summary>
        public struct IAPGameObject
        {
            public string data;
            public string seed1;
            public string seed2;
            public IAPGameObject(string data, string seed1, string seed2)
            {
                this.data = data;
                this.seed1 = seed1;
                this.seed2 = seed2;
            }
        }



        /// <summary>
        /// Native purchase callback shape: the outcome, plus an additional-data string.
        /// ProcessResult and CheckInventory parse that string as JSON, reading "limit" for
        /// LimitReached and "id" and "isRedeemCode" after success.
        /// </summary>
        public delegate void PurchaseResultFunc(PurchaseResult result, string additionalData);

        /// <summary>
        /// Native callback with no arguments that signals the app receipt check has finished.
        /// </summary>
        public delegate void AppReceiptCheckFunc();

        /// <summary>
        /// Outcome codes exchanged with native code, so these numeric values must match what the
        /// native side sends.
        /// </summary>
        public enum PurchaseResult
        {
            Ok = 0,
            Unavailable = 1,
            Canceled = 2,
            LimitReached = 3,
            PendingPurchase = 4,
            Unknown = 5,
        }

        /// <summary>
        /// Profile section named "inventory" that holds item counts as a JSON object; it starts as
        /// "{}", so an unloaded section enumerates no items.
        /// </summary>
        public class InventorySection : ProfileSection
        {
            public InventorySection(Profile profile)
                : base(profile, "inventory")
            {
                ProfileString = "{}";
            }
        }

        /// <summary>
        /// Payload published by the server when a purchase or init check changes the inventory; its
        /// serialized fields carry the state.
        /// </summary>
        public class PurchaseCompletedArgs : IDiffEvent
        {
            private static uint currentId;

            [Serialize]
            private bool isInit;

            [Serialize]
            private Dictionary<string, int> diff;

            /// <summary>
            /// The field initializer runs for both constructors, so every instance takes the next
            /// number from the static counter, and two args with equal diff and isInit still differ
            /// in a serialized field.
            /// </summary>
            [Serialize]
            private uint transactionId = ++currentId;

            public bool IsInit
            {
                get
                {
                    return isInit;
                }
            }

            public IReadOnlyDictionary<string, int> Diff
            {
                get
                {
                    return diff;
                }
            }

            /// <summary>
            /// Copies diff into a new dictionary, so later changes to the source do not alter the
            /// event; a null diff throws from ToDictionary.
            /// </summary>
            public PurchaseCompletedArgs(IReadOnlyDictionary<string, int> diff, bool isInit)
            {
                this.isInit = isInit;
                this.diff = diff.ToDictionary(x => x.Key, x => x.Value);
            }

            private PurchaseCompletedArgs()
            {
            }
        }

        /// <summary>
        /// Carries the time at which the purchase limit ends.
        /// </summary>
        public class PurchaseLimitReachedArgs
        {
            public DateTime EndDate { get; }

            public PurchaseLimitReachedArgs(DateTime endDate)
            {
                EndDate = endDate;
            }
        }

        /// <summary>
        /// Payload of GoogleRedeemCode: the raw additional-data JSON from the purchase result and
        /// the inventory changes it produced, with the diff copied the same way as in
        /// PurchaseCompletedArgs.
        /// </summary>
        public class GoogleRedeemCodeArgs
        {
            [Serialize]
            private Dictionary<string, int> diff;

            public string Result { get; }

            public IReadOnlyDictionary<string, int> Diff
            {
                get
                {
                    return diff;
                }
            }

            public GoogleRedeemCodeArgs(string result, IReadOnlyDictionary<string, int> diff)
            {
                Result = result;
                this.diff = diff.ToDictionary(x => x.Key, x => x.Value);
            }

            private GoogleRedeemCodeArgs()
            {
            }
        }

        /// <summary>
        /// Payload of PurchaseFailed, built by RaisePurchaseFailed from the result that BuyItem
        /// forwards.
        /// </summary>
        public class PurchaseFailedArgs
        {
            public PurchaseResult Result { get; }

            public PurchaseFailedArgs(PurchaseResult result)
            {
                Result = result;
            }
        }






        /// <summary>
        /// Native handle, where zero means no live native object.
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self;

        private bool disposed;

        /// <summary>
        /// These imports bind to "nativeengine" with cdecl. String parameters are marshalled as
        /// ANSI C strings (LPStr) and bool returns as a single byte (U1).
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr IapStoreComponent_Construct(PurchaseResultFunc onPurchaseResult);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_Init_private(IntPtr self, [MarshalAs(UnmanagedType.LPStr)] string datacenter, [MarshalAs(UnmanagedType.LPStr)] string ecommUrl, [MarshalAs(UnmanagedType.LPStr)] string crmIapUrl);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_BuyItem_private([MarshalAs(UnmanagedType.LPStr)] string itemId, [MarshalAs(UnmanagedType.LPStr)] string accessToken);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_RefreshStore_private(IntPtr iapConfig, [MarshalAs(UnmanagedType.LPStr)] string accessToken);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_SetServerTime_private([MarshalAs(UnmanagedType.LPStr)] string serverTime);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool IapStoreComponent_HasPendingTransactions_private();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool IapStoreComponent_GetLimitationsActive(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_CheckAppReceipt_private(AppReceiptCheckFunc appReceiptCheck, [MarshalAs(UnmanagedType.LPStr)] string accessToken);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_ClearSignatures_private();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_AddSignature_private([MarshalAs(UnmanagedType.LPStr)] string json);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_SetKey_private(uint k0, uint k1, uint k2, uint k3);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_ClearIAPGameObject_private();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void IapStoreComponent_AddIAPGameObject_private([MarshalAs(UnmanagedType.LPStr)] string json);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool IapStoreComponent_IsInitialized_private();


        /// <summary>
        /// Base type for this component's failures. Inside this class the name Exception refers to
        /// this type, so catching IapStoreComponent.Exception leaves unrelated System.Exception
        /// types uncaught.
        /// </summary>
        public class Exception : System.Exception
        {
            public Exception(string msg, System.Exception inner = null)
                : base(msg, inner)
            {
            }
        }

        /// <summary>
        /// Carries the PurchaseResult that BuyItem forwards to PurchaseFailed.
        /// </summary>
        public class PurchaseFailedException : Exception
        {
            public PurchaseResult Result { get; private set; }
            public PurchaseFailedException(string msg, PurchaseResult result, System.Exception inner = null)
                : base(msg, inner)
            {
                Result = result;
            }
        }

        /// <summary>
        /// Set on buyItemTcs by ProcessResult when the store reports Canceled; BuyItem maps it to
        /// PurchaseResult.Canceled.
        /// </summary>
        public class PurchaseCanceledException : Exception
        {
            public PurchaseCanceledException(string msg, System.Exception inner = null)
                : base(msg, inner)
            {
            }
        }


        /// <summary>
        /// Raised by RaiseGoogleRedeemCode when CheckInventory finds a change whose additional data
        /// has isRedeemCode set to true.
        /// </summary>
        public event EventHandler<GoogleRedeemCodeArgs> GoogleRedeemCode;

        public event EventHandler<PurchaseLimitReachedArgs> PurchaseLimitReached;

        public event EventHandler<PurchaseFailedArgs> PurchaseFailed;

        /// <summary>
        /// Raised from OnPropertyChanged when PendingPurchaseCompletedArgs changes, not directly by
        /// BuyItem.
        /// </summary>
        public event EventHandler<PurchaseCompletedArgs> PurchaseCompleted;


        /// <summary>
        /// Assigning this synced property is how the server publishes a completed purchase.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        private IapStoreComponent.PurchaseCompletedArgs PendingPurchaseCompletedArgs
        {
            get
            {
                return pendingPurchaseCompletedArgs;
            }
            set
            {
                this.NotifySet(ref pendingPurchaseCompletedArgs, value);
            }
        }


        /// <summary>
        /// The provider's inventory dictionary, or null when no provider or no data is set;
        /// CheckInventory reads and writes counts through it.
        /// </summary>
        private Dictionary<string, int> inventory
        {
            get
            {
                return provider?.CrmStandardData?.Inventory;
            }
        }




        /// <summary>
        /// Set by ProcessResult from a LimitReached result; fast-access token 17 can also write it.
        /// </summary>
        public DateTime LimitExpiration
        {
            get; private set;
        }


        /// <summary>
        /// Every BuyItem links its token to this source, so cancelling it cancels all waiting
        /// purchases at once.
        /// </summary>
        private CancellationTokenSource ctsrc = new CancellationTokenSource();


        private ICrmStandardDataProvider provider;

        private IapStoreComponent.PurchaseCompletedArgs pendingPurchaseCompletedArgs;

        /// <summary>
        /// Shared by every caller of CheckAppReceipt. While a check is in flight it is non-null, so
        /// calls made during that time join the running check instead of starting another.
        /// </summary>
        private static TaskCompletionSource<bool> appReceiptTcs;

        /// <summary>
        /// Static delegate fields keep the callbacks handed to native code reachable for the life
        /// of the process.
        /// </summary>
        private static AppReceiptCheckFunc AppReceiptCheckDelegate = new AppReceiptCheckFunc(AppReceiptCheck);

        private static PurchaseResultFunc PurchaseResultDelegate = new PurchaseResultFunc(OnPurchaseResult);

        /// <summary>
        /// The instance to which the static OnPurchaseResult callback forwards; InitAsync assigns
        /// it for the local player's component, and a later local instance replaces it.
        /// </summary>
        private static IapStoreComponent mainInstance;

        /// <summary>
        /// Item id of the purchase in progress; null when none is pending.
        /// </summary>
        private string pendingItem;

        /// <summary>
        /// Set while a purchase is in progress. ProcessResult settles it, and BuyItem clears it in
        /// its finally block.
        /// </summary>
        private TaskCompletionSource<bool> buyItemTcs;

        /// <summary>
        /// Set once by OnUpdate when native code reports ready; nothing here resets it.
        /// </summary>
        private bool libInitialized;

        private bool autoDestroy = true;




        /// <summary>
        /// Turns a change of PendingPurchaseCompletedArgs into a local PurchaseCompleted event,
        /// then asks the world to synchronize so the new value reaches other machines.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "PendingPurchaseCompletedArgs")
            {
                EventHandler<PurchaseCompletedArgs> purchaseCompleted = this.PurchaseCompleted;
                if (purchaseCompleted != null)
                {
                    purchaseCompleted(this, this.PendingPurchaseCompletedArgs);
                }
                this.World.Synchronization.RequestSynchronization();
            }
        }

        /// <summary>
        /// Only the local player's component talks to the native library. It creates the native
        /// object and runs the init steps in order, because Init_private needs located URLs and a
        /// ready library. Other players' components only fetch the data provider. On the server
        /// every component then checks inventory with isInit true, and a cancellation at any point
        /// ends init silently.
        /// </summary>
        protected override async Task InitAsync(CancellationToken ct)
        {
            try
            {
                if (this.BelongsToLocalPlayer)
                {
                    IapStoreComponent.mainInstance = this;
                    this.ConstructNative(IapStoreComponent.PurchaseResultDelegate);
                    await this.InitNative(ct);
                    ct.ThrowIfCancellationRequested();
                    await this.InitCrm(ct);
                    ct.ThrowIfCancellationRequested();
                    await this.InitPopups(ct);
                    ct.ThrowIfCancellationRequested();
                    GameApplication.Instance.AppFocusGained += new Action(this.Instance_AppFocusGained);
                    await this.RefreshTimer(ct);
                    ct.ThrowIfCancellationRequested();
                }
                else
                {
                    // Remote instances get their provider here; inventory returns null until
                    // provider is set.
                    this.provider = await this.World.Profile.GetUserComponentAsync<ICrmStandardDataProvider>(this.FedId, ct);
                    ct.ThrowIfCancellationRequested();
                }
                await base.InitAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (this.World.IsServer())
                {
                    // With isInit true an already loaded inventory section is reused instead of
                    // reloaded.
                    await this.CheckInventory(null, true, ct);
                }
            }
            catch (OperationCanceledException)
            {   
            }
        }

        /// <summary>
        /// Takes the federation from the session when there is one, otherwise from the online
        /// platform, and locates both HTTP service URLs. Init_private runs only after
        /// WaitLibInitialization returns.
        /// </summary>
        private async Task InitNative(CancellationToken ct)
        {
            
            Federation federation = this.Session?.Federation ?? this.World.OnlinePlatform.Federation;
            string ecommUrl = await federation.LocateService(OnlineService.Ecommerce, Federation.Protocol.HTTP, ct);
            ct.ThrowIfCancellationRequested();

            string crmIapUrl = await federation.LocateService(OnlineService.CrmIap, Federation.Protocol.HTTP, ct);
            ct.ThrowIfCancellationRequested();

            string datacenter = federation.DatacenterName;

            await this.WaitLibInitialization(ct);
            this.Init_private(datacenter, ecommUrl, crmIapUrl);
        }

        /// <summary>
        /// Applies any CRM config already loaded, without waiting for it, and subscribes for every
        /// later refresh; both paths end in OnCrmDataSet. The immediate call uses the component's
        /// own CancellationToken rather than ct, so it is not cut short when init's token is
        /// cancelled.
        /// </summary>
        private async Task InitCrm(CancellationToken ct)
        {
            try
            {
                if (this.World.CRM != null)
                {
                    CRMComponent cRMComponent = await this.World.CRM.GetUserComponentAsync<CRMComponent>(ct);
                    ct.ThrowIfCancellationRequested();
                    if (cRMComponent != null)
                    {
                        if (cRMComponent.CrmConfig != null)
                        {
                            this.OnCrmDataSet(cRMComponent.CrmConfig, this.CancellationToken).FireAndForgetTask();
                        }
                        cRMComponent.CrmRefreshAttempted += new EventHandler<Data>(this.Crm_CrmRefreshAttempted);
                    }
                }
            }
            catch (OperationCanceledException)
            {   
            }
        }

        /// <summary>
        /// Subscribes to popup redirections so that an "iap:" link starts a purchase; a cancelled
        /// ct ends this quietly.
        /// </summary>
        private async Task InitPopups(CancellationToken ct)
        {
            try
            {
                PopUpsComponent popUpsComponent = await this.World.CRM.GetUserComponentAsync<PopUpsComponent>(ct);
                ct.ThrowIfCancellationRequested();
                if (popUpsComponent != null)
                {
                    popUpsComponent.PopupRedirection += new EventHandler<string>(this.Popups_PopupRedirection);
                }
            }
            catch (OperationCanceledException)
            {   
            }
        }

        /// <summary>
        /// Handles only redirections starting with "iap:", taking the item id between the first and
        /// second colon: "iap:gems_100" and "iap:gems_100:x" both buy "gems_100". The purchase is
        /// not awaited, and its errors go to FireAndForgetTask.
        /// </summary>
        private void Popups_PopupRedirection(object sender, string e)
        {
            if (e.StartsWith("iap:"))
            {
                this.BuyItem(e.Split(new char[]
                {
                ':'
                })[1], this.CancellationToken).FireAndForgetTask();
            }
        }

        /// <summary>
        /// Removal with new delegate instances works because delegate equality compares target and
        /// method. The CRM and popup handlers are removed only when IsInitialized is true, while
        /// the focus handler is removed in every case.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            if (this.IsInitialized)
            {
                CRMComponent userComponent = this.World.CRM?.GetUserComponent<CRMComponent>(this.FedId);
                if (userComponent != null)
                {
                    userComponent.CrmRefreshAttempted -= new EventHandler<Data>(this.Crm_CrmRefreshAttempted);
                }
                PopUpsComponent userComponent2 = this.World.CRM?.GetUserComponent<PopUpsComponent>(this.FedId);
                if (userComponent2 != null)
                {
                    userComponent2.PopupRedirection -= new EventHandler<string>(this.Popups_PopupRedirection);
                }
            }
            GameApplication.Instance.AppFocusGained -= new Action(this.Instance_AppFocusGained);
        }

        /// <summary>
        /// Reads the "iap" key from the CRM config JSON and, when present, passes it in compact
        /// form with a "config" access token to RefreshStore. A config without "iap" changes
        /// nothing. OnlineRequestFailedException is dropped, and other exceptions reach the
        /// caller's FireAndForgetTask.
        /// </summary>
        private async Task OnCrmDataSet(Data data, CancellationToken ct)
        {
            try
            {
                string accessToken = await this.Session.GetAccessToken(new string[] { "config" }, true, null, ct);
                ct.ThrowIfCancellationRequested();
                JToken jToken = Json.LoadObject(data.JsonConfigStr)["iap"];
                if (jToken != null)
                {
                    this.RefreshStore(accessToken, jToken.ToCompactString());
                }
            }
            catch (OnlineRequestFailedException)
            {   
            }
        }

        /// <summary>
        /// Every CRM refresh re-runs OnCrmDataSet, so the store config follows the latest CRM data.
        /// </summary>
        private void Crm_CrmRefreshAttempted(object sender, Data e)
        {
            this.OnCrmDataSet(e, this.CancellationToken).FireAndForgetTask();
        }

        /// <summary>
        /// Resyncs the native server time whenever the app regains focus, using the level's
        /// cancellation token.
        /// </summary>
        private void Instance_AppFocusGained()
        {
            this.RefreshTimer(this.World.LevelCancellationToken).FireAndForgetTask();
        }

        /// <summary>
        /// Passes the world's server time to native code as an ISO 8601 string;
        /// TaskCanceledException is dropped.
        /// </summary>
        private async Task RefreshTimer(CancellationToken ct)
        {
            try
            {
                DateTime serverTime = await this.World.GetServerTime(ct);
                ct.ThrowIfCancellationRequested();
                IapStoreComponent.SetServerTime_private(serverTime.ToISO8601());
            }
            catch (TaskCanceledException)
            {   
            }
        }

        /// <summary>
        /// Static and shared across sessions. The first caller gets a token, creates appReceiptTcs
        /// and starts the native check, while callers arriving during the check skip that and await
        /// the same task. The native AppReceiptCheck callback completes the task, and the finally
        /// clears the field so the next call starts a fresh check.
        /// </summary>
        public static async Task CheckAppReceipt(Session session, CancellationToken ct)
        {
            if (IapStoreComponent.appReceiptTcs == null)
            {
                string accessToken = await session.GetAccessToken(new string[] { "config" }, false, null, ct);
                ct.ThrowIfCancellationRequested();
                IapStoreComponent.appReceiptTcs = new TaskCompletionSource<bool>();
                IapStoreComponent.CheckAppReceipt_private(IapStoreComponent.AppReceiptCheckDelegate, accessToken);
            }
            try
            {
                await IapStoreComponent.appReceiptTcs.Task;
            }
            finally
            {
                IapStoreComponent.appReceiptTcs = null;
            }
        }

        /// <summary>
        /// Allows one purchase at a time. A call for the item already pending joins the existing
        /// wait instead of starting a second native purchase, while a call for another item fails
        /// with PendingPurchase. The result arrives through the native callback and ProcessResult,
        /// which completes or fails buyItemTcs. A PurchaseFailedException or
        /// PurchaseCanceledException also raises PurchaseFailed before it is rethrown.
        /// </summary>
        public virtual async Task BuyItem(string item, CancellationToken ct)
        {
            try
            {
                // Cancelling either the caller's token or ctsrc cancels this call.
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct, ctsrc.Token))
                {
                    // Thrown before the inner try, so the finally that clears the slot does not
                    // run and the other item's purchase stays pending. Example: with "a" pending,
                    // BuyItem("b") fails with PendingPurchase while "a" continues.
                    if (this.buyItemTcs != null && item != this.pendingItem)
                    {
                        throw new IapStoreComponent.PurchaseFailedException("There is already a pending purchase", IapStoreComponent.PurchaseResult.PendingPurchase, null);
                    }
                    // The purchase this call waits on, kept: a joined caller that gives up frees
                    // the slot while the first caller still waits for its store.
                    TaskCompletionSource<bool> purchase = this.buyItemTcs ?? new TaskCompletionSource<bool>();
                    try
                    {
                        // Only the first caller starts the native purchase. If BuyItem_ cannot get
                        // an access token it throws PurchaseFailedException, and the finally then
                        // frees the slot.
                        if (this.buyItemTcs == null)
                        {
                            this.buyItemTcs = purchase;
                            this.pendingItem = item;
                            await this.BuyItem_(item, cts.Token);
                        }
                        // Cancellation cancels purchase.Task, so the await throws
                        // TaskCanceledException. Neither catch below handles that, so this path
                        // raises no PurchaseFailed event.
                        using (cts.Token.Register(delegate
                        {
                            purchase.TrySetCanceled();
                        }))
                        {
                            await purchase.Task;
                            // Covers a purchase that finished successfully after cancellation was
                            // requested: the caller still receives a Canceled failure.
                            if (cts.Token.IsCancellationRequested)
                            {
                                throw new IapStoreComponent.PurchaseFailedException("Task cancelled while waiting for transaction result", IapStoreComponent.PurchaseResult.Canceled, null);
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the wait, so the next BuyItem can start a new
                        // purchase.
                        this.buyItemTcs = null;
                        this.pendingItem = null;
                    }
                }
            }
            catch (IapStoreComponent.PurchaseFailedException e)
            {
                // Reports the failure locally and through the remote call, then rethrows so the
                // caller still sees it.
                this.RaisePurchaseFailed(e.Result);
                throw;
            }
            catch (IapStoreComponent.PurchaseCanceledException)
            {
                this.RaisePurchaseFailed(IapStoreComponent.PurchaseResult.Canceled);
                throw;
            }
        }

        /// <summary>
        /// Reconciles the inventory on the server. It loads the stored "inventory" profile section,
        /// reloading unless this is init and the section is already loaded, then writes each stored
        /// count into the provider's inventory and records how each count changed. Keys found only
        /// in the local inventory are left as they are. A non-empty set of changes is reported
        /// either as a redeem-code event or as new PendingPurchaseCompletedArgs.
        /// </summary>
        private async Task CheckInventory(string additionalData, bool isInit, CancellationToken ct)
        {
            try
            {
                StorageService service = this.Session.GetService<StorageService>();
                IapStoreComponent.InventorySection systemInventory = service.GetProfile().GetProfileSection<IapStoreComponent.InventorySection>("inventory");
                if (!isInit || !systemInventory.IsLoaded)
                {
                    await systemInventory.Load(ct);
                }
                ct.ThrowIfCancellationRequested();
                // Example: local {gems: 10} and stored {gems: 25, coins: 5} give diff {gems: 15,
                // coins: 5}; a count that did not change adds nothing.
                Dictionary<string, int> diff = new Dictionary<string, int>();
                using (IEnumerator<KeyValuePair<string, JToken>> enumerator = systemInventory.JsonProfile.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, JToken> kv = enumerator.Current;
                        // Each stored value must be a JSON integer, which Json.NET holds as a
                        // long; any other value type fails the cast.
                        int newValue = (int)(long)((JValue)kv.Value).Value;
                        int oldValue;
                        if (this.inventory.TryGetValue(kv.Key, out oldValue))
                        {
                            if (oldValue != newValue)
                            {
                                diff[kv.Key] = newValue - oldValue;
                            }
                        }
                        else
                        {
                            diff[kv.Key] = newValue;
                        }
                        // Written for every stored key, changed or not, so afterwards the
                        // inventory matches the stored section for all the keys that section
                        // holds.
                        this.inventory[kv.Key] = newValue;
                    }
                }
                if (diff.Count != 0)
                {
                    bool isRedeemTransaction = false;
                    // Only the success path passes additionalData; init calls pass null and skip
                    // the CRM report.
                    if (!string.IsNullOrEmpty(additionalData))
                    {
                        JObject obj = Json.LoadObject(additionalData);
                        string text = obj.SafeGetString("id", "");
                        isRedeemTransaction = obj.SafeGetBool("isRedeemCode", false);
                        string[] array = text.Split(new char[]
                        {
                        '_'
                        });
                        // The product key is the id without its last "_" segment: "pack_gems_1234"
                        // gives "pack_gems", and an id with no "_", or a missing id, gives "".
                        string pk = string.Join("_", array.Take(array.Length - 1));
                        await base.GetComponent<CRMComponent>().CrmConfigAsync(ct);
                        // Waits for the CRM config, then passes the product key with a count of 1
                        // to IapPurchase.
                        base.GetComponent<CRMComponent>().IapPurchase(pk, 1);
                    }
                    if (isRedeemTransaction)
                    {
                        this.RaiseGoogleRedeemCode(additionalData, diff);
                    }
                    else
                    {
                        // OnPropertyChanged handles this change by raising PurchaseCompleted and
                        // requesting synchronization; isInit tells listeners whether the change
                        // was found during init.
                        this.PendingPurchaseCompletedArgs = new IapStoreComponent.PurchaseCompletedArgs(diff, isInit);
                    }
                }
            }
            catch (IapStoreComponent.Exception ex)
            {
                // Swallows only component exceptions that are also online request errors; other
                // component exceptions are rethrown, and exceptions outside that type are not
                // caught here.
                if (!(ex is IOnlineRequestException))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Passes the call through the remote call context, then raises GoogleRedeemCode locally
        /// with a copy of the diff.
        /// </summary>
        [RemoteAttribute(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        private void RaiseGoogleRedeemCode(string extraData, IReadOnlyDictionary<string, int> diff)
        {
            RemoteCallContext ctx = this.RemoteCall(true, "RaiseGoogleRedeemCode");
            ctx.CheckAndInvoke(new object[]
            {
            extraData,
            diff
            });
            EventHandler<IapStoreComponent.GoogleRedeemCodeArgs> googleRedeemCode = this.GoogleRedeemCode;
            if (googleRedeemCode != null)
            {
                googleRedeemCode(this, new IapStoreComponent.GoogleRedeemCodeArgs(extraData, diff));
            }
        }

        /// <summary>
        /// Forwards the result through the remote call only when ShouldInvoke is true, then raises
        /// PurchaseFailed locally either way.
        /// </summary>
        [RemoteAttribute(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        private void RaisePurchaseFailed(IapStoreComponent.PurchaseResult result)
        {
            RemoteCallContext ctx = this.RemoteCall(true, "RaisePurchaseFailed");
            if (ctx.ShouldInvoke)
            {
                ctx.Invoke(new object[]
                {
                result
                });
            }
            EventHandler<IapStoreComponent.PurchaseFailedArgs> purchaseFailed = this.PurchaseFailed;
            if (purchaseFailed != null)
            {
                purchaseFailed(this, new IapStoreComponent.PurchaseFailedArgs(result));
            }
        }

        /// <summary>
        /// Reached from the native callback through mainInstance. It reads buyItemTcs at call time,
        /// so a result that arrives with no purchase pending settles nothing, though an Ok result
        /// still starts inventory processing on the server.
        /// </summary>
        private void ProcessResult(IapStoreComponent.PurchaseResult result, string additionalData)
        {
            // Cancel, Ok and all other results each settle the pending purchase task at most once;
            // a task the waiting caller already cancelled stays cancelled. Each branch returns, so
            // the failure path at the end is reached only by results other than Ok and Canceled.
            if (result == IapStoreComponent.PurchaseResult.Canceled)
            {
                TaskCompletionSource<bool> taskCompletionSource = this.buyItemTcs;
                if (taskCompletionSource != null)
                {
                    taskCompletionSource.TrySetException(new IapStoreComponent.PurchaseCanceledException("Purchase canceled by the user", null));
                }
                return;
            }
            if (result == IapStoreComponent.PurchaseResult.Ok)
            {
                TaskCompletionSource<bool> taskCompletionSource2 = this.buyItemTcs;
                if (taskCompletionSource2 != null)
                {
                    taskCompletionSource2.TrySetResult(true);
                }
                // Inventory changes are computed on the server, so this forwards the Ok result
                // there without awaiting it.
                this.ProcessResultRemote(result, additionalData, this.CancellationToken).FireAndForgetTask();
                return;
            }
            if (result == IapStoreComponent.PurchaseResult.LimitReached)
            {
                JObject jObject = Json.LoadObject(additionalData);
                // limit is a Unix timestamp in seconds: limit = 86400 gives 1970-01-02 00:00, and
                // a missing limit gives 1970-01-01. The resulting DateTime has Unspecified kind.
                this.LimitExpiration = new DateTime(1970, 1, 1) + TimeSpan.FromSeconds((double)jObject.SafeGetInt("limit", 0));
            }
            TaskCompletionSource<bool> taskCompletionSource3 = this.buyItemTcs;
            if (taskCompletionSource3 != null)
            {
                taskCompletionSource3.TrySetException(new IapStoreComponent.PurchaseFailedException("Purchase failed", result, null));
            }
        }

        /// <summary>
        /// On a client it first waits for a client link, so the remote call has a connection. When
        /// CheckAndInvoke returns true the call is handled remotely and this returns; otherwise the
        /// server runs CheckInventory with isInit false, which always reloads the stored inventory.
        /// </summary>
        [RemoteAttribute(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        private async Task ProcessResultRemote(IapStoreComponent.PurchaseResult result, string additionalData, CancellationToken ct)
        {
            if (!this.World.IsServer())
            {
                await this.World.Client.GetCurrentClientLinkAsync(ct);
                ct.ThrowIfCancellationRequested();
            }
            if (this.RemoteCall(true, "ProcessResultRemote").CheckAndInvoke(new object[]
            {
            result,
            additionalData,
            ct
            }))
            {
                return;
            }
            if (this.World.IsServer())
            {
                await this.CheckInventory(additionalData, false, ct);
            }
        }

        /// <summary>
        /// Static because native code calls it, and MonoPInvokeCallback marks it for ahead-of-time
        /// compiled builds. It completes the task CheckAppReceipt waits on, so appReceiptTcs must
        /// be set and not yet completed when it runs.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(IapStoreComponent.AppReceiptCheckFunc))]
        private static void AppReceiptCheck()
        {
            IapStoreComponent.appReceiptTcs.SetResult(true);
        }

        /// <summary>
        /// Forwards every native purchase result to mainInstance, the local player's component set
        /// in InitAsync.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(IapStoreComponent.PurchaseResultFunc))]
        private static void OnPurchaseResult(IapStoreComponent.PurchaseResult result, string additionalData)
        {
            IapStoreComponent.mainInstance.ProcessResult(result, additionalData);
        }

        /// <summary>
        /// Gets a "config" access token and starts the native purchase; the outcome arrives later
        /// through OnPurchaseResult. A failure before the native call is rethrown as
        /// PurchaseFailedException: cancellation as Canceled, and online or component errors as
        /// Unknown.
        /// </summary>
        private async Task BuyItem_(string item, CancellationToken ct)
        {
            try
            {
                string accessToken = await this.Session.GetAccessToken(new string[] { "config" }, false, null, ct);
                ct.ThrowIfCancellationRequested();
                IapStoreComponent.BuyItem_private(item, accessToken);
            }
            catch (OperationCanceledException exc)
            {
                throw new IapStoreComponent.PurchaseFailedException("Task canceled while getting access token", IapStoreComponent.PurchaseResult.Canceled, exc);
            }
            catch (OnlineRequestFailedException exc2)
            {
                throw new IapStoreComponent.PurchaseFailedException("Something went wrong while getting access token", IapStoreComponent.PurchaseResult.Unknown, exc2);
            }
            catch (IapStoreComponent.Exception exc3)
            {
                throw new IapStoreComponent.PurchaseFailedException("Something went wrong while getting access token", IapStoreComponent.PurchaseResult.Unknown, exc3);
            }
        }

        /// <summary>
        /// Replaces the native signature list: it clears the list, adds one JSON object per
        /// signature, then sets the four-word key.
        /// </summary>
        private void UpdateSignatures()
        {
            IapStoreComponent.ClearSignatures_private();
            foreach (var signature in GetSignatures())
            {
                JObject json = new JObject();
                json["key"] = signature.key;
                json["signature"] = signature.signature;
                json["v0"] = signature.v0.ToString();
                json["v1"] = signature.v1.ToString();
                IapStoreComponent.AddSignature_private(json.ToString());
            }

            uint[] key = GetSignatureKey();
            IapStoreComponent.SetKey_private(key[0], key[1], key[2], key[3]);
        }

        /// <summary>
        /// Replaces the native game-object list with exactly one record built from
        /// GetIapGameObject.
        /// </summary>
        private void UpdateIAPGameObject()
        {
            IapStoreComponent.ClearIAPGameObject_private();
            IAPGameObject iapGameObject = GetIapGameObject();
            JObject json = new JObject();
            json["data"] = iapGameObject.data;
            json["seed1"] = iapGameObject.seed1;
            json["seed2"] = iapGameObject.seed2;
            Console.WriteLine("UpdateIAPGameObject");
            IapStoreComponent.AddIAPGameObject_private(json.ToString());

        }




        /// <summary>
        /// Returns at once if OnUpdate has already seen the library ready. Otherwise it waits for
        /// the LibInitialized event, and a cancelled ct makes the await throw; the handler is
        /// removed on every exit.
        /// </summary>
        private async Task WaitLibInitialization(CancellationToken ct)
        {
            if (!libInitialized)
            {
                var tcs = new TaskCompletionSource<bool>();
                using (ct.Register(() => tcs.TrySetCanceled()))
                {
                    EventHandler handler = (obj, evt) => tcs.SetResult(true);
                    LibInitialized += handler;
                    try
                    {
                        await tcs.Task;
                    }
                    finally
                    {
                        LibInitialized -= handler;
                    }
                }
            }
        }

        /// <summary>
        /// Private event raised once by OnUpdate, with WaitLibInitialization as its subscriber.
        /// </summary>
        private event EventHandler LibInitialized;

        /// <summary>
        /// Polls the native library on each update until it reports ready. The flag is set before
        /// the event, so handlers already see it as true and the event fires only once.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (!libInitialized && IsInitialized_private())
            {
                libInitialized = true;
                LibInitialized?.Invoke(this, null);
            }
        }




        /// <summary>
        /// Overridable sources for UpdateSignatures and UpdateIAPGameObject, called from the
        /// constructor; the default supplies no signatures.
        /// </summary>
        protected virtual IEnumerable<Signature> GetSignatures()
        {
            return Enumerable.Empty<Signature>();
        }

        /// <summary>
        /// An override must return at least four values, since UpdateSignatures reads indices 0 to
        /// 3.
        /// </summary>
        protected virtual uint[] GetSignatureKey()
        {
            return new uint[4];
        }

        protected virtual IAPGameObject GetIapGameObject()
        {
            return new IAPGameObject("", "", "");
        }
    }
}
