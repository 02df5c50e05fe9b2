using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    [Flags]
    public enum MeshOptions
    {
        None = 0,
        DynamicVertex = 1,
        DynamicIndex = 2,
    }

    /// <summary>
    /// One part of a mesh built in code: its vertices, indices, primitive count and material.
    /// </summary>
    public interface IMeshPart
    {
        Type VertexType { get; }
        PrimitiveType PrimitiveType { get; }
        int PrimitiveCount { get; set; }
        Material Material { get; set; }
        void SetVertices(Array vertices);
        void SetIndices(int[] indices);
        void SetIndices(ushort[] indices);
    }

    public interface IMeshPart<T> : IMeshPart where T : struct
    {
        void SetVertices(T[] vertices);
    }

    /// <summary>
    /// A component that renders with materials and says when its set of materials changes.
    /// </summary>
    public interface IMaterialProvider
    {
        IEnumerable<Material> Materials { get; }
        event EventHandler OnMaterialsChanged;
    }

    public interface IBounded
    {
        AxisBox3 WorldBoundingBox { get; }
    }

    public enum BillboardOrientation
    {
        ParallelToCameraAxis,
    }

    public static class GeometryFactory
    {
        /// <summary>
        /// Makes the mesh a custom mesh with no parts yet, ready for AddPart.
        /// </summary>
        public static void CreateEmpty(MeshComponent mesh)
        {
            mesh.ClearParts();
        }

        /// <summary>
        /// Gives the mesh one empty part of vertex type T, to be filled later.
        /// </summary>
        public static IMeshPart<T> CreateEmpty<T>(MeshComponent mesh) where T : struct
        {
            return mesh.AddPart<T>(PrimitiveType.IndexedTriangleList, 0, 0, null, MeshOptions.DynamicVertex | MeshOptions.DynamicIndex);
        }
    }
}
