namespace Ixtarex.Engine
{
    public static class GeometryFactory
    {
        /// <summary>
        /// Leaves the mesh with no geometry: its parts are cleared.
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
