// Stand-in for the navigation-mesh library: the walkable surface is the triangles of the active
// meshes under TagNavMeshComponent tags (not ignore tags), placed in the world, one polygon per
// triangle; heights are found by dropping a vertical ray on them. Obstacles are kept by reference.
// Nothing is tiled or path-found.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("AI/Navigation/Navigation Mesh")]
    public class NavMeshComponent : Component
    {
        public struct NavMeshCounters
        {
            public int TriangleCount;
        }

        Vector3[] triangles;
        readonly Dictionary<int, object> obstacles = new Dictionary<int, object>();
        int lastObstacleRef;

        /// <summary>
        /// Dynamic obstacles are only taken on a tiled mesh.
        /// </summary>
        public bool UseTiles { get; set; }
        public bool IsInitialized { get; private set; }
        public Vector3[] TriangleVertices { get; private set; }
        public int[] TrianglePolys { get; private set; }
        public NavMeshCounters Counters { get; private set; }

        /// <summary>
        /// The obstacles now on the mesh: corners and height of a prism, or position, radius and
        /// height of a cylinder.
        /// </summary>
        public IEnumerable<object> Obstacles { get { return obstacles.Values; } }

        /// <summary>
        /// Raised when the mesh is rebuilt; the obstacles of the old mesh are gone.
        /// </summary>
        public event EventHandler OnBakedNavMesh;

        IEnumerable<MeshComponent> SourceMeshes
        {
            get {
                return World.Root.AllComponents.OfType<TagNavMeshComponent>().Where(t => t.Active && !t.Ignore)
                    .SelectMany(t => t.GameObject.AllComponents.OfType<MeshComponent>()).Where(m => m.Active).Distinct();
            }
        }

        public void Initialize()
        {
            triangles = SourceMeshes.SelectMany(m => m.GetAllTriangles().Select(v => m.GameObject.WorldRotation * v + m.GameObject.WorldPosition)).ToArray();
            obstacles.Clear();
            IsInitialized = true;
            SetNavMeshInfos();
            OnBakedNavMesh?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Publishes the built mesh's triangles, their polygons and counts; nothing before Initialize.
        /// </summary>
        public void SetNavMeshInfos()
        {
            if (triangles == null)
                return;
            TriangleVertices = triangles;
            TrianglePolys = Enumerable.Range(0, triangles.Length / 3).ToArray();
            Counters = new NavMeshCounters { TriangleCount = triangles.Length / 3 };
        }

        public Vector3[] GetDetailMeshTriangles()
        {
            return triangles;
        }

        /// <summary>
        /// How far below the point the nearest walkable triangle lies, looking at most maxDown
        /// (either sign) down; -1 when there is none.
        /// </summary>
        public float GetHeight(Vector3 position, float maxDown = float.MaxValue)
        {
            float best = -1;
            for (int i = 0; triangles != null && i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                // Barycentric coordinates of the point in the triangle seen from above (XZ).
                float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
                if (det == 0)
                    continue;
                float u = ((b.Z - c.Z) * (position.X - c.X) + (c.X - b.X) * (position.Z - c.Z)) / det;
                float v = ((c.Z - a.Z) * (position.X - c.X) + (a.X - c.X) * (position.Z - c.Z)) / det;
                if (u < 0 || v < 0 || u + v > 1)
                    continue;
                float down = position.Y - (u * a.Y + v * b.Y + (1 - u - v) * c.Y);
                if (down >= 0 && down <= Math.Abs(maxDown) && (best < 0 || down < best))
                    best = down;
            }
            return best;
        }

        public int GetMeshesHash()
        {
            return (int)HashSum.FromEnumerable(SourceMeshes, m => HashSum.FromObjects(m.GetGeometryHash()));
        }

        /// <summary>
        /// A prism over the given corners (count Vector3 at corners, relative to position).
        /// </summary>
        public unsafe int AddObstacle(Vector3 position, IntPtr corners, int count, float height)
        {
            var points = new Vector3[count];
            for (int i = 0; i < count; i++)
                points[i] = position + ((Vector3*)corners)[i];
            obstacles[++lastObstacleRef] = Tuple.Create(points, height);
            return lastObstacleRef;
        }

        public int AddCylinderObstacle(Vector3 position, float radius, float height)
        {
            obstacles[++lastObstacleRef] = Tuple.Create(position, radius, height);
            return lastObstacleRef;
        }

        public void RemoveObstacle(int obstacleRef)
        {
            obstacles.Remove(obstacleRef);
        }
    }
}
