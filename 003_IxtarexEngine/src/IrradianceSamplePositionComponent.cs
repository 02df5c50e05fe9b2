/*
 * Holds an optional tracked game object; when none is set, or it is set to null, TrackedGameObject
 * returns this component's own game object.
 */
using System.ComponentModel;

using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode( false )]
    [Component( "Graphics/Irradiance Sample Position" )]
    public class IrradianceSamplePositionComponent : Component
    {
        private GameObject trackedGameObject = null;

        public GameObject TrackedGameObject
        {
            get { return this.trackedGameObject != null ? this.trackedGameObject : this.GameObject; }
            set { trackedGameObject = value; }
        }
    }
}
