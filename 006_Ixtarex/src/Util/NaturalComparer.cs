using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixtarex.Util
{
	public class NaturalComparer : IComparer<string>, IComparer
	{
		/// <summary>
		/// Split results are cached per input string and never removed, so the table grows with
		/// each distinct string compared.
		/// </summary>
		Dictionary<string, string[]> table;

		public NaturalComparer()
		{
			table = new Dictionary<string, string[]>();
		}

		public int Compare(string x, string y)
		{
			if (x == y)
			{
				// Short-circut when they're equal
				return 0;
			}

			// Get or create the split arrays for X.
			string[] xParts;
			// A null that differs from the other argument throws here when used as a dictionary
			// key.
			if (!table.TryGetValue(x, out xParts))
			{
				// Spaces are dropped and the capture group keeps digit runs, so "file 10b" gives
				// "file", "10", "b". A leading digit gives an empty first part, which keeps text
				// and numbers at matching indices.
				xParts = Regex.Split(x.Replace(" ", ""), "([0-9]+)");
				table.Add(x, xParts);
			}

			// Get or create the split arrays for Y.
			string[] yParts;
			if (!table.TryGetValue(y, out yParts))
			{
				yParts = Regex.Split(y.Replace(" ", ""), "([0-9]+)");
				table.Add(y, yParts);
			}

			// Compare each part until we find a difference.
			for (int i = 0; i < xParts.Length && i < yParts.Length; i++)
			{
				if (xParts[i] != yParts[i])
				{
					return PartCompare(xParts[i], yParts[i]);
				}
			}

			// If we reached here, then we've run out of parts in one (or both) of the
			// values. The value with the fewest parts should be moved to the front.
			if (yParts.Length > xParts.Length)
			{
				return -1;
			}
			else if (xParts.Length > yParts.Length)
			{
				return 1;
			}
			else
			{
				// Both values have the same parts once spaces are ignored.
				return 0;
			}
		}

		private static int PartCompare(string left, string right)
		{
			int x, y;
			if (!int.TryParse(left, NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
			{
				// Non-numeric parts, and digit runs too large for int, use culture-sensitive
				// string order.
				return left.CompareTo(right);
			}

			if (!int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
			{
				return left.CompareTo(right);
			}
			
			return x.CompareTo(y);
		}

		int IComparer.Compare(object x, object y)
		{
		    return this.Compare(x.ToString(), y.ToString());
		}
	}
}
