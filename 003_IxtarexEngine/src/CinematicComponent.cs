/*
 * Plays a keyframed cinematic on a game object by stepping a time value every frame and applying
 * it to each actor group. Play(string) picks the range (the whole cinematic or one named clip),
 * stores a Replay action for looping, notifies the playable components the tracks animate and
 * raises CinematicStart. OnUpdate then advances time by the world's frame delta until timeEnd,
 * applies the final frame, stops, and replays when Loop is set. Stop raises CinematicStop and
 * calls EndPlay on those components. On creation, and whenever Cinematic is replaced afterwards,
 * actor groups and tracks that fail to resolve against this object are pruned.
 */
#pragma warning disable
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using Ixtarex.Sequences;
    using Ixtarex.Templates;
    using Ixtarex.Util;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;

    [Scriptable, Component("Animation/Cinematic", false)]
    public class CinematicComponent : Component, IFastAccess
    {
        /// <summary>
        /// True between Play(string) and Stop; OnUpdate does nothing while it is false.
        /// </summary>
        private bool isPlaying;
        /// <summary>
        /// Repeats the last Play(string) request, the whole cinematic or the same clip, when a
        /// looping run ends.
        /// </summary>
        private Action Replay;
        /// <summary>
        /// Current playhead in seconds. Play(float) sets it and OnUpdate advances it.
        /// </summary>
        private float time;
        /// <summary>
        /// End of the running range, copied when play starts, so later TimeEnd edits do not change
        /// a run already going.
        /// </summary>
        private float timeEnd;
        private static Dictionary<FastTokenKey, int> fastTokens;

        [Browsable(false)]
        public Cinematic Cinematic
        {
            get
            {
                return this.cinematic;
            }
            set
            {
                this.cinematic = value;
                // Before creation the value is only stored and OnCreate prunes it later; a
                // replacement after creation is pruned at once.
                if (base.Created)
                {
                    this.PostResolveSourceNode();
                }
            }
        }


        [TemplateIgnore(true)]
        public float TimeBegin
        {
            get
            {
                return this.Cinematic.TimeBegin;
            }
            set
            {
                // Writes straight into the Cinematic's own TimeBegin field through NotifySet, so
                // the value lives in the Cinematic and is replaced along with it.
                this.NotifySet<float>(ref this.Cinematic.TimeBegin, value, "TimeBegin");
            }
        }

        [TemplateIgnore(true)]
        public float TimeEnd
        {
            get
            {
                return this.Cinematic.TimeEnd;
            }
            set
            {
                this.NotifySet<float>(ref this.Cinematic.TimeEnd, value, "TimeEnd");
            }
        }

        public float Time
        {
            get
            {
                return this.time;
            }
        }

        [TemplateIgnore(true)]
        public bool ShowTrajectories { get; set; } = true;

        public event EventHandler CinematicStart;
        public event EventHandler CinematicStop;

        public bool Loop { get; set; }

        public bool AutoPlay { get; set; }

        [Browsable(false)]
        public string Data { get; set; }
        /// <summary>
        /// Starts as an empty Cinematic so the time properties and pruning have an object to work
        /// on before anything is assigned.
        /// </summary>
        private Cinematic cinematic = new Cinematic();

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else
            {
                int num = token;
                // Tokens 1 to 5 write raw fields, and 6 and 7 replace the whole event delegate
                // along with all its subscribers. Tokens 9 to 15 go through the properties, so
                // token 9 runs the Cinematic setter's pruning.
                switch ((num - 1))
                {
                    case 0:
                        time = (float) value;
                        return;

                    case 1:
                        timeEnd = (float) value;
                        return;

                    case 2:
                        isPlaying = (bool) value;
                        return;

                    case 3:
                        Replay = (Action) value;
                        return;

                    case 4:
                        cinematic = (Cinematic) value;
                        return;

                    case 5:
                        CinematicStart = (EventHandler) value;
                        return;

                    case 6:
                        CinematicStop = (EventHandler) value;
                        return;

                    // Token 8 is the read-only Time; setting it is accepted and ignored.
                    case 7:
                        return;

                    case 8:
                        Cinematic = (Cinematic) value;
                        return;

                    case 9:
                        TimeBegin = (float) value;
                        return;

                    case 10:
                        TimeEnd = (float) value;
                        return;

                    case 11:
                        ShowTrajectories = (bool) value;
                        return;

                    case 12:
                        Loop = (bool) value;
                        return;

                    case 13:
                        AutoPlay = (bool) value;
                        return;

                    case 14:
                        Data = (string) value;
                        return;
                }
                throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level == 0)
            {
                int num = token;
                switch ((num - 1))
                {
                    case 0:
                        return time;

                    case 1:
                        return timeEnd;

                    case 2:
                        return isPlaying;

                    case 3:
                        return Replay;

                    case 4:
                        return cinematic;

                    case 5:
                        return CinematicStart;

                    case 6:
                        return CinematicStop;

                    case 7:
                        return Time;

                    case 8:
                        return Cinematic;

                    case 9:
                        return TimeBegin;

                    case 10:
                        return TimeEnd;

                    case 11:
                        return ShowTrajectories;

                    case 12:
                        return Loop;

                    case 13:
                        return AutoPlay;

                    case 14:
                        return Data;
                }
                throw new FastAccessException(token);
            }
            return base.GetFastValue(token, level - 1);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int FastTokenFactory_GetFieldToken(FastTokenKey fastTokenKey, int level)
        {
            // Synchronized locks on the type, so the 15-entry table is built once even under
            // concurrent first calls.
            if (fastTokens == null)
            {
                Dictionary<FastTokenKey, int> dictionary = new Dictionary<FastTokenKey, int>(15) {
                    { 
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "time"),
                        1
                    }
                };
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "timeEnd"), 2);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "isPlaying"), 3);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "Replay"), 4);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "cinematic"), 5);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "CinematicStart"), 6);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "CinematicStop"), 7);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "Time"), 8);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "Cinematic"), 9);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "TimeBegin"), 10);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "TimeEnd"), 11);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "ShowTrajectories"), 12);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "Loop"), 13);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "AutoPlay"), 14);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CinematicComponent", "Data"), 15);
                fastTokens = dictionary;
            }
            int num = 0;
            if (fastTokens.TryGetValue(fastTokenKey, out num))
            {
                // Found tokens carry the level from bit 24 up; Data at level 1 gives 15 | 1 << 24.
                num |= level << 0x18;
            }
            else
            {
                // Names not declared here fall through to Component at the next level.
                num = Component.FastTokenFactory_GetFieldToken(fastTokenKey, level + 1);
            }
            return num;
        }


        public CinematicComponent()
        {
        }

        protected override void OnCreate()
        {
            // Prunes the assigned cinematic against this GameObject before Owner is set.
            this.PostResolveSourceNode();
            this.Cinematic.Owner = this;
        }

        /// <summary>
        /// Keeps the actor groups whose ResolveGameObject against this GameObject returns true.
        /// Inside each kept group, it keeps only the tracks whose CreatePropertyReferences returns
        /// true.
        /// </summary>
        private void PostResolveSourceNode()
        {
            // The Where is lazy: ResolveGameObject runs for each group once when ForEach walks it,
            // and again when ToList walks it below.
            IEnumerable<ActorGroup> enumerable = Enumerable.Where<ActorGroup>(Cinematic.ActorGroups, x => x.ResolveGameObject(base.GameObject));
            Enumerable.Except<ActorGroup>(Cinematic.ActorGroups, enumerable);
            enumerable.ForEach(delegate (ActorGroup ag) {
                // Tracks are copied to a list before Clear, because a lazy Where over ag.Tracks
                // would otherwise read the list after it has been emptied.
                List<Track> list = Enumerable.ToList<Track>(Enumerable.Where<Track>(ag.Tracks, delegate (Track x) {
                    return x.CreatePropertyReferences();
                }));
                ag.Tracks.Clear();
                ag.Tracks.AddRange(list);
            });
            // Replaces the group list with only the groups that resolved.
            this.Cinematic.ActorGroups = Enumerable.ToList<ActorGroup>(enumerable);
        }

        public override void OnStart()
        {
            // BeginPlay runs at start whether or not AutoPlay is set; with AutoPlay, Play runs it
            // a second time.
            this.BeginPlay();
            if (this.AutoPlay)
            {
                this.Play(null);
            }
        }

        public override void OnUpdate()
        {
            if (this.isPlaying)
            {
                // The pose at the current time is applied before time advances, so the first frame
                // shows the start. With begin 0, end 1 and a 0.4 s delta, frames apply 0, 0.4 and
                // 0.8; at 1.2 the else branch applies 1 and stops.
                if (this.time < this.timeEnd)
                {
                    this.Play(this.time);
                    this.time += this.World.DeltaTime.Seconds;
                }
                else
                {
                    // Applies the exact end pose, since time may have overshot timeEnd, then stops
                    // without skipping and restarts through Replay when Loop is set.
                    this.Play(this.timeEnd);
                    this.Stop(false);
                    if (this.Loop)
                    {
                        this.Replay();
                    }
                }
            }
        }

        [Scriptable]
        public void Play(string clipName = null)
        {
            this.isPlaying = true;
            // A null name plays the whole cinematic from TimeBegin to TimeEnd and loops the same
            // way.
            if (clipName == null)
            {
                this.time = this.TimeBegin;
                this.timeEnd = this.TimeEnd;
                this.Replay = () => {
                    this.Play((string)null);
                };
            }
            else
            {
                // A named clip uses the first clip with that exact name, and its begin and end
                // bound the run.
                Clip clip = cinematic.Clips.Find(c => c.Name == clipName);
                this.time = clip.TimeBegin;
                this.timeEnd = clip.TimeEnd;
                // Captures clipName so a loop restarts the same clip.
                this.Replay = () => { this.Play(clipName); };
            }
            this.BeginPlay();
            EventHandler cinematicStart = this.CinematicStart;
            if (cinematicStart != null)
            {
                cinematicStart(this, EventArgs.Empty);
            }
        }

        private void BeginPlay()
        {
            // Only components that are both active in the world and the instance behind at least
            // one track get BeginPlay. Intersect yields each one once, even when several tracks
            // target it.
            IEnumerable<ICinematicPlayable> enumerable = this.World.EnumerateActiveComponents<ICinematicPlayable>();
            
            IEnumerable<ICinematicPlayable> enumerable2 = Enumerable.Select<Track, ICinematicPlayable>(Enumerable.Where<Track>(this.Cinematic.AllTracks, t => (t.Property.Instance as ICinematicPlayable) != null), t => t.Property.Instance as ICinematicPlayable);
            Enumerable.Intersect<ICinematicPlayable>(enumerable, enumerable2).ForEach<ICinematicPlayable>(playable => { playable.BeginPlay(); });
        }

        private void EndPlay()
        {
            // Same selection as BeginPlay: active components targeted by a track, each once, now
            // get EndPlay.
            IEnumerable<ICinematicPlayable> enumerable = this.World.EnumerateActiveComponents<ICinematicPlayable>();
            
            IEnumerable<ICinematicPlayable> enumerable2 = Enumerable.Select<Track, ICinematicPlayable>(Enumerable.Where<Track>(this.Cinematic.AllTracks, t => (t.Property.Instance as ICinematicPlayable) != null), t => t.Property.Instance as ICinematicPlayable);
            Enumerable.Intersect<ICinematicPlayable>(enumerable, enumerable2).ForEach<ICinematicPlayable>(playable => { playable.EndPlay(); });
        }

        [Scriptable]
        public void Stop(bool skipToEndOfClip = false)
        {
            // Clearing isPlaying first stops OnUpdate stepping. EndPlay runs before the optional
            // jump to timeEnd and before CinematicStop is raised.
            this.isPlaying = false;
            this.EndPlay();
            if (skipToEndOfClip)
            {
                this.Play(this.timeEnd);
            }
            EventHandler cinematicStop = this.CinematicStop;
            if (cinematicStop != null)
            {
                cinematicStop(this, EventArgs.Empty);
            }
        }

        public void Play(float time)
        {
            // Seeks every actor group to the given time and stores it as the playhead, without
            // changing isPlaying.
            this.time = time;
            foreach (ActorGroup group in this.Cinematic.ActorGroups)
            {
                group.Play(time);
            }
        }
    }
}
