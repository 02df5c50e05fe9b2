using System;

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
}
