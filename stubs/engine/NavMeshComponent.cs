// Stand-in for the navigation-mesh library: the walkable surface is the triangles of the active
// meshes under TagNavMeshComponent tags (not ignore tags), placed in the world, one polygon per
// triangle, less what the active negative volumes take out: each volume is a prism over its contour,
// Size.Y high, in world space, and one of area 0 (the null area) cuts the surface inside it, while
// other areas stay walkable. Heights are found by dropping a vertical ray on the triangles.
// Obstacles are kept by reference. Nothing is tiled or path-found.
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

        IEnumerable<NavMeshVolume> NegativeVolumes
        {
            get {
                return World.Root.AllComponents.OfType<NavMeshVolumeComponent>().Where(c => c.Active && c.Volumes != null)
                    .SelectMany(c => c.Volumes).Where(v => v.AreaID == 0);
            }
        }

        public void Initialize()
        {
            triangles = NegativeVolumes.Aggregate(SourceMeshes.SelectMany(m => m.GetAllTriangles().Select(v => m.GameObject.WorldRotation * v + m.GameObject.WorldPosition)).ToArray(), Carve);
            obstacles.Clear();
            IsInitialized = true;
            SetNavMeshInfos();
            OnBakedNavMesh?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cuts the volume's prism out of the triangles: the part of a triangle outside one of the
        /// prism's faces is kept, the rest goes on to the next face, and what is inside all of them
        /// is dropped.
        /// </summary>
        static Vector3[] Carve(Vector3[] surface, NavMeshVolume volume)
        {
            var ring = volume.ContourVertices.ToArray();
            var center = ring.Aggregate(Vector3.Zero, (sum, v) => sum + v) / ring.Length;
            var faces = new List<Func<Vector3, float>> { p => p.Y - ring[0].Y, p => ring[0].Y + volume.Size.Y - p.Y };
            for (int i = 0; i < ring.Length; i++)
            {
                Vector3 a = ring[i], b = ring[(i + 1) % ring.Length];
                Func<Vector3, float> side = p => (b.X - a.X) * (p.Z - a.Z) - (b.Z - a.Z) * (p.X - a.X);
                float inward = Math.Sign(side(center));
                faces.Add(p => inward * side(p));
            }
            var kept = new List<Vector3>();
            for (int t = 0; t + 2 < surface.Length; t += 3)
            {
                var piece = new List<Vector3> { surface[t], surface[t + 1], surface[t + 2] };
                foreach (var face in faces)
                {
                    var outside = Clip(piece, face, false);
                    for (int i = 1; i + 1 < outside.Count; i++)
                        kept.AddRange(new[] { outside[0], outside[i], outside[i + 1] });
                    piece = Clip(piece, face, true);
                }
            }
            return kept.ToArray();
        }

        /// <summary>
        /// The part of a convex polygon on the inner side of a face (where it is zero or more), or
        /// on its outer side.
        /// </summary>
        static List<Vector3> Clip(List<Vector3> polygon, Func<Vector3, float> face, bool inner)
        {
            var part = new List<Vector3>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                float fa = face(a), fb = face(b);
                if ((fa >= 0) == inner)
                    part.Add(a);
                if ((fa >= 0) != (fb >= 0))
                    part.Add(Vector3.Lerp(a, b, fa / (fa - fb)));
            }
            return part;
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
