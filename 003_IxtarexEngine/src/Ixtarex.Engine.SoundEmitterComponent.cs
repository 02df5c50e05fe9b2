using Ixtarex;
using Ixtarex.Aspects;
using Ixtarex.Templates;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// a sound that is played at a given map location which can have different propertiess
    /// </summary>
    [Component("Audio/Sound", true)]
    public class SoundEmitterComponent : Component, IFastAccess
    {
        /// <summary>
        /// SoundEmitter that this components builds upon, it contains the actual sound
        /// </summary>
        [TemplateIgnore(true)]
        public SoundEmitter SoundEmitter { get; private set; }

        /// <summary>
        /// Initialises this component with the given sound emitter, placed at the position of the caller game object.
        /// </summary>
        /// <param name="soundEmitter">Sound emitter to play, use Audio.PlaySound to obtain a sound emitter.</param>
        /// <param name="callerGameObject">Game object whose world position the sound emitter takes.</param>
        /// <param name="disposeOnStop">Whether the component is destroyed once the emitter stops or fails. If you're going to be managing the soundEmitter's lifetime yourself, you should set this to false.</param>
        /// <param name="followGameObject">Whether the emitter position is updated to the caller game object's position on each update; otherwise call UpdatePosition.</param>
        public void Initialize(SoundEmitter soundEmitter, GameObject callerGameObject, bool disposeOnStop = true, bool followGameObject = true)
        {
            // Clears a pending destroy left from an earlier emitter before the new one is
            // attached.
            mustDispose = false;
            SoundEmitter = soundEmitter;
            // If the emitter is disposed from outside, the reference is dropped and the object is
            // destroyed on the next update.
            SoundEmitter.Disposed += SoundEmitter_Disposed;
            CallerGameObject = callerGameObject;
            this.disposeOnStop = disposeOnStop;
            this.followGameObject = followGameObject;
            // Stop and error states are seen through this handler; see disposeOnStop.
            SoundEmitter.StateChanged += SoundEmitter_StateChanged;
            InitializedEvent?.Invoke();
        }

        /// <summary>
        /// Raised when the component has been initialised with a sound emitter.
        /// </summary>
        public event Action InitializedEvent;

        /// <summary>
        /// Last position that the emitter has been updated to
        /// </summary>
        Vector3 lastPosition;

        /// <summary>
        /// Game object whose world position this sound emitter follows.
        /// </summary>
        [TemplateIgnore(true)]
        public GameObject CallerGameObject { get; set; }

        /// <summary>
        /// The current state of the emitter, updated whenever it changes.
        /// </summary>
        private SoundEmitter.SoundEmitterStateType currentState;

        /// <summary>
        /// Whether the component is destroyed once the emitter stops or fails.
        /// </summary>
        private bool disposeOnStop;

        public override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// Unsubscribes first, so the Stop call below cannot raise a state change that sets
        /// mustDispose again on a stopping component.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            if (SoundEmitter != null)
            {
                SoundEmitter.StateChanged -= SoundEmitter_StateChanged;
            }
            DisposeEmitter();
        }

        /// <summary>
        /// must be disposed (pending destruction)
        /// </summary>
        bool mustDispose;

        /// <summary>
        /// Should the sound emitter follow the caller game object position automatically.
        /// </summary>
        private bool followGameObject;

        /// <summary>
        /// Position follows before the destroy check, so the last frame still gets updated.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            // Follow game object (if autoupdating).
            if (followGameObject)
            {
                UpdatePosition();
            }

            // Destruction
            if (mustDispose)
            {
                //destroying the object will automatically stop the emitter
                this.GameObject.Destroy();
            }
        }

        /// <summary>
        /// The emitter is already gone; clearing the reference keeps DisposeEmitter and
        /// UpdatePosition from touching it.
        /// </summary>
        void SoundEmitter_Disposed()
        {
            SoundEmitter = null;
            mustDispose = true;
        }

        /// <summary>
        /// Only Error and Stopped matter. The destroy is deferred to OnUpdate rather than done
        /// inside the event.
        /// </summary>
        void SoundEmitter_StateChanged(object sender, SoundEmitter.SoundEmitterStateChangeEventArgs e)
        {
            currentState = e.State;
            switch (currentState)
            {
                case SoundEmitter.SoundEmitterStateType.Error:
                case SoundEmitter.SoundEmitterStateType.Stopped:
                    if (disposeOnStop)
                    {
                        mustDispose = true;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Stops and disposes the emitter, then drops the reference, so a second call does nothing.
        /// </summary>
        void DisposeEmitter()
        {
            if (SoundEmitter != null)
            {
                SoundEmitter.Stop(-1f);
                SoundEmitter.Dispose();
                SoundEmitter = null;
            }
        }

        /// <summary>
        /// Update the position of this sound to the caller game object's position.
        /// </summary>
        public void UpdatePosition()
        {
            // Skips work when the caller has not moved. CallerGameObject must be set, since it is
            // used without a null check.
            if (SoundEmitter != null && !CallerGameObject.IsDisposed() && CallerGameObject.WorldPosition != lastPosition)
            {
                // The owning object is moved too, so the component's game object stays with the
                // sound.
                GameObject.WorldPosition = CallerGameObject.WorldPosition;

                SoundEmitter.SetPosition(CallerGameObject.WorldPosition);
                lastPosition = CallerGameObject.WorldPosition;
            }
        }

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if(level != 0)
            {
                base.SetFastValueAtLevel(token, level - 1, value);
                return;
            }
            switch (token)
            {
            case 1:
                lastPosition = (Vector3)value;
                break;
            case 2:
                currentState = (SoundEmitter.SoundEmitterStateType)value;
                break;
            case 3:
                disposeOnStop = (bool)value;
                break;
            case 4:
                mustDispose = (bool)value;
                break;
            case 5:
                followGameObject = (bool)value;
                break;
            case 6:
                InitializedEvent = (Action)value;
                break;
            case 7:
                SoundEmitter = (SoundEmitter)value;
                break;
            case 8:
                CallerGameObject = (GameObject)value;
                break;
            default:
                throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if(level != 0)
            {
                return base.GetFastValueAtLevel(token, level - 1);
            }
            switch (token)
            {
            case 1:
                return lastPosition;
            case 2:
                return currentState;
            case 3:
                return disposeOnStop;
            case 4:
                return mustDispose;
            case 5:
                return followGameObject;
            case 6:
                return InitializedEvent;
            case 7:
                return SoundEmitter;
            case 8:
                return CallerGameObject;
            default:
                throw new FastAccessException(token);
            }
        }
        
        #region fastaccess
        
        private static Dictionary<FastTokenKey, int> fastTokens = null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetSoundEmitterFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null) 
            {
                fastTokens = new Dictionary<FastTokenKey, int>(8)
                {                                                                           // SoundEmitterComponent
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "lastPosition"), 1 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "currentState"), 2 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "disposeOnStop"), 3 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "mustDispose"), 4 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "followGameObject"), 5 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "InitializedEvent"), 6 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "SoundEmitter"), 7 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundEmitterComponent", "CallerGameObject"), 8 }, 
                };
            }
            int token;
            if(!fastTokens.TryGetValue(fastTokenKey, out token))
            {
                return Component.GetComponentFastToken(fastTokenKey, level + 1);
            }
            else
            {
                token |= (level << 24);
            }
            return token;
        }
        #endregion
        
    }
}
