using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public partial class IrradianceManagerComponent : Component
    {
        [FastAccess]
        private string moduleFileName;
        [FastAccess]
        private float colorSaturation = 1.0f;
        [FastAccess]
        private float intensityScale = 1.0f;
        /// <summary>
        /// Probes to be preferred on a per-point basis.
        /// </summary>
        [FastAccess]
        private List<IrradianceProbeComponent> Probes = new List<IrradianceProbeComponent>();

        /// <summary>
        /// If true only the dominant light is extracted from the irradiance data.
        /// Otherwise the full irradiance data is used. It is only meant as a debug
        /// flag and should never be changed.
        /// </summary>
        public static bool ExtractDominantDirectionalLight { get; set; } = true;

        [FastAccess]
        private List<Tuple<Component, ISamplePosition>> irradianceComponents = new List<Tuple<Component, ISamplePosition>>();
        [FastAccess]
        private Queue<ComponentQueueItem> componentQueue = new Queue<ComponentQueueItem>();

        public IrradianceManagerComponent()
        {
            Manager = new Irradiance.IrradianceManager();

            // Subscribed in the constructor and removed in OnDestroy; events raised before the
            // first render only fill the queue.
            this.World.AnyComponentAdded += World_AnyComponentAdded;
            this.World.AnyComponentRemoved += World_AnyComponentRemoved;
        }

        public Irradiance.IrradianceManager Manager { get; private set; }
    }
}
