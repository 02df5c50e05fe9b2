/*
 * Extension methods that apply one render-state or shader-parameter value to every material in a
 * sequence with a single call. Each method walks the sequence with ForEach and assigns the same
 * value to each material in turn. The render-state setters write a property directly, while the
 * SetParameter overloads go through GetParameter and SetValue. None of them returns anything, and
 * an empty sequence leaves nothing changed.
 */
using System.Collections.Generic;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public static class IMaterialProviderExtension
    {
        /// <summary>
        /// The same value is copied onto each material; materials are changed one at a time, in the
        /// order of the sequence.
        /// </summary>
        public static void SetBlendMode(this IEnumerable<Material> materials, BlendMode value) {
            materials.ForEach(m => m.BlendMode = value);
        }

        public static void SetCullMode(this IEnumerable<Material> materials, CullMode value) {
            materials.ForEach(m => m.CullMode = value);
        }

        public static void SetDepthTestEnabled(this IEnumerable<Material> materials, bool value) {
            materials.ForEach(m => m.DepthTestEnabled = value);
        }

        public static void SetDepthWriteEnabled(this IEnumerable<Material> materials, bool value) {
            materials.ForEach(m => m.DepthWriteEnabled = value);
        }

        public static void SetDepthFunction(this IEnumerable<Material> materials, CompareFunction value) {
            materials.ForEach(m => m.DepthFunction = value);
        }

        public static void SetPolygonMode(this IEnumerable<Material> materials, PolygonMode value) {
            materials.ForEach(m => m.PolygonMode = value);
        }

        /// <summary>
        /// The overloads differ only in value type. Each one looks the named parameter up
        /// separately on each material with GetParameter, instead of once for the whole group, and
        /// then sets the value.
        /// </summary>
        public static void SetParameter(this IEnumerable<Material> materials, string name, float value) {
            materials.ForEach(m => m.GetParameter(name).SetValue(value));
        }

        public static void SetParameter(this IEnumerable<Material> materials, string name, Vector2 value) {
            materials.ForEach(m => m.GetParameter(name).SetValue(value));
        }

        public static void SetParameter(this IEnumerable<Material> materials, string name, Vector3 value) {
            materials.ForEach(m => m.GetParameter(name).SetValue(value));
        }

        public static void SetParameter(this IEnumerable<Material> materials, string name, Color value) {
            materials.ForEach(m => m.GetParameter(name).SetValue(value));
        }

        public static void SetParameter(this IEnumerable<Material> materials, string name, Color32 value) {
            materials.ForEach(m => m.GetParameter(name).SetValue(value));
        }

        public static void SetParameter(this IEnumerable<Material> materials, string name, Texture value) {
            materials.ForEach(m => m.GetParameter(name).SetValue(value));
        }
    }
}
