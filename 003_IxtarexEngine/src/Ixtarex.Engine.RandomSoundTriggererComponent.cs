using Ixtarex;
using Ixtarex.Aspects;
using Ixtarex.Templates;
using Ixtarex.Util;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Generic sound triggerer with list of sound to triggerer and delay time. Plays a random sound from the list, optionally avoiding repeating the same sounds
    /// </summary>
    [Component("Audio/Random sound triggerer", false)]
    [KeepInHeadlessModeAttribute(false)]
    public class RandomSoundTriggererComponent : Component, IFastAccess
    {
        /// <summary>
        /// Description of the triggerer sounds
        /// </summary>
        public class SoundToTrigger
        {
            /// <summary>
            /// A new entry starts with weight 1, so a sound added without setting a weight still
            /// has a chance of being picked.
            /// </summary>
            public SoundToTrigger()
            {
                ProbabilityWeight = 1;
            }

            /// <summary>
            /// Sound label
            /// </summary>
            [Ixtarex.Util.Sound]
            public string Label { get; set; }

            /// <summary>
            /// Minimum distance in wich the sound is triggered
            /// </summary>
            public float DistanceMin { get; set; }

            /// <summary>
            /// Max distance 
            /// </summary>
            public float DistanceMax { get; set; }

            /// <summary>
            /// Weights paramter for weighted probability of the sound
            /// </summary>
            public int ProbabilityWeight { get; set; }
        }

        /// <summary>
        /// The game object from which take the position
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [TemplateIgnore(true)]
        public GameObject FollowGameObject { get; set; }

        /// <summary>
        /// Radius in which the triggerer starts playing
        /// </summary>
        [Radius]
        public float Radius { get; set; }

        /// <summary>
        /// Delay, in seconds, between two triggered sounds
        /// </summary>
        public float DelayMin { get; set; }
        /// <summary>
        /// Delay, in seconds, between two triggered sounds
        /// </summary>
        public float DelayMax { get; set; }
        /// <summary>
        /// Number of sounds played before this sound can be played agian
        /// </summary>
        public int NoRepeatCount { get; set; }
        /// <summary>
        /// List of sounds to play
        /// </summary>
        public List<SoundToTrigger> Sounds { get; set; }

        /// <summary>
        /// Squared radius, cached in OnStart so the per-frame test can compare squared distances;
        /// changing Radius after start has no effect until the next start.
        /// </summary>
        private float radiusSQ;
        private bool isInsideRadius;
        private Random rand = new Random();

        private float waitingTime;
        private bool waiting;

        /// <summary>
        /// Sounds played most recently, oldest first; while a sound sits here it cannot be picked.
        /// </summary>
        private Queue<SoundToTrigger> noRepeatSounds;
        /// <summary>
        /// Sounds that may be picked next; together with noRepeatSounds it always holds every entry
        /// of Sounds taken at start.
        /// </summary>
        private List<SoundToTrigger> readyToPlaySounds;


        public RandomSoundTriggererComponent()
            : base()
        {
            Sounds = new List<SoundToTrigger>();
        }

        /// <summary>
        /// Seeds the play lists from Sounds and clamps the settings. Sounds added to the list after
        /// this point are never picked.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            FollowGameObject = GameObject;
            radiusSQ = Radius * Radius;
            isInsideRadius = false;
            waiting = false;
            noRepeatSounds = new Queue<SoundToTrigger>();
            readyToPlaySounds = new List<SoundToTrigger>();
            readyToPlaySounds.AddRange(Sounds);

            // A reversed delay range collapses to DelayMax, because Random.Next throws when its
            // lower bound is above its upper bound.
            if (DelayMax < DelayMin) DelayMin = DelayMax;
            // At least one sound must stay pickable. With 3 sounds and NoRepeatCount 5 it becomes
            // 2. With an empty list it becomes -1, which turns the no-repeat logic off.
            if (NoRepeatCount >= Sounds.Count) NoRepeatCount = Sounds.Count - 1;
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            // Forces the next update to treat the listener as newly entering, so a sound is
            // scheduled again after reactivation.
            isInsideRadius = false;
        }

        public override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Entering the radius starts a countdown rather than playing at once. Leaving the radius
        /// cancels the countdown, but a sound already playing is left to finish.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            //test if inside of outside the radius
            if (World.CurrentSoundListener != null && Vector3.DistanceSq(World.CurrentSoundListener.ListenerPosition, FollowGameObject.WorldPosition) < radiusSQ)
            {
                //if just gone inside the radius, play the first sound
                if (!isInsideRadius)
                {
                    isInsideRadius = true;
                    PlayNext();
                }
            }
            else
            {
                //if just gone outside the radius, stop the waiting
                if (isInsideRadius)
                {
                    isInsideRadius = false;
                    waiting = false;
                }
            }

            //if we where waiting, update the wainting time and play the next sound when the time expire
            if (waiting)
            {
                // waitingTime holds milliseconds; the frame's whole duration in milliseconds is
                // subtracted.
                waitingTime -= World.DeltaTime.Milliseconds;
                if (waitingTime < 0)
                    Play();
            }
        }
        
        /// <summary>
        /// Schedules the next sound only while the listener is inside the radius. Outside, the
        /// chain stops until the next entry.
        /// </summary>
        private void PlayNext()
        {
            if (isInsideRadius)
            {
                // The delay is in milliseconds. DelayMin 1.5 and DelayMax 3 give a value from 1500
                // to 2999; the upper bound of Random.Next is excluded.
                waitingTime = rand.Next((int)(DelayMin * 1000), (int)(DelayMax * 1000));
                waiting = true;
            }
        }

        /// <summary>
        /// Weighted pick: with weights 1, 3 and 1 (total 5), a roll of 0 picks the first sound, 1
        /// to 3 pick the second, and 4 picks the third.
        /// </summary>
        private void Play()
        {
            //Gets the total weighted probability
            var totalWeight = 0;
            foreach (var s in readyToPlaySounds)
            {
                totalWeight += s.ProbabilityWeight;
            }

            //Gets a random point in the total weighted probability
            var rinw = rand.Next(0, totalWeight);

            //Gets the sound
            var currentAccumWeight = 0;
            SoundToTrigger soundToPlay = null;
            foreach (var s in readyToPlaySounds)
            {
                currentAccumWeight += s.ProbabilityWeight;
                if (rinw < currentAccumWeight)
                {
                    soundToPlay = s;
                    break;
                }
            }
            // With every weight zero (or no sound) there is nothing to pick: the chain stops.
            if (soundToPlay == null)
            {
                waiting = false;
                return;
            }

            //If "no repeat" is set, update the queue
            if (NoRepeatCount > 0)
            {
                // Moves the picked sound into the recent queue and releases the oldest ones, so
                // the recent queue never holds more than NoRepeatCount entries.
                readyToPlaySounds.Remove(soundToPlay);
                noRepeatSounds.Enqueue(soundToPlay);

                while (noRepeatSounds.Count > NoRepeatCount)
                {
                    readyToPlaySounds.Add(noRepeatSounds.Dequeue());
                }
            }

            
            //Computes the sound position randomly around the gameactor
            var angle = (((double)rand.Next(0, 360)) / 360) * 2 * Math.PI;
            // A reversed distance range is written back into the shared entry, because Random.Next
            // throws when its lower bound is above its upper bound.
            if (soundToPlay.DistanceMin > soundToPlay.DistanceMax)
                soundToPlay.DistanceMin = soundToPlay.DistanceMax;
            // Distance is drawn in millimetres and converted to metres, so DistanceMin 2 and
            // DistanceMax 5 give 2.000 up to 4.999.
            var dist = (float)rand.Next((int)(soundToPlay.DistanceMin * 1000), (int)(soundToPlay.DistanceMax * 1000)) / 1000f;
            // Placed on a horizontal circle around the object; the Y offset is always 0.
            Vector3 soundPos = new Vector3(dist * (float)Math.Cos(angle), 0, dist * (float)Math.Sin(angle)) + FollowGameObject.WorldPosition;


            //Play the sound and register to his disposed event
            var e = World.Audio.PlaySound(FollowGameObject, soundToPlay.Label, soundPos);
            // While a sound plays, waiting stays off. The next delay is scheduled only when the
            // emitter is disposed.
            if (e != null)
            {
                waiting = false;
                e.Disposed += Emitter_Disposed;
            }
            else
            {
                // If the sound could not be played, a new delay is drawn, so the chain keeps going
                // instead of stopping.
                PlayNext();
            }
        }

        void Emitter_Disposed()
        {
            PlayNext();
        }

        /// <summary>
        /// Level 0 addresses this class's fields; a higher level is passed on to the base class
        /// with one level removed.
        /// </summary>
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
                rand = (Random)value;
                break;
            case 2:
                radiusSQ = (float)value;
                break;
            case 3:
                isInsideRadius = (bool)value;
                break;
            case 4:
                waitingTime = (float)value;
                break;
            case 5:
                waiting = (bool)value;
                break;
            case 6:
                noRepeatSounds = (Queue<RandomSoundTriggererComponent.SoundToTrigger>)value;
                break;
            case 7:
                readyToPlaySounds = (List<RandomSoundTriggererComponent.SoundToTrigger>)value;
                break;
            case 8:
                FollowGameObject = (GameObject)value;
                break;
            case 9:
                Radius = (float)value;
                break;
            case 10:
                DelayMin = (float)value;
                break;
            case 11:
                DelayMax = (float)value;
                break;
            case 12:
                NoRepeatCount = (int)value;
                break;
            case 13:
                Sounds = (List<RandomSoundTriggererComponent.SoundToTrigger>)value;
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
                return rand;
            case 2:
                return radiusSQ;
            case 3:
                return isInsideRadius;
            case 4:
                return waitingTime;
            case 5:
                return waiting;
            case 6:
                return noRepeatSounds;
            case 7:
                return readyToPlaySounds;
            case 8:
                return FollowGameObject;
            case 9:
                return Radius;
            case 10:
                return DelayMin;
            case 11:
                return DelayMax;
            case 12:
                return NoRepeatCount;
            case 13:
                return Sounds;
            default:
                throw new FastAccessException(token);
            }
        }
        
        #region fastaccess
        
        private static Dictionary<FastTokenKey, int> fastTokens = null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetRandomSoundTriggererFastToken(FastTokenKey fastTokenKey, int level)
        {
            // The table is built once on first use. The Synchronized attribute keeps two threads
            // from building it at the same time.
            if (fastTokens == null) 
            {
                fastTokens = new Dictionary<FastTokenKey, int>(13)
                {                                                                           // RandomSoundTriggererComponent
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "rand"), 1 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "radiusSQ"), 2 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "isInsideRadius"), 3 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "waitingTime"), 4 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "waiting"), 5 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "noRepeatSounds"), 6 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "readyToPlaySounds"), 7 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "FollowGameObject"), 8 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "Radius"), 9 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "DelayMin"), 10 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "DelayMax"), 11 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "NoRepeatCount"), 12 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.RandomSoundTriggererComponent", "Sounds"), 13 }, 
                };
            }
            int token;
            if(!fastTokens.TryGetValue(fastTokenKey, out token))
            {
                // A name this class does not own is looked up in Component, one level deeper.
                return Component.GetComponentFastToken(fastTokenKey, level + 1);
            }
            else
            {
                // The inheritance level goes in the bits from 24 upward: token 3 at level 1
                // becomes 0x1000003.
                token |= (level << 24);
            }
            return token;
        }
        #endregion
        
    }
}
