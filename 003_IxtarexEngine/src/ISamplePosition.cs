namespace Ixtarex.Engine
{
    /// <summary>
    /// A tracked position for irradiance sampling; HasChanged tells (once) that it moved.
    /// </summary>
    public interface ISamplePosition
    {
        Vector3 Position { get; set; }
        bool HasChanged { get; }
    }

    /// <summary>
    /// How environment maps are mipmapped and normalised: mip count per size, the roughness each
    /// level stands for and back, and the factor that brings an average colour to white.
    /// </summary>
    public interface IEnvMapConfig
    {
        int GetMipmapCount(int size);
        float GetRoughness(int size, int level);
        float GetMipmapLevel(int size, float roughness);
        Vector3 GetNormalizationFactor(Color avgColor);
    }
}
