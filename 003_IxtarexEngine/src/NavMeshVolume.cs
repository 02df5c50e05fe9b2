/*
 * Holds a box volume as a center, size and rotation about the up axis, and lazily yields the
 * world-space corners of its bottom face, in order around the rectangle.
 */
using System.Collections.Generic;


namespace Ixtarex.Engine
{
	public class NavMeshVolume
	{
		public Vector3 Center { get; set; }

		public Vector3 Size { get; set; }

		public Angle Rotation { get; set; }

		public int AreaID { get; set; }

		public IEnumerable<Vector3> ContourVertices
		{
			get
			{
				// Each corner is its half-size offset rotated about Vector3.Up plus Center, so
				// Size (2,4,6) puts every corner 2 below Center.
				yield return Center + Quaternion.FromAngleAxis(Rotation, Vector3.Up) * new Vector3(-Size.X, -Size.Y, -Size.Z) / 2f;
				yield return Center + Quaternion.FromAngleAxis(Rotation, Vector3.Up) * new Vector3(-Size.X, -Size.Y,  Size.Z) / 2f;
				yield return Center + Quaternion.FromAngleAxis(Rotation, Vector3.Up) * new Vector3( Size.X, -Size.Y,  Size.Z) / 2f;
				yield return Center + Quaternion.FromAngleAxis(Rotation, Vector3.Up) * new Vector3( Size.X, -Size.Y, -Size.Z) / 2f;
			}
		}
	}
}
