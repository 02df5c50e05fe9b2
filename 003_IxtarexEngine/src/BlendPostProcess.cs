/*
 * Blends a texture over the image as a post process through the premultiplied technique of the
 * TextureBlend effect, passing the texture as texture1.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Graphics/Post Process/Blend", false)]
    public class BlendPostProcess : PostProcessComponent
    {
        /// <summary>
        /// Both conditions must hold, so a null Texture turns the pass off even when the base
        /// enables it.
        /// </summary>
        public override bool PostProcessEnabled { get { return base.PostProcessEnabled && Texture != null; } }
        public Texture Texture { get; set; }

        public BlendPostProcess() : base("PostProcess/TextureBlend.bdae", false)
        {
            Texture = null;
        }

        protected override void UpdateMaterialParameters(Material material) {
            material.CurrentTechnique = "Premultiplied";
            material.GetParameter("texture1").SetValue(Texture);
        }
    }
}
