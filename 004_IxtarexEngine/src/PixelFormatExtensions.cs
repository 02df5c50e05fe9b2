/*
 * Gives the number of bytes one pixel occupies in each PixelFormat.
 */
namespace Ixtarex.Engine
{
    public static class PixelFormatExtensions
    {
        public static int SizeInBytes(this PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.R16F:
                    return 2;
                case PixelFormat.RGB16F:
                    return 6;

                case PixelFormat.B8G8R8:
                    return 3;

                // Default counts as four bytes here, although Color32.ToBytes throws for it.
                case PixelFormat.Default:
                case PixelFormat.RG16F:
                case PixelFormat.R8G8B8A8:
                case PixelFormat.R8G8B8A8_SRGB:
                case PixelFormat.B8G8R8A8:
                case PixelFormat.B8G8R8X8:
                case PixelFormat.A2_BGR10:
                case PixelFormat.B10F_G11F_R11F:
                case PixelFormat.E5_BGR9:
                    return 4;

                case PixelFormat.RGBA16F:
                    return 8;

                case PixelFormat.RGBA32F:
                    return 16;

                // Unlisted formats give 0 rather than throwing, so any buffer size computed from
                // this comes out 0.
                default:
                    return 0;
            }
        }
    }
}
