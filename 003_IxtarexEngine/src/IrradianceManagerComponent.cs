/*
 * Drives per-object irradiance lighting for materials. World add and remove events for material
 * providers go into a queue. That queue is drained under a lock at the start of each 3D render
 * pass, keeping a list of supporting providers each paired with a tracked sample position. Each
 * frame, every active tracked provider whose sample point has moved gets the irradiance at that
 * point. That irradiance comes from the loaded module, blended with a registered probe, adjusted
 * for saturation and intensity, folded into a parameter array and written into its materials.
 * Resetting a sample position to NaN forces a refresh on the next frame, which is how cache
 * clearing works.
 */
using System;
using System.Linq;
using Ixtarex.Aspects;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Graphics/IrradianceManager", true)]
    [KeepInHeadlessMode(false)]
    public partial class IrradianceManagerComponent : Component
    {
        public GameObject GlobalProbePosition
        {
            get; set;
        }

        [Ixtarex.Util.FileName("Irradiance Modules", "*.irr", MustExist = false)]
        [FastAccess]
        public string ModuleFileName
        {
            get { return moduleFileName;  }
            set {
                if (moduleFileName != value)
                {
                    moduleFileName = value;
                    // Reloading only on an actual change avoids unloading the module and
                    // invalidating every cached sample when the same name is assigned again.
                    UpdateModule();
                }
            }
        }

        public void UpdateModule()
        {
            // The current module is always unloaded first, so a null or empty name, or a file
            // GlfStream does not report as existing, leaves the manager with no module loaded.
            Manager.UnloadModule();
            if (!String.IsNullOrEmpty(moduleFileName))
            {
                if (GlfStream.Exists(moduleFileName))
                {
                    Manager.LoadModule(moduleFileName);
                }
            }
            // Every tracked provider is marked stale so its materials are recomputed from the new
            // module on the next render.
            ClearIrradianceCache();
        }

        private void SetMaterialParameters(Material material, float[] paramArray)
        {
            Manager.SetMaterialParameters(material, paramArray);
        }

        private void SetMaterialParameters(Material material, float[] paramArray, Vector3 direction, Color intensity)
        {
            Manager.SetMaterialParameters(material, paramArray, direction, intensity);
        }

        /// <summary>
        /// Starts from the module's interpolated point and blends it toward the first registered
        /// probe whose GetInfluenceWeight succeeds at this position, using the returned weight;
        /// later probes are not consulted once one matches, so registration order decides priority.
        /// </summary>
        private Irradiance.IrradiancePoint GetInterpolatedIrradiancePoint(Vector3 position)
        {
            var point = Manager.GetInterpolatedPoint(position);

            foreach (var probe in Probes)
            {
                float weight;
                if (probe.GetInfluenceWeight(position, out weight))
                {
                    return point.Lerp(probe.IrradiancePoint, weight);
                }
            }

            return point;
        }

        [System.ComponentModel.Category("Adjustment")]
        [FastAccess]
        public float ColorSaturation
        {
            get { return colorSaturation; }
            set
            {
                if (value != colorSaturation)
                {
                    colorSaturation = value;
                }
            }
        }

        [System.ComponentModel.Category("Adjustment")]
        [FastAccess]
        public float IntensityScale
        {
            get { return intensityScale; }
            set
            {
                if (value != intensityScale)
                {
                    intensityScale = value;
                }
            }
        }

        private Irradiance.IrradiancePoint GetIrradiancePoint(Vector3 position)
        {
            // Saturation and scale are applied in place to the point, and each is skipped when its
            // value is exactly 1.0.
            var point = GetInterpolatedIrradiancePoint(position);

            if (ColorSaturation != 1.0f)
            {
                point.InPlaceSaturate(ColorSaturation);
            }

            if (IntensityScale != 1.0f)
            {
                point.InPlaceScale(IntensityScale);
            }

            return point;
        }

        private float[] GetIrradiancePointParamArray(Vector3 position)
        {
            var point = GetIrradiancePoint(position);
            return Manager.GetFoldedParameters(point);
        }

        private float[] GetIrradiancePointParamArray(Vector3 position, out Vector3 direction, out Color intensity)
        {
            var point = GetIrradiancePoint(position);

            // The direction is extracted from the same point that is then folded, so the dominant
            // light and the parameter array describe one consistent sample.
            direction = point.ExtractDominantLightDirection();
            intensity = point.GetDiffuse(direction, Color.White, 3);

            return Manager.GetFoldedParameters(point);
        }

        public void RegisterProbe(IrradianceProbeComponent probe)
        {
            Probes.Add(probe);
        }

        public void UnregisterProbe(IrradianceProbeComponent probe)
        {
            Probes.Remove(probe);
        }

        private static IrradianceSamplePositionComponent GetIrradianceSamplePosition(GameObject gameObject)
        {
            // Walks up the parent chain and returns the first enabled sample-position component;
            // disabled ones are skipped and the search continues at the parent, giving null once
            // the root is passed.
            while (gameObject != null)
            {
                var c = gameObject.GetComponent<IrradianceSamplePositionComponent>();
                if (c != null && c.Enabled)
                {
                    return c;
                }

                gameObject = gameObject.Parent;
            }

            return null;
        }

        private void World_AnyComponentAdded(ComponentListItemArgs e)
        {
            // Only providers are queued here; the shared list is modified solely in
            // ProcessProviderQueue, and the lock guards the queue that method drains.
            if (e.Component is IMaterialProvider)
            {
                lock (componentQueue)
                {
                    componentQueue.Enqueue(new ComponentQueueItem { Action = ComponentQueueItem.ActionType.Add, Component = e.Component });
                }
            }
        }

        private void World_AnyComponentRemoved(ComponentListItemArgs e)
        {
            if (e.Component is IMaterialProvider)
            {
                lock (componentQueue)
                {
                    componentQueue.Enqueue(new ComponentQueueItem { Action = ComponentQueueItem.ActionType.Remove, Component = e.Component });
                }
            }
        }

        private struct ComponentQueueItem
        {
            public enum ActionType : int
            {
                Add,
                Remove
            }

            public ActionType Action;
            public Component Component;
        }

        private void ProcessProviderQueue()
        {
            lock (componentQueue)
            {
                while (componentQueue.Count != 0)
                {
                    var queueItem = componentQueue.Dequeue();

                    // listC keeps the last inspected entry, so it only refers to the matched
                    // component when index is not -1.
                    int index = -1;
                    Component listC = null;
                    for (int i = 0; i < irradianceComponents.Count; i++)
                    {
                        listC = irradianceComponents[i].Item1;
                        if (listC == queueItem.Component)
                        {
                            index = i;
                            break;
                        }
                    }

                    // An Add is honoured only for a created, not destroyed component that has at
                    // least one material the manager supports; otherwise it falls through to the
                    // removal below. For example, an Add for a tracked provider whose materials no
                    // longer support irradiance removes its entry.
                    if (queueItem.Action == ComponentQueueItem.ActionType.Add && queueItem.Component.Created && !queueItem.Component.Destroyed)
                    {
                        var materialProvider = (IMaterialProvider)queueItem.Component;
                        if (materialProvider.Materials.Any(m => Irradiance.IrradianceManager.SupportsIrradiance(m)))
                        {
                            if (index == -1)
                            {
                                var irradSamplePosCmp = GetIrradianceSamplePosition(queueItem.Component.GameObject);
                                // A sample-position component redirects sampling to its
                                // TrackedGameObject; without one the provider's own game object is
                                // sampled.
                                var samplePosComp = irradSamplePosCmp != null ? irradSamplePosCmp.TrackedGameObject : queueItem.Component.GameObject;

                                irradianceComponents.Add(new Tuple<Component, ISamplePosition>(queueItem.Component, new SamplePosition(samplePosComp)));
                            }

                            materialProvider.OnMaterialsChanged += IrradianceManagerComponent_OnMaterialsChanged;
                            // continue skips the removal step, which applies only to Remove items
                            // and rejected Adds.
                            continue;
                        }
                    }

                    if (index != -1 && listC != null)
                    {
                        ((IMaterialProvider)listC).OnMaterialsChanged -= IrradianceManagerComponent_OnMaterialsChanged;
                        irradianceComponents.RemoveAt(index);
                    }
                }
            }
        }

        private void IrradianceManagerComponent_OnMaterialsChanged(object sender, EventArgs e)
        {
            // Marks the sending provider stale so its changed materials receive parameters on the
            // next frame.
            ClearComponentFromCache((Component)sender);
        }

        public void ClearComponentFromCache(Component c)
        {
            var index = irradianceComponents.FindIndex(x => x.Item1 == c);
            if (index != -1)
            {
                // NaN makes the next HasChanged read return true; an untracked component is
                // ignored.
                irradianceComponents[index].Item2.Position = Vector3.NaN;
            }
        }

        public void ClearIrradianceCache()
        {
            for (int i = 0; i < irradianceComponents.Count; i++)
            {
                irradianceComponents[i].Item2.Position = Vector3.NaN;
            }
        }

        /// <summary>
        /// Position holds the world position the materials were last computed for, with NaN meaning
        /// not yet computed.
        /// </summary>
        public class SamplePosition : ISamplePosition
        {
            public Vector3 Position { get; set; } = Vector3.NaN;

            public SamplePosition(GameObject gameObject)
            {
                TrackedGameObject = gameObject;
            }

            public GameObject TrackedGameObject
            {
                get; set;
            }

            /// <summary>
            /// Reading this property has a side effect: when it returns true it stores the new
            /// position, so a second read right after returns false. The threshold is a squared
            /// distance of 0.0001, i.e. 0.01 units, so a 0.005 move is ignored while a 0.02 move
            /// (0.0004) triggers.
            /// </summary>
            public bool HasChanged
            {
                get
                {
                    var pos = TrackedGameObject.WorldPosition;
                    if (Position.IsNaN || pos.DistanceSq(Position) > 0.0001f)
                    {
                        this.Position = pos;
                        return true;
                    }
                    return false;
                }
            }
        }

        protected void SetMaterialParameters(IMaterialProvider materialProvider, Vector3 samplePosition)
        {
            // The parameter array is computed once per provider and shared by all its materials.
            if (IrradianceManagerComponent.ExtractDominantDirectionalLight)
            {
                float[] paramArray = GetIrradiancePointParamArray(samplePosition, out var direction, out var intensity);
                foreach (var mat in materialProvider.Materials)
                {
                    SetMaterialParameters(mat, paramArray, direction, intensity);
                }
            }
            else
            {
                float[] paramArray = GetIrradiancePointParamArray(samplePosition);
                foreach (var mat in materialProvider.Materials)
                {
                    SetMaterialParameters(mat, paramArray);
                }
            }
        }

        public override void OnBefore3DRender(RenderInfo renderInfo)
        {
            // Nothing is processed while the world is loading, including the queue.
            if (World.PlayMode == PlayMode.Loading)
                return;

            // The queue is drained before iterating, so providers added since the last frame are
            // handled this frame.
            ProcessProviderQueue();

            Manager.DominantMultiplier = DominantMultiplier;

            for (int i = 0; i < irradianceComponents.Count; i++)
            {
                var t = irradianceComponents[i];
                // Inactive providers are not sampled, so their stored position stays as it was and
                // they refresh after reactivation only if they have moved since.
                if (t.Item1.Active)
                {
                    if (t.Item2.HasChanged)
                    {
                        SetMaterialParameters((IMaterialProvider)t.Item1, t.Item2.Position);
                    }
                }
            }
        }

        public float DominantMultiplier
        {
            // Stored only in the manager; this component keeps no copy.
            get { return Manager.DominantMultiplier; }
            set { Manager.DominantMultiplier = value; }
        }

        protected override void OnDestroy()
        {
            // Detaches the world handlers attached in the constructor.
            World.AnyComponentAdded -= World_AnyComponentAdded;
            World.AnyComponentRemoved -= World_AnyComponentRemoved;
        }
    }
}
