/*
 * Parses and compares localization identifiers and defines the closed value sets that go with
 * them. LocId splits text such as "tag:table.string" into its parts, or marks it as a URL, number
 * or money value, and does all its equality, ordering, hashing and string conversion through
 * FullId. LocDirection and LocAlignment each hold a fixed list of lowercase values; converting a
 * string matches it against that list and falls back to Default. LocParams bundles an alignment, a
 * direction and a formatting type, and any one of these converts to it implicitly.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ixtarex.Logs;

namespace Ixtarex.Engine
{
	internal class LocalizationManager
	{
		#region Constructors

		public LocalizationManager()
		{
		}

		#endregion

		#region Methods

		#endregion
	}

	#region LocId

	public struct LocId : IComparable<LocId>, IComparable
	{
		public string Tag { get; set; }

		public string TableId { get; set; }

		public string StringId { get; set; }

		/// <summary>
		/// The dot is added only when both parts are non-empty: ("ui","ok") gives "ui.ok", while
		/// ("","42") gives "42".
		/// </summary>
		public string FullId
		{
			get
			{
				string separator = string.IsNullOrEmpty(TableId) || string.IsNullOrEmpty(StringId) ? "" : ".";

				return string.Format("{0}{1}{2}", TableId, separator, StringId);
			}
		}

		/// <summary>
		/// Both parts must be present, so a number, a money value or a one-part id, which all have
		/// an empty TableId, is never valid.
		/// </summary>
		public bool Valid
		{
			get
			{
				return !string.IsNullOrEmpty(TableId) && !string.IsNullOrEmpty(StringId) && !FullId.Contains(" ");
			}
		}

		public bool IsMoney { get; internal set; }

		public bool IsNumber { get; internal set; }

		public bool IsUrl { get; internal set; }

		/// <summary>
		/// Tags are lowercased during parsing, so "Name:x" yields true.
		/// </summary>
		public bool IsName { get { return Tag == "name"; } }

		public double Number { get; internal set; }

		public bool IsInteger { get; internal set; }

		public LocId(string tableId, string stringId)
		{
			Tag = "";
			tableId = tableId ?? "";
			stringId = stringId ?? "";
			TableId = tableId;
			StringId = stringId;
			IsMoney = false;
			IsNumber = false;
			IsUrl = false;
			Number = 0;
			IsInteger = false;
		}

		/// <summary>
		/// Example "Btn:menu.start": it holds no "://", splitting on ':' gives a tag "btn" and the
		/// remainder "menu.start"; that is not a number, and if CultureUtils.IsMoney rejects it,
		/// the dot split gives TableId "menu" and StringId "start".
		/// </summary>
		public LocId(string fullId)
		{
			Tag = "";
			fullId = fullId ?? "";
			TableId = "";
			StringId = "";
			IsMoney = false;
			IsNumber = false;
			// Text containing "://" skips tag parsing, so a URL scheme is never taken as a tag.
			IsUrl = fullId.Contains("://");
			Number = 0;
			IsInteger = false;
			double val;

			if(!IsUrl)
			{
				string[] ss = fullId.Split(':');

				if (ss.Length > 1)
				{
					var tag = ss[0].ToLower();
					// A tag must be letters or digits and not digits only, so "12:30" keeps its
					// colon; an empty prefix, as in ":x", also fails because the second All is
					// true on an empty string.
					if (tag.All(char.IsLetterOrDigit) && !tag.All(char.IsDigit))
					{
						Tag = tag;
						// Only the first colon separates the tag: "a:b:c" gives Tag "a" and the
						// remainder "b:c".
						fullId = string.Join(":", ss.Skip(1));
					}
				}
			}

			// Invariant culture with Float style, so "1.5" and "1e3" parse the same way in every
			// locale.
			if (double.TryParse(fullId, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
			{
				StringId = fullId;
				IsNumber = true;
				Number = val;
				// The remainder must be zero or the smallest positive double: 3.0 gives 0 and
				// counts as an integer, 2.5 gives 0.5 and does not.
				IsInteger = Math.Abs(val % 1) <= (Double.Epsilon);
			}
			else if(CultureUtils.IsMoney(fullId + ""))
			{
				StringId = fullId;
				IsMoney = true;
			}
			else
			{
				string[] ss = fullId.Split(new char[] { '.' });

				if (ss.Length == 1)
				{
					StringId = ss[0];
				}
				else if (ss.Length == 2)
				{
					TableId = ss[0];
					StringId = ss[1];
				}
				else if (ss.Length > 2)
				{
					 // Three or more parts stay whole: "a.b.c" becomes StringId with an empty
					 // TableId.
					 StringId = fullId;
				}
			}
		}

		#region Implicit Conversions

		/// <summary>
		/// The tag and flags are lost: "btn:menu.start" converts to "menu.start".
		/// </summary>
		public static implicit operator string(LocId locId)
		{
			return locId.FullId;
		}

		public static implicit operator LocId(string stringID)
		{
			LocId locId = new LocId(stringID);

			return locId;
		}

		#endregion

		public override string ToString()
		{
			return FullId;
		}

		#region IComparable Members

		public int CompareTo(LocId other)
		{
			// Comparison, equality and hashing all use FullId only, so "a:x.y" and "x.y" are
			// equal.
			return FullId.CompareTo(other.FullId);
		}

		public int CompareTo(object obj)
		{
			// The unboxing cast throws if obj is null or not a LocId.
			return CompareTo((LocId)obj);
		}

		#endregion

		#region IEquatable members

		public override bool Equals(object obj)
		{
			if (!(obj is LocId))
				return false;

			LocId locId = (LocId)obj;
			return FullId == locId.FullId;
		}

		public bool Equals(LocId p)
		{
			// Return true if the fields match:
			return FullId == p.FullId;
		}

		public override int GetHashCode()
		{
			return FullId.GetHashCode();
		}

		#endregion

		public static bool operator ==(LocId a, LocId b)
		{
			// Return true if the fields match:
			return a.FullId == b.FullId;
		}

		public static bool operator !=(LocId a, LocId b)
		{
			return !(a == b);
		}
	}

	#endregion

	#region LocDirection

	public class LocDirection
	{
		public string Direction { get; private set; }

		private LocDirection()
		{
		}

		private LocDirection(string direction)
		{
			Direction = direction;
		}

		#region Implicit Conversions

		public static implicit operator string(LocDirection locDirection)
		{
			return locDirection.Direction;
		}

		public static implicit operator LocDirection(string direction)
		{
			direction = direction?.ToLower();

			// The input is lowercased and matched against All, so "RTL" gives RightToLeft; null or
			// an unknown value gives Default.
			var locDirection = All.FirstOrDefault(x => x.Direction == direction);

			return locDirection ?? Default;
		}

		#endregion

		public override string ToString()
		{
			return Direction;
		}

		public static LocDirection Default = new LocDirection("");
		public static LocDirection LeftToRight = new LocDirection("ltr");
		public static LocDirection RightToLeft = new LocDirection("rtl");

		/// <summary>
		/// Static initializers run in order of declaration, so this list must stay below the
		/// instances; moved above them, it would hold nulls.
		/// </summary>
		public static List<LocDirection> All = new List<LocDirection>() { Default, LeftToRight, RightToLeft };
	}

	#endregion

	#region LocAlignment

	public class LocAlignment
	{
		public string Alignment { get; private set; }

		private LocAlignment()
		{
		}

		private LocAlignment(string alignment)
		{
			Alignment = alignment;
		}

		#region Implicit Conversions

		public static implicit operator string(LocAlignment locAlignment)
		{
			return locAlignment.Alignment;
		}

		public static implicit operator LocAlignment(string alignment)
		{
			alignment = alignment?.ToLower();

			// The same lookup as LocDirection: "Center" gives Center, and anything unmatched gives
			// Default.
			var locAlignment = All.FirstOrDefault(x => x.Alignment == alignment);

			return locAlignment ?? Default;
		}

		#endregion

		public override string ToString()
		{
			return Alignment;
		}

		public static LocAlignment Default = new LocAlignment("");
		public static LocAlignment Right = new LocAlignment("right");
		public static LocAlignment Left = new LocAlignment("left");
		public static LocAlignment Center = new LocAlignment("center");
		public static LocAlignment Justify = new LocAlignment("justify");

		/// <summary>
		/// Must stay below the instances it lists, for the same initialization-order reason as
		/// LocDirection.All.
		/// </summary>
		public static List<LocAlignment> All = new List<LocAlignment>() { Default, Right, Left, Center, Justify };
	}

	#endregion

	#region LocParams

	public class LocParams
	{
		private LocAlignment alignment = LocAlignment.Default;
		public LocAlignment Alignment
		{
			get { return alignment; }
			// Assigning null stores Default, so Alignment is never null; Direction below follows
			// the same rule.
			set { alignment = value ?? LocAlignment.Default; }
		}

		private LocDirection direction = LocDirection.Default;
		public LocDirection Direction
		{
			get { return direction; }
			set { direction = value ?? LocDirection.Default; }
		}

		public LocFormattingType LocFormattingType { get; set; }

		public LocParams()
		{
		}

		public LocParams(LocAlignment alignment, LocDirection direction, LocFormattingType locFormattingType)
		{
			// Assigning through the properties turns null arguments into the Default values.
			Alignment = alignment;
			LocFormattingType = locFormattingType;
			Direction = direction;
		}

		#region Implicit Conversions

		/// <summary>
		/// A single alignment, direction or formatting type can stand in for a full LocParams, with
		/// the other members left at their defaults.
		/// </summary>
		public static implicit operator LocParams(LocAlignment alignment)
		{
			return new LocParams
			{
				Alignment = alignment
			};
		}

		public static implicit operator LocParams(LocDirection direction)
		{
			return new LocParams
			{
				Direction = direction
			};
		}

		public static implicit operator LocParams(LocFormattingType formattingType)
		{
			return new LocParams
			{
				LocFormattingType = formattingType
			};
		}

		#endregion
	}

	#endregion
}
