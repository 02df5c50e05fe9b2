using System;
using System.Collections.Generic;
using System.IO;
using Ixtarex.Util;

namespace Ixtarex.Engine.Irradiance
{
    /// <summary>
    /// Holds a level's irradiance module (a set of baked points) and hands materials the
    /// irradiance at a position, folded into the seven vectors a shader evaluates directly:
    /// E(n)/π = dot(cA, (n, 1)) + dot(cB, (xy, yz, zz, zx)) + cC (x² - y²), per colour channel.
    /// </summary>
    public class IrradianceManager
    {
        static readonly string[] FoldedNames = { "cAr", "cAg", "cAb", "cBr", "cBg", "cBb", "cC" };

        readonly List<IrradiancePoint> points = new List<IrradiancePoint>();

        /// <summary>
        /// Scales the dominant light handed to materials with a direction.
        /// </summary>
        public float DominantMultiplier { get; set; } = 1.0f;

        /// <summary>
        /// An .irr module: a point count, then per point its position (3 floats) and 27
        /// coefficients (9 of r, g, b), little-endian.
        /// </summary>
        public void LoadModule(string fileName)
        {
            UnloadModule();
            using (var reader = new BinaryReader(AssetStream.OpenRead(fileName, false)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var data = new float[27];
                    for (int j = 0; j < data.Length; j++)
                        data[j] = reader.ReadSingle();
                    points.Add(new IrradiancePoint(position, 3, 3, data, Color.Black, Vector3.Zero));
                }
            }
        }

        public void UnloadModule()
        {
            points.Clear();
        }

        /// <summary>
        /// The module's points blended by inverse squared distance (a point at the position is
        /// taken as it is); Default without a module.
        /// </summary>
        public IrradiancePoint GetInterpolatedPoint(Vector3 position)
        {
            if (points.Count == 0)
                return IrradiancePoint.Default.Lerp(IrradiancePoint.Default, 0);
            var data = new float[27];
            float total = 0;
            foreach (var point in points)
            {
                float distanceSq = Vector3.DistanceSq(point.Position, position);
                if (distanceSq == 0)
                    return point.Lerp(point, 0);
                float weight = 1 / distanceSq;
                total += weight;
                for (int i = 0; i < data.Length; i++)
                    data[i] += point.Data[i] * weight;
            }
            for (int i = 0; i < data.Length; i++)
                data[i] /= total;
            return new IrradiancePoint(position, 3, 3, data, Color.Black, Vector3.Zero);
        }

        /// <summary>
        /// The 28 floats of cAr, cAg, cAb, cBr, cBg, cBb and cC (see the class summary).
        /// </summary>
        public float[] GetFoldedParameters(IrradiancePoint point)
        {
            var folded = new float[28];
            for (int c = 0; c < 3; c++)
            {
                // Band scales 1, 2/3 and 1/4 (the cosine lobe over π) times the basis constants.
                folded[c * 4 + 0] = 2f / 3f * 0.488603f * point[3, c];
                folded[c * 4 + 1] = 2f / 3f * 0.488603f * point[1, c];
                folded[c * 4 + 2] = 2f / 3f * 0.488603f * point[2, c];
                folded[c * 4 + 3] = 0.282095f * point[0, c] - 0.25f * 0.315392f * point[6, c];
                folded[12 + c * 4 + 0] = 0.25f * 1.092548f * point[4, c];
                folded[12 + c * 4 + 1] = 0.25f * 1.092548f * point[5, c];
                folded[12 + c * 4 + 2] = 0.25f * 3 * 0.315392f * point[6, c];
                folded[12 + c * 4 + 3] = 0.25f * 1.092548f * point[7, c];
                folded[24 + c] = 0.25f * 0.546274f * point[8, c];
            }
            folded[27] = 1;
            return folded;
        }

        public void SetMaterialParameters(Material material, float[] folded)
        {
            for (int i = 0; i < FoldedNames.Length; i++)
                material.GetParameter(FoldedNames[i]).SetValue(new Vector4(folded[i * 4], folded[i * 4 + 1], folded[i * 4 + 2], folded[i * 4 + 3]));
        }

        public void SetMaterialParameters(Material material, float[] folded, Vector3 direction, Color intensity)
        {
            SetMaterialParameters(material, folded);
            material.GetParameter("irradianceDominantDirection").SetValue(direction);
            material.GetParameter("irradianceDominantColor").SetValue(intensity * DominantMultiplier);
        }

        /// <summary>
        /// True when the material's shader takes the folded irradiance.
        /// </summary>
        public static bool SupportsIrradiance(Material material)
        {
            return material.GetParameter(FoldedNames[0]).IsValid;
        }
    }
}
