/*
 * Plays one named sound for a game object through the world's audio system. It creates a sound
 * emitter on demand and remembers the volume, so any new emitter starts at that level. Both the
 * Sound setter and PlayAt create an emitter, aimed at Target when that is set and at the owning
 * object otherwise. Stop and a change of sound drop the emitter, so the next request makes a fresh
 * one. A token table and two switch methods give indexed get and set access to the members,
 * passing unknown names and deeper levels on to Component.
 */
#pragma warning disable
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using Ixtarex.Templates;
    using Ixtarex.Util;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    [KeepInHeadlessMode(false)]
    public class AudioComponent : Ixtarex.Engine.Component, Ixtarex.Aspects.IFastAccess
    {
        /// <summary>
        /// Live emitter for the current sound. It is null when nothing is playing or when
        /// World.Audio was null at creation, so every path that starts or adjusts a sound checks it
        /// first.
        /// </summary>
        private Ixtarex.Engine.SoundEmitter emitter;
        private string soundId;
        private float volume = 1f;
        /// <summary>
        /// Maps each member name of this class to its access token. It is built on the first lookup
        /// and shared by all instances.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokens;

        public void Stop()
        {
            // Stops the sound and forgets the emitter, so the next PlayAt or Sound assignment
            // starts a new emitter rather than resuming this one.
            if (this.emitter != null)
            {
                this.emitter.Stop(0f);
                this.emitter = null;
            }
        }

        public void PlayAt(float time)
        {
            // Creates an emitter lazily only when none exists and a sound id is set; with no id,
            // or with no audio system, the seek below is skipped.
            if (this.emitter == null && !string.IsNullOrEmpty(this.soundId))
            {
                // Target overrides where the sound plays; without it the sound follows the
                // component's own GameObject.
                this.emitter = this.World.Audio?.PlaySound(this.Target ?? this.GameObject, this.soundId);
                this.emitter?.SetVolume(this.volume, 0f);
            }
            if (this.emitter != null)
            {
                this.emitter.PlayAt(time);
            }
        }

        [Sound, TemplateIgnore(true)]
        public string Sound
        {
            get
            {
                return this.soundId;
            }
            set
            {
                if (this.emitter != null)
                {
                    // Assigning the id that is already playing restarts that emitter in place
                    // instead of rebuilding it.
                    if (this.soundId == value)
                    {
                        this.emitter.Play();
                        return;
                    }
                    // A different id stops and discards the old emitter before the new one is
                    // made.
                    this.emitter.Stop(-1f);
                    this.emitter = null;
                }
                this.soundId = value;
                // Null or empty clears the sound: the old emitter is gone and none is created.
                if (!string.IsNullOrEmpty(this.soundId))
                {
                    this.emitter = this.World.Audio?.PlaySound(this.Target ?? this.GameObject, this.soundId);
                    this.emitter?.SetVolume(this.volume, 0f);
                }
            }
        }

        [TemplateIgnore(true)]
        public float Volume
        {
            get
            {
                return this.volume;
            }
            set
            {
                // The stored volume is kept even with no emitter; a new emitter starts at it.
                this.volume = value;
                if (this.emitter != null)
                {
                    this.emitter.SetVolume(this.volume, 0f);
                }
            }
        }

        public Ixtarex.Engine.GameObject Target { get; set; }

        void Ixtarex.Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            // Level 0 addresses this class; any other level is handed to the base class with one
            // less, so each class in the chain strips one level.
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else
            {
                int num = token;
                // Tokens start at 1, so token 1 hits case 0. Tokens 1 to 3 write the raw fields
                // with no side effect, while 4 and 5 go through the Sound and Volume setters and
                // so start, stop or adjust the emitter.
                switch ((num - 1))
                {
                    case 0:
                        this.emitter = (Ixtarex.Engine.SoundEmitter) value;
                        return;

                    case 1:
                        this.soundId = (string) value;
                        return;

                    case 2:
                        this.volume = (float) value;
                        return;

                    case 3:
                        this.Sound = (string) value;
                        return;

                    case 4:
                        this.Volume = (float) value;
                        return;

                    case 5:
                        this.Target = (Ixtarex.Engine.GameObject) value;
                        return;
                }
                // A token outside 1 to 6 at level 0 is not a member of this class.
                throw new FastAccessException(token);
            }
        }

        object Ixtarex.Aspects.IFastAccess.GetFastValue(int token, int level)
        {
            if (level == 0)
            {
                int num = token;
                switch ((num - 1))
                {
                    case 0:
                        return this.emitter;

                    case 1:
                        return this.soundId;

                    case 2:
                        return this.volume;

                    case 3:
                        return this.Sound;

                    case 4:
                        return this.Volume;

                    case 5:
                        return this.Target;
                }
                throw new FastAccessException(token);
            }
            return base.GetFastValue(token, level - 1);
        }
        
        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent first calls build the
        /// table only once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int FastTokenFactory_GetFieldToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                Dictionary<FastTokenKey, int> dictionary = new Dictionary<FastTokenKey, int>(6) {
                    { 
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AudioComponent", "emitter"),
                        1
                    }
                };
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AudioComponent", "soundId"), 2);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AudioComponent", "volume"), 3);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AudioComponent", "Sound"), 4);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AudioComponent", "Volume"), 5);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AudioComponent", "Target"), 6);
                fastTokens = dictionary;
            }
            int num = 0;
            if (fastTokens.TryGetValue(fastTokenKey, out num))
            {
                // A token found here carries the level in the bits from 24 upward. Volume found at
                // level 0 gives 5, while the same entry reached from a subclass at level 1 gives 5
                // | 1 << 24 = 16777221.
                num |= level << 0x18;
            }
            else
            {
                // Names not declared here are looked up in Component with the level raised by one,
                // counting how many classes up the member lives.
                num = Component.FastTokenFactory_GetFieldToken(fastTokenKey, level + 1);
            }
            return num;
        }
    }
}
