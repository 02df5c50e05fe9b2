/*
 * Holds plain per-object shadow settings that BlobShadowManagerComponent reads on every update to
 * size and fade one shadow quad.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component( "Graphics/Blob Shadow" )]
    public class BlobShadowComponent : Component
    {
        [Radius]
        public float Radius { get; set; } = 1;
        public float Focus { get; set; } = 0.75f;
        public float Opacity { get; set; } = 1;
        public float FocusScale { get; set; } = 1;
    }
}
