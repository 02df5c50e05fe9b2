/*
 * Binds the shared vector converter to Vector3's X, Y and Z members.
 */
namespace Ixtarex.Engine
{
	public class Vector3TypeConverter : VectorTypeConverter
	{
		public Vector3TypeConverter()
			: base(typeof(Vector3), new string[] { "X", "Y", "Z" })
		{
		}
	}
}
