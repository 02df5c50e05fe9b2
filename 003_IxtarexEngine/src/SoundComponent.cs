/*
 * Plays the Sound label while the current sound listener is close enough, and stops it when the
 * listener leaves. OnStart creates and immediately disposes a temporary emitter only to learn
 * whether the sound is 3D and how far it carries, and stores the squared range. OnUpdate compares
 * the listener distance against that range each frame. isInsideRadius records the last decision,
 * so PlaySound and StopSound run only when it changes. The emitter field is cleared by StopSound
 * or by the emitter's Disposed event, and volume is kept so later emitters start at the level last
 * given to SetVolume.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Ixtarex.Aspects;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Audio/Sound", false)]
    [KeepInHeadlessMode(false)]
    public class SoundComponent : Component, IFastAccess
    {
        private bool is3d;
        /// <summary>
        /// Squared maximum distance of a 3D sound; -1 until OnStart finds a 3D sound, and unused
        /// for 2D sounds.
        /// </summary>
        private float radiusSQ;
        /// <summary>
        /// True while a sound started by PlaySound is meant to be playing; it gates the transitions
        /// in OnUpdate.
        /// </summary>
        private bool isInsideRadius;
        private SoundEmitter emitter;
        private float volume;
        private static System.Collections.Generic.Dictionary<FastTokenKey, int> FastAccessData;

        #region Properties
        /// <summary>
        /// Vox label of the sound to play.
        /// </summary>
        [Sound]
        public string Sound { get; set; }

        /// <summary>
        /// How long to fade in the sound when starting to play it.
        /// If started from volume 0, it will linearly interpolate
        /// to the current sound volume in the said amount of time.
        /// </summary>
        public float FadeIn { get; set; }

        /// <summary>
        /// How long to fade out the sound when stopping to play it.
        /// If the sound is in the process of fading in when it is stopped,
        /// it will stop at its current volume.
        /// </summary>
        public float FadeOut { get; set; }

        /// <summary>
        /// Game object to follow.
        /// Defaults to the game object the component is attached on.
        /// </summary>
        [Browsable(false), TemplateIgnore(true)]
        public GameObject FollowGameObject { get; set; }
        #endregion // Properties

        #region Events
        public override void OnDeactivate()
        {
            base.OnDeactivate();
            this.StopSound();
            // Resetting the flag makes the first update after reactivation start the sound again
            // if the listener is in range.
            this.isInsideRadius = false;
        }

        public override void OnActivate()
        {
            base.OnActivate();
            // Any SetVolume made earlier is discarded on each activation.
            this.volume = 1;
        }

        public override void OnStart()
        {
            base.OnStart();
            // Every start resets the followed object to the owner, overwriting any value set
            // beforehand.
            this.FollowGameObject = this.GameObject;

            // Get max distance.
            this.isInsideRadius = false;
            this.radiusSQ       = -1;
            this.emitter        = null;
            if (!string.IsNullOrEmpty(this.Sound))
            {
                SoundEmitter.EmitterCreationToken creationToken = SoundEmitter.GetEmitterCreationToken();
                // This emitter is never played; it exists to read Is3D and MaxDistance and is
                // disposed right after.
                SoundEmitter emitter = new SoundEmitter(this.World, creationToken,
                                                        this.Sound, this.GameObject.WorldPosition,
                                                        -1, -1, -1, true);

                this.is3d = emitter.Is3D;
                if (this.is3d)
                {
                    float maxDistance = emitter.MaxDistance;
                    // Squaring once here lets OnUpdate compare squared distances without a square
                    // root. For example, MaxDistance 20 gives 400; a listener 15 away (225) is
                    // inside, and one 25 away (625) is outside.
                    this.radiusSQ = maxDistance * maxDistance;
                }
                emitter.Dispose();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            this.StopSound();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (this.World.CurrentSoundListener != null)
            {
                // Is listener inside radius?
                if (!this.is3d || Vector3.DistanceSq(this.World.CurrentSoundListener.ListenerPosition, this.FollowGameObject.WorldPosition) < this.radiusSQ)
                {
                    // Only the outside-to-inside transition starts a sound; staying inside does
                    // not create another emitter each frame.
                    if (!this.isInsideRadius)
                    {
                        this.PlaySound();
                        this.isInsideRadius = true;
                    }
                }
                else
                {
                    if (this.isInsideRadius)
                    {
                        this.StopSound();
                        this.isInsideRadius = false;
                    }
                }
            }
            else
            {
                // No sound listener, sound must be stopped if any sound is playing.
                if (this.isInsideRadius)
                {
                    // Without a listener, a playing sound is stopped, and it restarts once a
                    // listener exists and is in range.
                    this.StopSound();
                    this.isInsideRadius = false;
                }
            }
        }

        private void PlaySound()
        {
            // The followed GameObject is what is attached to the sound.
            this.emitter = this.World.Audio.CreateEmitter(this.FollowGameObject, this.Sound, new Vector3(0.0f, 0.0f, 0.0f), -1, -1, true);
            if (this.emitter != null)
            {
                // The stored volume is applied before Play, so the fade-in runs toward it.
                this.emitter.SetVolume(this.volume);
                this.emitter.Play(this.FadeIn);
                // If the emitter disposes itself, the handler clears the field so StopSound and
                // SetVolume skip it.
                this.emitter.Disposed += this.Emitter_Disposed;
            }
        }

        private void Emitter_Disposed()
        {
            if (this.emitter != null)
            {
                this.emitter.Disposed -= this.Emitter_Disposed;
                this.emitter = null;
            }
        }

        private void StopSound()
        {
            if (this.emitter != null)
            {
                // The emitter fades out over FadeOut on its own; the component stops tracking it
                // at once, so a later PlaySound creates a fresh emitter.
                this.emitter.Stop(this.FadeOut);
                this.emitter.Disposed -= this.Emitter_Disposed;
                this.emitter = null;
            }
        }
        #endregion // Events

        public void SetVolume(float volume)
        {
            // Stored even with no emitter, so the next PlaySound starts at this volume.
            this.volume = volume;
            if (this.emitter != null)
            {
                this.emitter.SetVolume(volume);
            }
        }

        #region Fast Access
        /// <summary>
        /// Tokens 6 to 9 go through the properties, and tokens 1 to 5 write the private fields
        /// directly. A nonzero level is passed to the base class one step lower.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValueInternal(token, --level, value);
                return;
            }
            switch (token)
			{
				case 1:
				{
					this.is3d = (bool)value;
					break;
				}
				case 2:
				{
					this.radiusSQ = (float)value;
					break;
				}
				case 3:
				{
					this.isInsideRadius = (bool)value;
					break;
				}
				case 4:
				{
					this.emitter = (SoundEmitter)value;
					break;
				}
				case 5:
				{
					this.volume = (float)value;
					break;
				}
				case 6:
				{
					this.Sound = (string)value;
					break;
				}
				case 7:
				{
					this.FadeIn = (float)value;
					break;
				}
				case 8:
				{
					this.FadeOut = (float)value;
					break;
				}
				case 9:
				{
					this.FollowGameObject = (GameObject)value;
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
					return this.is3d;
				}
				case 2:
				{
					return this.radiusSQ;
				}
				case 3:
				{
					return this.isInsideRadius;
				}
				case 4:
				{
					return this.emitter;
				}
				case 5:
				{
					return this.volume;
				}
				case 6:
				{
					return this.Sound;
				}
				case 7:
				{
					return this.FadeIn;
				}
				case 8:
				{
					return this.FadeOut;
				}
				case 9:
				{
					return this.FollowGameObject;
				}
			}
			throw new FastAccessException(token);
        }
		
		/// <summary>
		/// The table is built once under the type lock. A match carries the level in bits 24 and
		/// up; a name not found here is looked up in Component at level + 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		static new protected int FastGetTokenInternal(FastTokenKey fastTokenKey, int level)
        {
			if (FastAccessData == null)
			{
				FastAccessData = new System.Collections.Generic.Dictionary <FastTokenKey, int> (9)
				{
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "is3d"), 1},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "radiusSQ"), 2},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "isInsideRadius"), 3},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "emitter"), 4},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "volume"), 5},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "Sound"), 6},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "FadeIn"), 7},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "FadeOut"), 8},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundComponent", "FollowGameObject"), 9}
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
