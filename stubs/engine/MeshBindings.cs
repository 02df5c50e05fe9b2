// Stand-in for the renderer's mesh-building types that MeshComponent passes to its native
// functions: the primitive kinds and the vertex layout record.
namespace Ixtarex.Engine
{
    public enum PrimitiveType
    {
        LineList,
        TriangleList,
        IndexedTriangleList,
    }

    /// <summary>
    /// A vertex layout passed by value: the stride and, per attribute, its slot, component type,
    /// component count and byte offset.
    /// </summary>
    public unsafe struct GlitchVertexDescriptor
    {
        public const int MaxAttributes = 16;
        public const int Float = 0, UnsignedByteNormalized = 1;

        public int Stride;
        public int AttributeCount;
        public fixed byte Attributes[MaxAttributes];
        public fixed byte ComponentTypes[MaxAttributes];
        public fixed byte ComponentCounts[MaxAttributes];
        public fixed ushort Offsets[MaxAttributes];
    }
}
