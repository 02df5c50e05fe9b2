/*
 * Registers itself with the world's irradiance manager while it is active and unregisters when
 * deactivated, if a manager exists. It stores a 27-value coefficient array as an IrradiancePoint
 * at its current position. It can also report an influence weight taken from an optional volume.
 */
using System.ComponentModel;

using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode( false )]
    [Component( "Graphics/Irradiance Probe" )]
    public class IrradianceProbeComponent : Component
    {
        public Vector3 Position => GameObject.WorldPosition;

        public VolumeComponent InfluenceVolume { get; set; }

        public override void OnActivate()
        {
            if( World.IrradianceManager != null )
                World.IrradianceManager.RegisterProbe( this );
        }

        public override void OnDeactivate()
        {
            if( World.IrradianceManager != null )
                World.IrradianceManager.UnregisterProbe( this );
        }


        /// <summary>
        /// Gets the influence weight from the specified point.
        /// If not in influence range, weight is zero.
        /// If in full influence range, weight is one.
        /// </summary>
        /// <param name="pos">Position to analyze.</param>
        /// <param name="weight">Weight as output.</param>
        public bool GetInfluenceWeight( Vector3 pos, out float weight )
        {
            if( InfluenceVolume != null )
            {
                var result = InfluenceVolume.GetOuterInfluence( pos, out var _, out weight );
                // The volume's outer influence is inverted, so a reported 0.25 becomes a weight of
                // 0.75.
                weight = 1.0f - weight;
                return result;
            }

            // Without a volume, the probe never reports influence.
            weight = 0;
            return false;
        }

        public float[] Coefficients
        {
            get => IrradiancePoint.Data;
            // A null array or one whose length is not 27 resets to the default point. The position
            // is taken at the moment of assignment, so moving the object later does not move the
            // stored point.
            set => IrradiancePoint = ( value != null && value.Length == 27 )
                    ? new Irradiance.IrradiancePoint( Position, 3,
                    3, value, default( Color ), default( Vector3 ) )
                    : Engine.Irradiance.IrradiancePoint.Default;
        }

        [TemplateIgnore( true )]
        [Browsable( false )]
        public Engine.Irradiance.IrradiancePoint IrradiancePoint { get; private set; } = Engine.Irradiance.IrradiancePoint.Default;
    }
}
