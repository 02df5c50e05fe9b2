using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Bit flags read and written by Texture.Filter: minification linear, magnification linear,
    /// linear mip blending, no mips. Linear and LinearMipNone are the usual combinations.
    /// </summary>
    [Flags]
    public enum TextureFilter
    {
        Point = 0,
        MinLinearMagPointMipPoint = 1,
        MinPointMagLinearMipPoint = 2,
        PointMipLinear = 4,
        PointMipNone = 8,
        Linear = MinLinearMagPointMipPoint | MinPointMagLinearMipPoint | PointMipLinear,
        LinearMipNone = MinLinearMagPointMipPoint | MinPointMagLinearMipPoint | PointMipNone,
        Anisotropic = 16,
    }

    /// <summary>
    /// Texture.WrapMode casts these by number to the native clamp values.
    /// </summary>
    public enum TextureWrap
    {
        Repeat,
        Clamp,
        Mirror,
    }
}
