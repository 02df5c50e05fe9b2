/*
 * Binds the shared vector converter to Vector4's X, Y, Z and W members.
 */
namespace Ixtarex.Engine
{
	public class Vector4TypeConverter : VectorTypeConverter
	{
		public Vector4TypeConverter()
			: base(typeof(Vector4), new string[] { "\u200BX", "\u200BY", "\u200BZ", "W" })
		{
		}
	}
}
