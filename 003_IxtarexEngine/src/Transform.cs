namespace Ixtarex.Engine
{
	/// <summary>
	/// A placement: translation, rotation and scale.
	/// </summary>
	public struct Transform
	{
		public Vector3 Translation;
		public Quaternion Rotation;
		public Vector3 Scale;
	}
}
