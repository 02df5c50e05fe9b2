/*
 * Turns the owning GameObject into the audio listener. Each update compares ListenerPosition and
 * the world rotation with the values last sent. Only on a change does ForceUpdate send position,
 * forward and up to VoxManager, record the sent values, and make this component the world's
 * CurrentSoundListener. A listener that moves therefore takes the current role from any other.
 */
using System.Runtime.CompilerServices;
using Ixtarex.Aspects;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Audio/Sound Listener", false)]
    [KeepInHeadlessMode(false)]
    public class SoundListenerComponent : Component, IFastAccess
    {
        /// <summary>
        /// Virtual, so a subclass can place the listener somewhere other than the GameObject;
        /// OnUpdate and ForceUpdate both read it.
        /// </summary>
        public virtual Vector3 ListenerPosition
        {
            get
            {
                return this.GameObject.WorldPosition;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            // Compares with the last sent values, so an unmoved listener causes no VoxManager
            // call.
            if (this.ListenerPosition != this.lastPosition || this.GameObject.WorldRotation != this.lastRotation)
            {
                this.ForceUpdate();
            }
        }

        protected virtual void ForceUpdate()
        {
            // Rotating the engine's Front and Up axes by the world rotation gives the listener's
            // facing and up directions.
            VoxManager.UpdateListener(this.ListenerPosition, this.GameObject.WorldRotation * Vector3.Front,
                                      this.GameObject.WorldRotation * Vector3.Up);

            this.lastPosition = this.ListenerPosition;
            this.lastRotation = this.GameObject.WorldRotation;

            // SoundComponent reads CurrentSoundListener to decide whether to play, so claiming it
            // here makes this listener the reference for those distance checks.
            if (this.World.CurrentSoundListener != this)
            {
                this.World.CurrentSoundListener = this;
            }
        }

        protected Vector3 lastPosition;
        protected Quaternion lastRotation;
        private static System.Collections.Generic.Dictionary<FastTokenKey, int> FastAccessData;

        #region Fast Access
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValueInternal(token, --level, value);
                return;
            }
            switch (token)
			{
				// ListenerPosition has no setter, so its token is accepted and ignored.
				case 3:
				{
					break;
				}
				case 1:
				{
					this.lastPosition = (Vector3)value;
					break;
				}
				case 2:
				{
					this.lastRotation = (Quaternion)value;
					break;
				}
				default:
				{
					throw new FastAccessException(token);
				}
			}
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level != 0)
            {
                return base.GetFastValueInternal(token, --level);
            }
            switch (token)
			{
				case 1:
				{
					return this.lastPosition;
				}
				case 2:
				{
					return this.lastRotation;
				}
				case 3:
				{
					return this.ListenerPosition;
				}
			}
			throw new FastAccessException(token);
        }
		
		/// <summary>
		/// Same token scheme as the other components: table built once under the type lock, level
		/// in bits 24 and up, misses passed to Component at level + 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		static new protected int FastGetTokenInternal(FastTokenKey fastTokenKey, int level)
        {
			if (FastAccessData == null)
			{
				FastAccessData = new System.Collections.Generic.Dictionary <FastTokenKey, int> (3)
				{
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundListenerComponent", "lastPosition"), 1},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundListenerComponent", "lastRotation"), 2},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundListenerComponent", "ListenerPosition"), 3}
				};
			}
			
			int token;
			if (!FastAccessData.TryGetValue(fastTokenKey, out token))
			{
				token = Component.FastGetTokenInternal(fastTokenKey, level + 1);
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
