namespace Ixtarex.Templates
{
    /// <summary>
    /// The mesh of an imported scene node, as the scene database names it. Nothing reads or writes
    /// its data yet.
    /// </summary>
    public class TMesh
    {
        public struct Vertex
        {
        }

        public struct Triangle
        {
        }
    }
}
