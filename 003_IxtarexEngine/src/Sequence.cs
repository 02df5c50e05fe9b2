/*
 * Loads a sequence script from XML, binds it to a sequence host and a state machine, and advances
 * both every frame for one game object. Start or activation runs Load, which gates and reads the
 * file, builds a fresh host and starts the state machine. Breakpoints from the sequence's debug
 * context pause the world, and continue or step resume it. Scripts resolve components on game
 * objects by their full type name. A separate cache component, one per World and held in a static
 * map, shares parsed XML documents until the scene stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using Ixtarex.Util;
using Ixtarex.Templates;
using Ixtarex.Sequences;

#pragma warning disable 67 // disabled 'event never used'

namespace Ixtarex.Engine
{
    [Scriptable]
    [Component("Scripting/Sequence", false)]
    public class SequenceComponent : Component, IScriptComponent, IDisposable
    {
        /// <summary>
        /// A null path skips loading entirely. The path is relative to the game's data path and is
        /// only made absolute when handed to the loader.
        /// </summary>
        [FileName("Sequence", "*.seq")]
        public virtual string SequencePath { get; set; } = null;
        /// <summary>
        /// When false, a headless world never loads the sequence.
        /// </summary>
        public bool KeepInHeadless { get; set; } = true;
        /// <summary>
        /// When true, a connected client that is not the server skips loading.
        /// </summary>
        public bool KeepOnServerOnly { get; set; }

        [Browsable(false)]
        [Scriptable]
        public int stateNum { get; set; }

        /// <summary>
        /// Reset to zero on each state entry and increased by the frame delta in OnUpdate, so it
        /// holds the seconds spent in the current state.
        /// </summary>
        [Scriptable] [TemplateIgnore(true), Browsable(false)]
        public float StateTime { get; private set; }

        /// <summary>
        /// Drawn once per state entry from the integers 0 to 99, then kept until the next state
        /// entry.
        /// </summary>
        [TemplateIgnore(true), Browsable(false)]
        [Scriptable]
        public float StateRandomNumber { get; private set; }

        /// <summary>
        /// Gives a new integer from 0 to 99 on every read, returned as a float.
        /// </summary>
        [TemplateIgnore(true), Browsable(false)]
        [Scriptable]
        public float RandomNumber { get { return random.Next(0, 100); } }

        /// <summary>
        /// Maps a draw in [0, 1) linearly onto the range. For example, min 2, max 6 and a draw of
        /// 0.25 give 2 + 0.25 * 4 = 3; max itself is never returned.
        /// </summary>
        [Scriptable]
        public float NextFloatInRange(float min, float max)
        {
            float NextRandomNumber = (float)random.NextDouble();
            return min + NextRandomNumber * (max - min);
        }

        /// <summary>
        /// Runs once per type and points the sequence profiler's native event creation at the
        /// engine profiler; push and pop are no-ops.
        /// </summary>
        static SequenceComponent()
        {
            Ixtarex.Sequences.Profiler.CreateNativeStringCallback = delegate (string eventName)
            {
                return Profiler.CreateNativeProfilerEvent(eventName);
            };

            Ixtarex.Sequences.Profiler.PushEventManagedStringCallback = delegate (string eventName)
            {
            };

            Ixtarex.Sequences.Profiler.PushEventNativeStringCallback = delegate (IntPtr nativeEventName)
            {
            };

            Ixtarex.Sequences.Profiler.PopEventCallback = delegate ()
            {
            };
        }

        Random random;
        /// <summary>
        /// Replaced by CreateHost and cleared when loading or updating fails, so after an update
        /// error OnUpdate stops ticking the host.
        /// </summary>
        Ixtarex.Sequences.SequenceHost host;
        Ixtarex.Sequences.StateMachine stateMachine;
        Sequence sequence;
        private SequenceCacheComponent sequenceCache;

        /// <summary>
        /// The state machine is created here and kept for the component's lifetime; the forwarding
        /// event accessors and State depend on it.
        /// </summary>
        public SequenceComponent()
        {
            random = new Random();
            stateMachine = new Ixtarex.Sequences.StateMachine(this);
            stateMachine.EnterState += stateMachine_EnterState;

            sequence = null;
        }

        protected void LoadSequence()
        {
            // && binds tighter than ||, so these are three separate exits: no path, headless
            // without KeepInHeadless, or a connected non-server with KeepOnServerOnly.
            if (SequencePath == null || !KeepInHeadless && World.Headless || KeepOnServerOnly && !World.IsServer() && World.Synchronization.IsConnected)
            {
                return;
            }

            try
            {
                // A missing file returns quietly with sequence still null, and CreateHost then
                // does nothing.
                if (!GlfStream.Exists(SequencePath))
                {
                    return;
                }
                // Makes sure the cache exists before GetXml below is called.
                InitLoadingCacheEvents();

                XDocument xml = sequenceCache.GetXml(SequencePath);
                if (xml != null)
                {
                    // A null document leaves sequence unset.
                    sequence = SequenceLoader.FromXml(xml, null, true, false, false, true, System.IO.Path.GetFullPath(System.IO.Path.Combine(GameApplication.Instance.DataPath, SequencePath)));
                }
            }
            catch (Exception exception)
            {
                // The host is dropped and the error is rethrown with the sequence path added.
                host = null;
                throw new SequenceException("Could not load sequence " + SequencePath, exception);
            }
        }

        /// <summary>
        /// Does nothing until a sequence is loaded. The new host is subscribed before SetSequence
        /// so any executed-sequence change it raises reaches the handler, and Init runs before the
        /// host receives the sequence.
        /// </summary>
        void CreateHost()
        {
            if (sequence != null)
            {
                // The old host gives up its sequence first, so its debug handlers are detached.
                host?.SetSequence(null);
                host?.Dispose();
                host = new SequenceHost(this, stateMachine);
                host.CurrentSequenceExecutedChanged += Host_CurrentSequenceExecutedChanged;
                sequence.Init(host);
                host.SetSequence(sequence);
            }
        }

        /// <summary>
        /// Moves the breakpoint, continue and step handlers from the previously executed sequence
        /// to the new one. Either side may be null or have no debug context, and is then skipped.
        /// </summary>
        private void Host_CurrentSequenceExecutedChanged(object sender, Ixtarex.Sequences.PropertyChangedEventArgs e)
        {
            Sequence sequenceToDetachFrom = e.OldValue as Sequence;
            Sequence sequenceToAttachTo = e.NewValue as Sequence;

            if (sequenceToDetachFrom != null && sequenceToDetachFrom.DebugContext != null)
            {
                sequenceToDetachFrom.DebugContext.BreakpointReached -= host_BreakpointReached;
                sequenceToDetachFrom.DebugContext.Continue -= Sequence_Continue;
                sequenceToDetachFrom.DebugContext.Step -= Sequence_Step;
            }

            if (sequenceToAttachTo != null && sequenceToAttachTo.DebugContext != null)
            {
                sequenceToAttachTo.DebugContext.BreakpointReached += host_BreakpointReached;
                sequenceToAttachTo.DebugContext.Continue += Sequence_Continue;
                sequenceToAttachTo.DebugContext.Step += Sequence_Step;
            }
        }

        private void host_BreakpointReached(object sender, InstanceEventArgs e)
        {
            // Registers Resume as the callback for the pause, then pauses the world.
            World.PauseNow(Resume);
            World.Pause();
        }

        private void Sequence_Continue(object sender, EventArgs e)
        {
            World.PlayMode = PlayMode.Playing;
            World.Unpause();
        }

        private void Sequence_Step(object sender, EventArgs e)
        {
            // The world resumes only when the host reports that the step went ahead, and only then
            // is continue signalled to the loaded sequence's debug context.
            if (host.Step())
            {
                World.PlayMode = PlayMode.Playing;
                World.Unpause();
                if (sequence.DebugContext != null)
                {
                    sequence.DebugContext.OnContinue();
                }
            }
        }

        public void Resume()
        {
            host.Resume();
        }

        public void Dispose()
        {
            // The host is disposed before its handler is removed. Both fields are nulled, so a
            // second call does nothing.
            if (host != null)
            {
                host.Dispose();
                host.CurrentSequenceExecutedChanged -= Host_CurrentSequenceExecutedChanged;
                host = null;
            }

            if (sequence != null)
            {
                sequence.Dispose();
                sequence = null;
            }
        }

        void stateMachine_EnterState(object sender, StateChangedEventArgs e)
        {
            StateTime = 0;
            StateRandomNumber = random.Next(0, 100);
        }

        [Scriptable]
        public void Log(string message)
        {
            GameLog(message);
        }

        public void GameLog(string message)
        { }

        [Scriptable]
        public void PlaySound(string label)
        {
            World.Audio.PlaySound(GameObject, label);
        }

        // It doesn't hurt if OnUpdateSequence is called even when there's no host
        public override void OnUpdate()
        {
            // Time in state advances even when there is no host.
            StateTime += World.DeltaTime.Seconds;

            if (host != null)
            {
                try
                {
                    host.Update(World.DeltaTime.Seconds);
                }
                catch (Exception exception)
                {
                    // Clearing the host means later frames skip this block instead of throwing
                    // every frame.
                    host = null;
                    throw new SequenceException("Error while updating sequence " + SequencePath, exception);
                }
            }

            OnUpdateSequence();
        }

        public override void OnStart()
        {
            InitLoadingCacheEvents();

            Load();
        }

        public override void OnStop()
        {
            if (sequence != null)
                sequence.OnStop(host);
        }

        void Load()
        {
            // A sequence that is already loaded is reused, but a new host is built on every call,
            // and then the state machine is started.
            if (Enabled)
            {
                if (sequence == null)
                {
                    LoadSequence();
                }

                CreateHost();

                if (stateMachine != null)
                {
                    stateMachine.Start();
                }
            }
        }

        public override void OnActivate()
        {
            base.OnActivate();
            // Reloads only after OnStart has run and no sequence is loaded yet. OnSequenceEnabled
            // is raised either way.
            if (Started && sequence == null)
            {
                Load();
            }
            if (OnSequenceEnabled != null)
            {
                OnSequenceEnabled(this, EventArgs.Empty);
            }
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();

            if (OnSequenceDisabled != null)
            {
                OnSequenceDisabled(this, EventArgs.Empty);
            }
        }

        protected virtual void OnUpdateSequence()
        {
            if (UpdateState != null)
            {
                UpdateState(this, EventArgs.Empty);
            }
        }

        public event StateChangedDelegate EnterState
        {
            // These accessors forward subscriptions straight to the state machine, so handlers
            // stay registered there rather than on this component.
            add { if (stateMachine != null) stateMachine.EnterState += value; }
            remove { if (stateMachine != null) stateMachine.EnterState -= value; }
        }

        public event StateChangedDelegate PostEnterState
        {
            add { if (stateMachine != null) stateMachine.PostEnterState += value; }
            remove { if (stateMachine != null) stateMachine.PostEnterState -= value; }
        }

        public event StateChangedDelegate ChangingState
        {
            add { if (stateMachine != null) stateMachine.ChangingState += value; }
            remove { if (stateMachine != null) stateMachine.ChangingState -= value; }
        }

        public event StateChangedDelegate ExitState
        {
            add { if (stateMachine != null) stateMachine.ExitState += value; }
            remove { if (stateMachine != null) stateMachine.ExitState -= value; }
        }

        [Scriptable]
        public event EventHandler SequenceStart
        {
            add { if (stateMachine != null) stateMachine.SequenceStart += value; }
            remove { if (stateMachine != null) stateMachine.SequenceStart -= value; }
        }

        [Scriptable]
        public event EventHandler OnSequenceEnabled;
        [Scriptable]
        public event EventHandler OnSequenceDisabled;

        [Scriptable, Browsable(false), TemplateIgnore(true)]
        public string State
        {
            get { return stateMachine.State; }
        }

        [Scriptable]
        public event EventHandler UpdateState;

        public object[] GetGameObjectComponents()
        {
            return (GetGameObject() as GameObject).Components.ToArray();
        }

        public object GetGameObjectComponent(string type)
        {
            return GetGameObjectComponent(GetGameObject() as GameObject, type);
        }

        /// <summary>
        /// Lookup order is the World shortcut, then the own object for an empty name, then
        /// FindObject, a recursive child search, and finally a recursive search from the world
        /// root. For example, "" with the GameObject full name returns this component's own object.
        /// </summary>
        public object GetGameObjectComponent(string instanceName, string type)
        {
            if (type == typeof(World).FullName)
            {
                return GameObject.World;
            }
            GameObject obj = GetGameObject() as GameObject;


            GameObject instance = obj;

            if (instanceName != "")
            {
                instance = obj.FindObject(instanceName);

                if (instance == null)
                {
                    instance = obj.GetChildByName(instanceName, true);
                }

				if (instance == null)
				{
					instance = World.Root.GetChildByName(instanceName, true);
				}
            }

            if (instance == null)
            {
                return null;
            }
            else
                return GetGameObjectComponent(instance, type);
        }

        public object GetGameObjectComponent(object gameObject, string type)
        {
            // Anything that is not a GameObject yields null.
            return (gameObject is GameObject) ? GetGameObjectComponent(gameObject as GameObject, type) : null;
        }

        private object GetGameObjectComponent(GameObject gameObject, string type)
        {
            if (type == typeof(World).FullName)
            {
                return gameObject.World;
            }

            if (type == typeof(GameObject).FullName)
            {
                return gameObject;
            }

            // Matches the runtime type's full name exactly, so a base type or interface name finds
            // nothing; the first match in component order wins.
            return gameObject.Components.FirstOrDefault(c => c.GetType().FullName == type);
        }

        public virtual object GetGameObject()
        {
            return GameObject;
        }

        public string GetGameObjectName()
        {
            return (GetGameObject() as GameObject).Path;
        }

        public IStateMachine GetStateMachine()
        {
            return stateMachine;
        }

        public float Time
        {
            get { return World.TotalTime.Milliseconds; }
        }

        public bool IsPaused
        {
            get { return World.PlayMode == PlayMode.PlayingPaused; }
        }

        private void InitLoadingCacheEvents()
        {
            // The cache is fetched once and kept, and FromWorld returns the same instance for the
            // same world.
            if (sequenceCache == null)
            {
                sequenceCache = SequenceCacheComponent.FromWorld(World);
            }
        }
    }

    public class SequenceCacheComponent : Component
    {
        public Dictionary<string, GameObject> GetGameObjectCache()
        {
            return resolvedGameObjects;
        }

        /// <summary>
        /// Exposed to callers by reference through GetGameObjectCache and cleared on stop.
        /// </summary>
        Dictionary<string, GameObject> resolvedGameObjects = new Dictionary<string, GameObject>();
        /// <summary>
        /// Parsed documents keyed by the path string exactly as passed, so different spellings of
        /// one file are read separately.
        /// </summary>
        ConcurrentDictionary<string, XDocument> preloadedXmlDocs = new ConcurrentDictionary<string, XDocument>();

        XDocument ReadXml(string path)
        {
            // Both streams are disposed even on error. Only XML syntax errors are wrapped; other
            // failures propagate unchanged.
            using (AssetStream myStream = AssetStream.OpenRead(path, false))
            {
                using (XmlReader parser = XmlReader.Create(myStream))
                {
                    try
                    {
                        return XDocument.Load(parser, LoadOptions.None);
                    }
                    catch (XmlException x)
                    {
                        throw new SequenceException("xml parsing error", x);
                    }
                }
            }
        }

        public XDocument GetXml(string path)
        {
            return preloadedXmlDocs == null ?
                ReadXml(path) :
                preloadedXmlDocs.GetOrAdd(path, x => ReadXml(x));
        }

        public override void OnStop()
        {
            base.OnStop();

            // After a stop, the next load reads the files again.
            resolvedGameObjects.Clear();
            preloadedXmlDocs.Clear();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            SequenceCacheComponent tmp;
            // Removing the world's entry lets a later FromWorld call create a new cache instead of
            // returning this destroyed one.
            loadingCaches.TryRemove(World, out tmp);
        }

        /// <summary>
        /// Static, so it is shared across all worlds, with one cache per World key.
        /// </summary>
        static ConcurrentDictionary<World, SequenceCacheComponent> loadingCaches = new ConcurrentDictionary<World, SequenceCacheComponent>();

        public static SequenceCacheComponent FromWorld(World world)
        {
            // The first request for a world adds the cache to that world's scene components, and
            // later requests reuse it.
            return loadingCaches.GetOrAdd(world, x => x.SceneComponents.AddComponent<SequenceCacheComponent>());
        }
    }
}
