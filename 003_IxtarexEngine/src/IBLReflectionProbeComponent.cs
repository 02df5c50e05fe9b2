/*
 * Reflection probe whose influence tests and volume transform can come from a separate volume
 * component. When InfluenceVolume is set, the inner and outer influence queries, which the IBL
 * manager uses to choose and weight probes, are forwarded to it, and so is the volume-to-world
 * matrix. Otherwise the inherited VolumeComponent behavior applies.
 */
using System.ComponentModel;
using Ixtarex.Util;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode(false)]
    [Component( "Graphics/Lighting/IBL Reflection Probe", /* Unique = */ false )]
    public class IBLReflectionProbeComponent : IBLProbeComponent
    {
        /// <summary>
        /// When left null, the probe's own volume decides influence.
        /// </summary>
        [Category( "Influence" )]
        public VolumeComponent InfluenceVolume { get; set; }

        public override bool GetInnerInfluence( Vector3 pos, out float innerDist, out float innerWeight )
        {
            if ( InfluenceVolume != null )
            {
                return InfluenceVolume.GetInnerInfluence( pos, out innerDist, out innerWeight );
            }
            return base.GetInnerInfluence( pos, out innerDist, out innerWeight );
        }

        public override bool GetOuterInfluence( Vector3 pos, out float outerDist, out float outerWeight )
        {
            if ( InfluenceVolume != null )
            {
                return InfluenceVolume.GetOuterInfluence( pos, out outerDist, out outerWeight );
            }
            return base.GetOuterInfluence( pos, out outerDist, out outerWeight );
        }

        public override Matrix4 GetVolumeToWorld()
        {
            if ( InfluenceVolume != null )
            {
                return InfluenceVolume.GetVolumeToWorld();
            }
            return base.GetVolumeToWorld();
        }
    }
}
