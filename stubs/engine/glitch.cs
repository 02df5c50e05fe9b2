// Stand-in for the native renderer's enums (the glitch video and scene namespaces) that the
// engine passes to and from its native functions. Only the members the engine names are listed.
namespace glitch.video
{
    public enum E_PIXEL_FORMAT
    {
        EPF_UNKNOWN, EPF_RGBA8, EPF_RGBA8_SRGB, EPF_BGRA8, EPF_BGRX8, EPF_BGR8, EPF_R16F, EPF_RG16F,
        EPF_RGB16F, EPF_RGBA16F, EPF_RGBA32F, EPF_A2_BGR10, EPF_B10F_G11F_R11F, EPF_E5_BGR9
    }

    public enum E_TEXTURE_TYPE { ETT_2D, ETT_3D, ETT_CUBE_MAP }

    public enum E_TEXTURE_FILTER_TYPE
    {
        ETFT_NEAREST, ETFT_LINEAR, ETFT_NEAREST_MIPMAP_NEAREST, ETFT_LINEAR_MIPMAP_NEAREST,
        ETFT_NEAREST_MIPMAP_LINEAR, ETFT_LINEAR_MIPMAP_LINEAR
    }

    // The engine converts these by number (TextureWrap, TextureCubeFace, VertexAttributes' low byte).
    public enum E_TEXTURE_CLAMP { }
    public enum E_TEXTURE_CUBE_MAP_FACE { }
    public enum E_VERTEX_ATTRIBUTE { }
    public enum E_VIDEO_DRIVER_FEATURE { }
}

namespace glitch.scene
{
    public enum E_CULLING_TYPE { }
}
