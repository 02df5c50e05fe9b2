/*
 * Lets a color be turned into bytes for a given pixel format, written through a raw pointer.
 */
namespace Ixtarex.Engine
{
    public interface IColor
    {
        unsafe void ToBytes (PixelFormat pixelFormat, byte* bytes);
    }
}
