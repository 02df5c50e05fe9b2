/*
 * Binds the shared vector converter to Quaternion's X, Y, Z and W members.
 */
namespace Ixtarex.Engine
{
	public class QuaternionTypeConverter : VectorTypeConverter
	{
		public QuaternionTypeConverter()
			: base(typeof(Quaternion), new string[] { "\u200BX", "\u200BY", "\u200BZ", "W" })
		{
		}
	}

}
