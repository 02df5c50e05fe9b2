/*
 * Converts between environment-map mip level and roughness with five levels for any size:
 * roughness is 2^(level−4), so level 3 gives 0.5, and GetMipmapLevel inverts it.
 */
using Ixtarex.Engine;

namespace Ixtarex.Engine
{
	public class EnvMapConfig : IEnvMapConfig
	{
		public int GetMipmapCount(int size)
		{
			return 5;
		}

		public float GetRoughness(int size, int level)
		{
			return GameMath.Clamp01(GameMath.Pow(2, level - GetMipmapCount(size) + 1));
		}

		public float GetMipmapLevel(int size, float roughness)
		{
			return GameMath.Log(GameMath.Clamp01(roughness), 2) + GetMipmapCount(size) - 1;
		}

		public Vector3 GetNormalizationFactor(Color avgColor)
		{
			return new Vector3(
				avgColor.R == 0 ? 1f : 1f / avgColor.R,
				avgColor.G == 0 ? 1f : 1f / avgColor.G,
				avgColor.B == 0 ? 1f : 1f / avgColor.B);
		}
	}
}
