/*
 * Binds the shared vector converter to Vector2's X and Y members.
 */
namespace Ixtarex.Engine
{
	public class Vector2TypeConverter : VectorTypeConverter
	{
		public Vector2TypeConverter()
			: base(typeof(Vector2), new string[] { "X", "Y" })
		{
		}
	}
}
