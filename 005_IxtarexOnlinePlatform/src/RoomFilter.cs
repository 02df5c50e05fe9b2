/*
 * Builds the string form of a room search filter: each setter overwrites Value, and ToString adds
 * a "!" prefix for NotEqual. For example, a range of 2 to 8 gives "2-8", a list of 1 and 3 gives
 * "1,3", and a NotEqual true gives "!True".
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Ixtarex.OnlinePlatform
{
	/// <summary>
	/// Key and value pair whose two members are settable and marked browsable.
	/// </summary>
	public struct BrowsableKeyValuePair<TKey, TValue>
	{
		public BrowsableKeyValuePair(TKey key, TValue value)
		{
			this.Key = key;
			this.Value = value;
		}

		[Browsable(true)]
		public TKey     Key   { get; set; }

		[Browsable(true)]
		public TValue   Value { get; set; }
	}

	public class RoomFilter
	{

		public enum OperatorEnum
		{
			Equal,
			NotEqual,
		}

		public RoomFilter(string value, OperatorEnum op = OperatorEnum.Equal)
		{
			SetValue(value);
			Operator = op;
		}

		public RoomFilter(int value, OperatorEnum op = OperatorEnum.Equal)
		{
			SetValue(value);
			Operator = op;
		}

		public RoomFilter(int min, int max, OperatorEnum op = OperatorEnum.Equal)
		{
			SetRange(min, max);
			Operator = op;
		}

		public RoomFilter(bool value, OperatorEnum op = OperatorEnum.Equal)
		{
			SetValue(value);
			Operator = op;
		}

		/// <summary>
		/// Starts from an empty string value, then replaces it with the comma-joined list.
		/// </summary>
		public static RoomFilter CreateInstance<T>(List<T> values, OperatorEnum op = OperatorEnum.Equal)
		{
			RoomFilter inst = new RoomFilter("", op);
			inst.SetValues(values);
			return inst;
		}

		[Browsable(true)]
		public OperatorEnum Operator { get; set; }

		[Browsable(true)]
		public string       Value    { get; set; }

		public void SetValue<T>(T value)
		{
			Value = value.ToString();
		}

		public void SetValues<T>(IList<T> values)
		{
			Value = string.Join(",", values);
		}

		public void SetRange(int min, int max)
		{
			Value = $"{min}-{max}";
		}

		public override string ToString()
		{
			if (Operator != OperatorEnum.Equal)
			{
				return string.Format("!{0}", Value);
			}
			else
			{
				return Value;
			}
		}

	}

}
