namespace Ixtarex.Engine
{
	/// <summary>
	/// Defines an angle in a cartesian system by defining the separate angles an Axis makes with the basis axes.
	/// </summary>
	public struct BasisAxisAngle
	{
		/// <summary>
		/// Angle between the axis and the X coordinate basis axis.
		/// </summary>
		public Angle XAxisAngle;

		/// <summary>
		/// Angle between the axis and the Y coordinate basis axis.
		/// </summary>
		public Angle YAxisAngle;

		/// <summary>
		/// Angle between the axis and the Z coordinate basis axis.
		/// </summary>
		public Angle ZAxisAngle;

		/// <summary>
		/// Angle between the axis and the X coordinate basis axis in Degrees.
		/// </summary>
		public float X
		{
			// Degree view of XAxisAngle, held in radians. Y and Z below work the same way.
			set
			{
				XAxisAngle = Angle.FromDegrees(value);
			}
			get
			{
				return XAxisAngle.Degrees;
			}
		}

		/// <summary>
		/// Angle between the axis and the Y coordinate basis axis in Degrees.
		/// </summary>
		public float Y
		{
			set
			{
				YAxisAngle = Angle.FromDegrees(value);
			}
			get
			{
				return YAxisAngle.Degrees;
			}
		}

		/// <summary>
		/// Angle between the axis and the Z coordinate basis axis in Degrees.
		/// </summary>
		public float Z
		{
			set
			{
				ZAxisAngle = Angle.FromDegrees(value);
			}
			get
			{
				return ZAxisAngle.Degrees;
			}
		}
	}
}
