namespace Ixtarex.Engine
{
	/// <summary>
	/// Indicates how an angle should be normalized.
	/// </summary>
	public enum AngleNormalizeMode
	{
		/// <summary>
		/// Indicates an angle should be normalized to a range of -180.0f to 180.0f.
		/// </summary>
		AroundZero,
		/// <summary>
		/// Indicates an angle should be normalized to a range of 0.0f to 360.0f.
		/// </summary>
		PositiveTurn,
		/// <summary>
		/// Indicates an angle should be normalized to a range of -360.0f to 0.0f.
		/// </summary>
		NegativeTurn,
	}
}
