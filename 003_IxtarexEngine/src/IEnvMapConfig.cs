namespace Ixtarex.Engine
{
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
