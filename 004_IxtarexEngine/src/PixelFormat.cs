namespace Ixtarex.Engine
{
    /// <summary>
    /// Per-pixel storage layouts; Default and Unknown describe no fixed layout.
    /// </summary>
    public enum PixelFormat
    {
        /// <summary>
        /// Default names no specific layout.
        /// </summary>
        Default,
        R8G8B8A8,       // 32-bit pixels, 8-bit components
        R8G8B8A8_SRGB,  // Same as above, with srgb correction
        B8G8R8A8,       // 32-bit pixels, 8-bit components with RGB to  BGR conversion
        B8G8R8X8,   	// 32-bit pixels, 8-bit for each component, with RGB to BGR conversion
        B8G8R8,     	// 24-bit pixels, 8-bit for each component
        R16F,       	// 16-bit floating point, single channel
        RG16F,      	// 16-bit floating point, 2 channels
        RGB16F,     	// 16-bit floating point, 3 channels. Note: this might not be supported on all HW devices, since HW devices can have limited support for 3 channel data
        RGBA16F,       // 16-bit floating point, 4 channels
        RGBA32F,       // 32-bit floating point, 4 channels
        A2_BGR10,      // 32-bit pixels, 3 channels w/ 10 bits per channel and 2 bits of alpha
        B10F_G11F_R11F, // 32-bit pixel, 3 channels with 10, 11, 11 floating point per pixel
        E5_BGR9,        // 32 bits per pixel, 3 channels with 9 bit mantissa and a shared biased 5 bit exponent (Same as RGB9F_E5)
        /// <summary>
        /// Unknown marks a layout that matches none of the listed ones.
        /// </summary>
        Unknown,

        // The short names 003 uses; Texture.cs maps them to the same native formats.
        RGBA8 = R8G8B8A8,
        RGBA8_SRGB = R8G8B8A8_SRGB,
        BGRA8 = B8G8R8A8,
        BGRX8 = B8G8R8X8,
        BGR8 = B8G8R8,
    }
}
