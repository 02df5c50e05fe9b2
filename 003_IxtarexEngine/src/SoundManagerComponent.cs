/*
 * Manages audio for a world: which audio packs are loaded, the master group name, creation of
 * sound emitters, animator sound events and the reverb preset. Pack state is a static list shared
 * by every instance. LoadPacks reconciles that list with Packs, and DataChanged reloads an edited
 * pack file that is already loaded. CreateEmitter builds and initializes a SoundEmitter around two
 * virtual hooks, discards it if invalid, and otherwise attaches it to a pooled GameObject under
 * one of two root objects created on demand. Animator events arrive through a static event that is
 * subscribed in OnStart and removed in OnStop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixtarex.Aspects;
using Ixtarex.Sequences;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    [Component("Audio/Sound Manager", true)]
	[Scriptable()]
    public class SoundManagerComponent : Component, IFastAccess
    {
        private bool isReverbOverriden;
        /// <summary>
        /// Preset most recently requested through SetReverbPreset; RemoveReverbOverride restores
        /// it.
        /// </summary>
        private string currentReverb = "default";
        /// <summary>
        /// Static, so it records packs loaded by any instance, and reconciling in one world unloads
        /// packs another instance had loaded.
        /// </summary>
        private static List<string> loadedPacks = new List<string>();
        private static Dictionary<FastTokenKey, int> FastAccessData;

        protected override void OnCreate()
        {
            base.OnCreate();

            this.LoadPacks();

            if (!string.IsNullOrEmpty(this.MasterGroupName))
            {
                VoxManager.MasterGroupName = this.MasterGroupName;
            }

            // Removed again in OnDestroy.
            GameApplication.Instance.DataChanged += this.Instance_DataChanged;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GameApplication.Instance.DataChanged -= this.Instance_DataChanged;
        }

        /// <summary>
        /// Load the audio packs listed in Packs and unload the others.
        /// </summary>
        public void LoadPacks()
        {
            // We don't want this in headless mode since there should be nothing that uses sound anyway.
            if (this.Packs == null || this.World.Headless)
            {
                // Returning early leaves whatever packs are already loaded untouched.
                return;
            }

            // Unload audio packs that are not in Packs.
            foreach (string loadedPack in loadedPacks)
            {
                // Entries are only unloaded inside the loop; removing them from the list while it
                // is being enumerated would throw.
                if (!this.Packs.Contains(loadedPack))
                {
                    VoxManager.UnloadPack(loadedPack);
                }
            }
            // For example, loaded {A, B} with Packs {B, C}: A is unloaded, the list becomes {B},
            // then C is loaded, giving {B, C}.
            loadedPacks.RemoveAll(p => !this.Packs.Contains(p));

            // Load audio packs that are in Packs.
            foreach (string pack in this.Packs)
            {
                if (!loadedPacks.Contains(pack))
                {
                    VoxManager.LoadPack(pack);
                    loadedPacks.Add(pack);
                }
            }
        }

        #region PlaySound
        public SoundEmitter PlaySound(GameObject gameObject, string label)
        {
            if (this.World.Headless || string.IsNullOrEmpty(label))
            {
                return null;
            }
            // Zero offset with useGameObjectPosition left true, so the sound follows gameObject;
            // disposeOnStop is set.
            var result = CreateEmitter(gameObject, label, new Vector3(0.0f, 0.0f, 0.0f), -1.0f, -1.0f, true);
            result?.Play();
            return result;
        }

        public SoundEmitter PlaySound(GameObject gameObject, string label, Vector3 position)
        {
            if (this.World.Headless || string.IsNullOrEmpty(label))
            {
                return null;
            }
            // Passing false makes the fixed position win over gameObject's position.
            var result = CreateEmitter(gameObject, label, position, -1.0f, -1.0f, true, false);
            result?.Play();
            return result;
        }
        #endregion

        #region CreateEmitter
        /// <summary>
        /// Create a sound emitter and return the wrapper SoundEmitter instance.
        /// </summary>
        /// <param name="gameObject">GO to attach the sound to.</param>
        /// <param name="label">Sound label to create.</param>
        /// <param name="position">Emitter position for the 3D.</param>
        /// <param name="refDistance">Reference distance for 3D attenuation.</param>
        /// <param name="maxDistance">Maximum distance for 3D attenuation.</param>
        /// <param name="disposeOnStop">Flag if we should destroy the GO when the sound finishes playing.</param>
        /// <param name="useGameObjectPosition">Bind the position of the GO to the sound's position.</param>
        /// <param name="preciseDelay">Start delay in seconds.</param>
        /// <param name="asyncCreation">Create the sound even if the bank is not loaded. If so, bank will be loaded async.</param>
        /// <param name="keepOnLoad">Attach the emitter to the persistent root that is kept when a world is loaded.</param>
        public virtual SoundEmitter CreateEmitter(GameObject gameObject, string label, Vector3 position, float refDistance = -1.0f, float maxDistance = -1.0f,
                                                  bool disposeOnStop = false, bool useGameObjectPosition = true, float preciseDelay = -1.0f, bool asyncCreation = true, bool keepOnLoad = false)
        {
            if (string.IsNullOrEmpty(label) || this.World.Headless)
            {
                return null;
            }

            // Position.
            Vector3 emitterPosition;
            if (useGameObjectPosition)
            {
                // gameObject must be non-null here because its WorldPosition is read.
                emitterPosition = gameObject.WorldPosition;
            }
            else
            {
                emitterPosition = position;
            }

            // Creation token.
            SoundEmitter.EmitterCreationToken creationToken = SoundEmitter.GetEmitterCreationToken();

            // Sound emitter init.
            SoundEmitter result = new SoundEmitter(this.World, creationToken, label, emitterPosition, refDistance, maxDistance, preciseDelay, asyncCreation);
            // The same creation token flows through the constructor, both hooks and Initialize.
            this.PreInitializeEmitter(result, emitterPosition, creationToken);
            result.Initialize(creationToken);
            this.PostInitializeEmitter(result, creationToken);

            // An invalid emitter is disposed and null returned, so callers must handle null as
            // well as for headless or empty labels.
            if (!result.IsValid())
            {
                result.Dispose();
                return null;
            }

            // Create a SoundEmitterWrapper and attach it to sound emitters root.
            (keepOnLoad ? this.PersistentSoundEmitterObject : this.SoundEmittersObject)
                .AddGameObjectFromFile("Audio/SoundEmitter.tx",
                                       label,
                                       emitterPosition,
                                       null,
                                       CreateOptions.ForcePooled)
                .GetComponent<SoundEmitterComponent>()
                .Initialize(result, gameObject, disposeOnStop, useGameObjectPosition);

            return result;
        }

        /// <summary>
        /// Empty hooks; a subclass can adjust the emitter before and after Initialize.
        /// </summary>
        protected virtual void PreInitializeEmitter(SoundEmitter emitter, Vector3 position, SoundEmitter.EmitterCreationToken creationToken) {}

        protected virtual void PostInitializeEmitter(SoundEmitter emitter, SoundEmitter.EmitterCreationToken creationToken) {}
        #endregion

        public GameObject PersistentSoundEmitterObject
        {
            get
            {
                // Found by name on every access and created the first time. The lookup and
                // creation names must stay identical, or a new root is added on each access.
                GameObject go = this.World.Root.GetChildByName("SoundEmittersPersisent", false);
                if (go == null)
                {
                    go = this.World.Root.AddGameObject(null, "SoundEmittersPersisent");
                    // KeepOnLoad keeps it across world loads; CanSave false leaves the transient
                    // emitters out of saves.
                    go.KeepOnLoad = true;
                    go.CanSave    = false;
                }
                return go;
            }
        }

        public GameObject SoundEmittersObject
        {
            get
            {
                GameObject go = this.World.Root.GetChildByName("SoundEmitters", false);
                if (go == null)
                {
                    go = this.World.Root.AddGameObject(null, "SoundEmitters");
                    go.CanSave = false;
                }
                return go;
            }
        }

        public override void OnStart()
        {
            // The event is static, so it is removed in OnStop; otherwise it would keep calling
            // this component after it stopped.
            BaseAnimatorComponent.GlobalEventHandler += this.AnimatorComponent_GlobalEventHandler;
        }

        public override void OnStop()
        {
            BaseAnimatorComponent.GlobalEventHandler -= this.AnimatorComponent_GlobalEventHandler;
        }

        /// <summary>
        /// The first argument is the sound label; an optional second names a child object, which
        /// then plays the sound in place of go.
        /// </summary>
        protected string GetSoundToPlayFromAnimatorEvent(ref GameObject go, AnimatorEventArgs animatorEvent)
        {
            if (animatorEvent.Arguments == null || animatorEvent.Arguments.Count == 0)
            {
                return null;
            }

            // If the child name is not found, go stays as it was. For example, arguments ["Step",
            // "Foot"] with a child Foot make Foot play "Step".
            if (animatorEvent.Arguments.Count > 1 && go != null)
            {
                string goName = animatorEvent.Arguments[1];
                var child     = go.FindObject(goName);

                if (child != null)
                {
                    go = child;
                }
            }
            return animatorEvent.Arguments[0];
        }

        protected virtual void AnimatorComponent_GlobalEventHandler(object sender, AnimatorEventArgs animatorEvent)
        {
            if (this.World.Headless)
            {
                return;
            }

            // A sender that is not a GameObject gives null, and PlaySound is then skipped.
            GameObject go = sender as GameObject;

            switch (animatorEvent.Name)
            {
                case "PlaySound":
                {
                    string soundToPlay = this.GetSoundToPlayFromAnimatorEvent(ref go, animatorEvent);
                    if (soundToPlay != null && go != null)
                    {
                        // Arguments[0] is the same label that GetSoundToPlayFromAnimatorEvent
                        // returned.
                        this.World.Audio.PlaySound(go, animatorEvent.Arguments[0]);
                    }
                    break;
                }
                case "PushSoundGroupSnapshot":
                {
                    // Snapshot events act only with exactly one argument; other counts and unknown
                    // event names are ignored.
                    if (animatorEvent.Arguments != null && animatorEvent.Arguments.Count == 1)
                    {
                        VoxManager.PushGroupSnapshot(animatorEvent.Arguments[0]);
                    }
                    break;
                }
                case "PopSoundGroupSnapshot":
                {
                    if (animatorEvent.Arguments != null && animatorEvent.Arguments.Count == 1)
                    {
                        VoxManager.PopGroupSnapshot(animatorEvent.Arguments[0]);
                    }
                    break;
                }
            }
        }

        private void Instance_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
        {
            // If we are editing audio Packs, then reload them!
            if (e.FilePath.StartsWith("Audio", StringComparison.Ordinal) && e.FilePath.EndsWith(".voxpack", StringComparison.Ordinal))
            {
                int startIndex     = e.FilePath.LastIndexOf('/') + 1;
                // Takes the text between the last slash and the last dot. For example,
                // "Audio/Sfx/ui.voxpack" gives startIndex 10 and length 2, so "ui"; with no slash,
                // startIndex is 0.
                string streamsPack = e.FilePath.Substring(startIndex, e.FilePath.LastIndexOf('.') - startIndex);
                // Only packs already loaded are reloaded; an edited pack that is not listed stays
                // unloaded.
                if (loadedPacks.Contains(streamsPack))
                {
                    VoxManager.LoadPack(streamsPack);
                }
            }
        }

        public void SetReverbPreset(string presetName)
        {
            this.currentReverb = presetName;

            // While an override is active the preset is only remembered, so that
            // RemoveReverbOverride can apply it later.
            if (!this.isReverbOverriden)
            {
                VoxManager.ChangeReverbPreset(this.currentReverb, 1f);
            }
        }

        public void RemoveReverbOverride()
        {
            this.isReverbOverriden = false;
            VoxManager.ChangeReverbPreset(this.currentReverb, 1f);
        }

        public void OverrideReverb(string overrideReverb)
        {
            this.isReverbOverriden = true;
            // currentReverb is left unchanged, so removing the override restores the last preset
            // requested.
            VoxManager.ChangeReverbPreset(overrideReverb, 1f);
        }

        #region Template Properties
        [TemplateIgnore(false)]
        public List<string> Packs { get; set; }

        public string MasterGroupName { get; set; }
        #endregion Template Properties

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
				// Tokens 3 and 4 are get-only root lookups, so setting them is ignored.
				case 3:
				{
					break;
				}
				case 4:
				{
					break;
				}
				case 1:
				{
					this.currentReverb = (string)value;
					break;
				}
				case 2:
				{
					this.isReverbOverriden = (bool)value;
					break;
				}
				case 5:
				{
					this.Packs = (List <System.String>)value;
					break;
				}
				case 6:
				{
					this.MasterGroupName = (string)value;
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
					return this.currentReverb;
				}
				case 2:
				{
					return this.isReverbOverriden;
				}
				case 3:
				{
					return this.PersistentSoundEmitterObject;
				}
				case 4:
				{
					return this.SoundEmittersObject;
				}
				case 5:
				{
					return this.Packs;
				}
				case 6:
				{
					return this.MasterGroupName;
				}
			}
			throw new FastAccessException(token);
        }
		
		/// <summary>
		/// The table is built once under the type lock. A match carries the level in bits 24 and
		/// up; anything else is looked up in Component at level + 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		static new protected int FastGetTokenInternal(FastTokenKey fastTokenKey, int level)
        {
			if (FastAccessData == null)
			{
				FastAccessData = new System.Collections.Generic.Dictionary <FastTokenKey, int> (6)
				{
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundManagerComponent", "currentReverb"), 1},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundManagerComponent", "isReverbOverriden"), 2},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundManagerComponent", "PersistentSoundEmitterObject"), 3},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundManagerComponent", "SoundEmittersObject"), 4},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundManagerComponent", "Packs"), 5},
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundManagerComponent", "MasterGroupName"), 6}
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
