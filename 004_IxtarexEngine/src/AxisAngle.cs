namespace Ixtarex.Engine
{
    /// <summary>
    /// A struct that defines a single rotation transformation with a rotation axis and an angle of rotation.
    /// </summary>
    public struct AxisAngle
    {
        /// <summary>
		/// The vector that represents the axis to rotate around.
		/// </summary>
		public Vector3 Axis;
		/// <summary>
		/// The amount of rotation to perform.
		/// </summary>
		public Angle Angle;
    }
}
