/*
 * Binds the shared vector converter to Color's R, G, B and A members.
 */
namespace Ixtarex.Engine
{
	public class ColorTypeConverter : VectorTypeConverter
	{
		public ColorTypeConverter()
			: base(typeof(Color), new string[] { "\u200B\u200B\u200BR", "\u200B\u200BG", "\u200BB", "A" })
		{
		}
	}
}
