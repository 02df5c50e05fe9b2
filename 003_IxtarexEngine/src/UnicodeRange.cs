/*
 * An inclusive range of integer code points with a membership test.
 */
namespace Ixtarex.Engine
{

	public class UnicodeRange
	{
		public int UnicodeBegin
		{
			get; private set;
		}
		public int UnicodeEnd
		{
			get; private set;
		}

		public UnicodeRange()
		{
		}

		public UnicodeRange(int begin, int end)
		{
			UnicodeBegin = begin;
			UnicodeEnd = end;
		}

		public bool IsInRange(char code)
		{
			return IsInRange((int)code);
		}

		public bool IsInRange(int code)
		{
			// Both ends count: a range 65..90 contains 65 and 90.
			return UnicodeBegin <= code && code <= UnicodeEnd;
		}
	}
}
