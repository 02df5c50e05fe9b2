/*
 * Post process that copies the Saturation property into the saturation parameter of the Saturation
 * effect, starting from a default of 1.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Graphics/Post Process/Saturation", false)]
    public class SaturationPostProcess : PostProcessComponent
    {
        /// <summary>
        /// A value of exactly 1 turns the pass off even when the base enables it.
        /// </summary>
        public override bool PostProcessEnabled { get { return base.PostProcessEnabled && Saturation != 1; } }
        public float Saturation { get; set; }

        public SaturationPostProcess() : base("PostProcess/Saturation.bdae", false)
        {
            Saturation = 1;
        }

        protected override void UpdateMaterialParameters(Material material) {
            material.GetParameter("saturation").SetValue(Saturation);
        }
    }
}
