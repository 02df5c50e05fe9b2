/*
 * Plays the Music sound on the owning GameObject from OnStart until OnStop. OnStart creates,
 * subscribes to and plays an emitter. The state handler and OnStop both unsubscribe and clear
 * musicEmitter, so whichever runs first leaves nothing for the other to act on. The fast-access
 * members read and write fields by integer token and hand any nonzero level to the base class.
 */
using System.Runtime.CompilerServices;
using Ixtarex.Aspects;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode(false)]
    [Component("Audio/Music", false)]
    public class MusicComponent : Component, IFastAccess
    {
        private string music;
        /// <summary>
        /// Null before OnStart, when Music is empty, when creation returned null, or once the
        /// emitter reached Initialized or Stopped.
        /// </summary>
        private SoundEmitter musicEmitter;
        private static System.Collections.Generic.Dictionary<FastTokenKey, int> FastAccessData;

        [Sound]
        public string Music
        {
            get
            {
                return this.music;
            }
            set
            {
                this.music = value;
            }
        }

        public override void OnStart()
        {
            base.OnStart();

            if (!string.IsNullOrEmpty(this.Music))
            {
                // These arguments follow SoundManagerComponent.CreateEmitter's parameter order:
                // zero offset, default distances (-1), dispose on stop, follow the GameObject, no
                // precise delay, asynchronous creation, and keepOnLoad true.
                this.musicEmitter = this.World.Audio.CreateEmitter(this.GameObject, this.Music,
                                                                   Vector3.Zero, -1, -1, true, true, -1, true, true);

                if (this.musicEmitter != null)
                {
                    this.musicEmitter.StateChanged += this.MusicEmitter_StateChanged;
                    this.musicEmitter.Play();
                }
            }
        }

        private void MusicEmitter_StateChanged(object sender, SoundEmitter.SoundEmitterStateChangeEventArgs e)
        {
            // Either state means the emitter is no longer playing, so the handler detaches itself
            // and OnStop later skips Stop.
            if (e.State == SoundEmitter.SoundEmitterStateType.Initialized || e.State == SoundEmitter.SoundEmitterStateType.Stopped)
            {
                this.musicEmitter.StateChanged -= this.MusicEmitter_StateChanged;
                this.musicEmitter = null;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            if (this.musicEmitter != null)
            {
                // The handler is removed first, so a StateChanged raised by Stop no longer reaches
                // this component.
                this.musicEmitter.StateChanged -= this.MusicEmitter_StateChanged;
                this.musicEmitter.Stop();
                this.musicEmitter = null;
            }
        }

        #region Fast Access
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                // Level 0 means a member of this class; any other level belongs to a base class
                // and is passed on one step down.
                base.SetFastValueInternal(token, --level, value);
                return;
            }
            switch (token)
			{
				case 1:
				{
					this.music = (string)value;
					break;
				}
				case 2:
				{
					this.musicEmitter = (SoundEmitter)value;
					break;
				}
				case 3:
				{
					this.Music = (string)value;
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
					return this.music;
				}
				case 2:
				{
					return this.musicEmitter;
				}
				case 3:
				{
					return this.Music;
				}
			}
			throw new FastAccessException(token);
        }
		
		/// <summary>
		/// On a static method, Synchronized locks on the type, so concurrent first calls build the
		/// table only once. A match returns its token with the level in bits 24 and up. For
		/// example, Music at level 1 gives 3 | (1 &lt;&lt; 24) = 16777219. A name not in the table
		/// is looked up in Component with level + 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		static new protected int FastGetTokenInternal(FastTokenKey fastTokenKey, int level)
        {
			if (FastAccessData == null)
			{
				FastAccessData = new System.Collections.Generic.Dictionary <FastTokenKey, int> (3)
				{
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MusicComponent", "music"), 1},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MusicComponent", "musicEmitter"), 2},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MusicComponent", "Music"), 3}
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
