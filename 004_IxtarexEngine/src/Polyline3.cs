using System.Collections.Generic;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Represents an ordered series of connected line segments in R3.
	/// </summary>
	public class Polyline3
	{
		private List<Vector3> _points;
		/// <summary>
		/// One entry per segment, always one fewer than the vertex count once a vertex exists; the
		/// running total is kept in step with it.
		/// </summary>
		private List<float> _segLengths;
		private float _totalLength;

		public Polyline3()
		{
			_points = new List<Vector3>();
			_segLengths = new List<float>();
		}

		public Polyline3(int reserve)
		{
			_points = new List<Vector3>(reserve);
			_segLengths = new List<float>(GameMath.Max(reserve - 1, 0));
		}

		public Vector3 this[int i]
		{
			get { return _points[i]; }
		}

		public int NumVertices
		{
			get { return _points.Count; }
		}

		public float Length
		{
			get { return _totalLength; }
		}

		/// <summary>
		/// Appends a point to the end of the polyline.
		/// </summary>
		/// <param name="v">Point to append.</param>
		public void AddVertex(Vector3 v)
		{
			_points.Add(v);
			// The first vertex opens no segment, so nothing is added to the lengths.
			if (_points.Count > 1)
			{
				float segLength = _points[_points.Count - 1].Distance(_points[_points.Count - 2]);
				_totalLength += segLength;
				_segLengths.Add(segLength);
			}
		}

		/// <summary>
		/// Calculates a position along the polyline.
		/// </summary>
		/// <param name="t">Value between zero and one representing the progress along the polyline.</param>
		/// <returns>Interpolated point.</returns>
		public Vector3 Lerp(float t)
		{
			if (_points.Count == 0)
			{
				return Vector3.Zero;
			}
			if (_points.Count == 1)
			{
				return _points[0];
			}

			// t is clamped, so values outside [0, 1] land on the ends.
			float currLength = GameMath.Clamp01(t) * _totalLength;
			float accumulatedLength = 0;
			for (int i = 0; i < _segLengths.Count; i++)
			{
				float segLength = _segLengths[i];
				// Zero-length segments are skipped, which avoids dividing by zero when vertices
				// repeat.
				if (segLength > float.Epsilon && accumulatedLength + segLength >= currLength)
				{
					return Vector3.Lerp(_points[i], _points[i + 1], (currLength - accumulatedLength) / segLength);
				}
				accumulatedLength += segLength;
			}
			// Reached when every segment has zero length, or when rounding leaves the accumulated
			// sum slightly below the total.
			return _points[_points.Count - 1];
		}
	}
}
