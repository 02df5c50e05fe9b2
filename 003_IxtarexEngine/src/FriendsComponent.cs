/*
 * Wraps a native friends object and routes its "friend list ready" callback back to the managed
 * FriendsComponent that created it. Each instance gets an integer id stored in a static map, and
 * the native side is built with that id plus one shared static callback. When native code reports
 * a ready list, the callback looks the id up and raises that instance's event. Dispose removes the
 * id from the map and destroys the native object. The fast-access members read and write the
 * private fields through numeric tokens, handing unknown tokens to the base class.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Ixtarex.Templates;
using MonoTouch;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [Component("Online Platform/Social/Friends", false)]
    public class FriendsComponent : SocialBaseComponent, IDisposable, INativeReference, IFastAccess
    {
        #region Delegates and Events
        /// <summary>
        /// Native-facing callback signature: it carries only the integer instance id, not a managed
        /// reference.
        /// </summary>
        public delegate void OnFriendListReady(int instance);
        /// <summary>
        /// Held in a static field, so the one delegate passed to every native construct call stays
        /// reachable for the life of the process.
        /// </summary>
        private static OnFriendListReady OnFriendListReadyDelegate = FriendListReadyStatic;
        public delegate void OnFriendListReadyInstance();
        public event OnFriendListReadyInstance OnFriendListReadyEvent;
        #endregion

        #region Instance
        private static int NextInstanceId = 0;
        /// <summary>
        /// Maps ids to live components; entries are removed on Dispose, so later callbacks for that
        /// id are ignored.
        /// </summary>
        private static Dictionary<int, FriendsComponent> instancesIdMap = new Dictionary<int, FriendsComponent>();

        /// <summary>
        /// Ids come from a counter that only increments, so they are never reused; the first two
        /// components get 0 and 1.
        /// </summary>
        private static int AssignInstanceId(FriendsComponent friendsComponent)
        {
            int instanceId = NextInstanceId;
            instancesIdMap[instanceId] = friendsComponent;
            NextInstanceId++;
            return instanceId;
        }

        private static void UnassignInstanceId(int instanceId)
        {
            instancesIdMap.Remove(instanceId);
        }
        #endregion

        #region Constructors and Destructors
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FriendsComponent_Construct(
             int instance,
             OnFriendListReady onFriendListReady);

        private int instanceId;
        [TemplateIgnore(true)]
        private IntPtr self;
        private bool disposed;
        private bool autoDestroy = true;
        

        /// <summary>
        /// The id is registered before the native object is built, so a callback that fires during
        /// construction can already find this instance.
        /// </summary>
        public FriendsComponent()
        {
            instanceId = AssignInstanceId(this);
            ConstructNative(instanceId, OnFriendListReadyDelegate);
            this.Disposing += FriendsComponent_Disposing;
        }

        void FriendsComponent_Disposing()
        {
            UnassignInstanceId(instanceId);
        }

        /// <summary>
        /// Overrides must call InitSelf with the native pointer, since every native call and
        /// CloseHandle read the self field.
        /// </summary>
        protected virtual void ConstructNative(int instance, OnFriendListReady onFriendListReady)
        {
            InitSelf(FriendsComponent_Construct(instance, onFriendListReady));
        }     
        #endregion

        #region Implementation
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        protected event Action Disposing;
        /// <summary>
        /// With autoDestroy false, CloseHandle never destructs the pointer, and finalization is
        /// suppressed at once.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Dispose Pattern
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FriendsComponent_Destruct(IntPtr self);
        /// <summary>
        /// Zeroing self after destruction makes repeat calls do nothing, and makes
        /// SendFacebookGameRequest throw from then on.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                FriendsComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        /// <summary>
        /// The disposed flag makes this run once; the Disposing handlers, which unregister the id,
        /// run only on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (Disposing != null)
                    {
                        Disposing();
                    }
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only logs a warning; the native object is released only through Dispose.
        /// </summary>
        ~FriendsComponent()
        {
            Console.WriteLine("WARNING: Object of type FriendsComponent was not disposed");
        }
        #endregion
        #region Fast Access
        /// <summary>
        /// Built lazily on first call; the Synchronized attribute serializes calls to GetFastToken,
        /// so concurrent first calls do not race to build it.
        /// </summary>
        static Dictionary<FastTokenKey, int> fastTokens;        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected new static int GetFastToken (FastTokenKey fastTokenKey, int level) {
            if (fastTokens == null) {
                fastTokens = new Dictionary<FastTokenKey, int> {
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "instanceId"), 1},
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "OnFriendListReadyEvent"), 2},
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "self"), 3},
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "Disposing"), 4},
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "autoDestroy"), 5},
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "disposed"), 6},
                    {new FastTokenKey ("[Ixtarex.Engine.dll]Ixtarex.Engine.FriendsComponent", "Ixtarex.Engine.INativeReference.Self"), 7}
                };
            }
            int token;
            // An unknown key goes to the base class one level up; a known one has its level packed
            // above bit 24, so "self" at level 2 gives 3 | (2 << 24) = 33554435.
            if (!fastTokens.TryGetValue (fastTokenKey, out token)) {
                token = SocialBaseComponent.GetFastToken (fastTokenKey, level + 1);
            } else {
                token |= (level << 24);
            }
            return token;
        }
        protected new void SetBaseFastValue (int token, int level, object value) {
            // A nonzero level means the token belongs to an ancestor, so the level is reduced by
            // one and the call is passed to the base.
            if (level != 0) {
                base.SetBaseFastValue (token, level - 1, value);
            } else
            switch (token) {
            // Token 7 names the get-only interface property, so there is nothing to set and the
            // value is dropped.
            case 7:
                break;
            case 1:
                this.instanceId = (int)value;
                break;
            case 2:
                this.OnFriendListReadyEvent = (OnFriendListReadyInstance)value;
                break;
            case 3:
                this.self = (IntPtr)value;
                break;
            case 4:
                this.Disposing = (Action)value;
                break;
            case 5:
                this.autoDestroy = (bool)value;
                break;
            case 6:
                this.disposed = (bool)value;
                break;
            // Unknown tokens at this level throw rather than being ignored.
            default:
                throw new FastAccessException (token);
            }
        }
        void IFastAccess.SetFastValue (int token, int level, object value) {
            SetBaseFastValue (token, level, value);
        }
        #endregion


        #region Friend fetching
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FriendsComponent_SendFacebookGameRequest(IntPtr self);

        /// <summary>
        /// Static, so it can be handed to native code as a plain function; an id missing from the
        /// map, such as one already disposed, is skipped.
        /// </summary>
        [MonoPInvokeCallback(typeof(OnFriendListReady))]
        private static void FriendListReadyStatic(int instance)
        {
            if (instancesIdMap.ContainsKey(instance))
            {
                instancesIdMap[instance].FriendListReady();
            }
        }

        void FriendListReady()
        {
            if (OnFriendListReadyEvent != null)
            {
                OnFriendListReadyEvent();
            }
        }

        public void SendFacebookGameRequest()
        {
            // A zero pointer means CloseHandle has already run or the native construct returned
            // none.
            IntPtr self = (this as INativeReference).Self;
            if (self == IntPtr.Zero)
            {
                throw new ObjectDisposedException("FriendsComponent", "Failed to call FriendsComponent_SendFacebookGameRequest. FriendsComponent is disposed.");
            }

            FriendsComponent_SendFacebookGameRequest(self);
        }
        #endregion
    }
}
