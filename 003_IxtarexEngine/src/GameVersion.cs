using System;
using System.Linq;
using System.Globalization;

namespace Ixtarex.Engine
{
	/// <summary>
	/// GameVersion class offering some handy comparison mechanisms and auto-parsing out of the box
	/// 
	/// Instance Members:
	///		FullVersion
	///		MajorVersion
	///		MinorVersion
	///		Hotfix
	///		TrailingLetters (Non-numbered trailing chars)
	///
	/// Operators implemented:
	///		All equality, comparison, and conditional operators.
	/// </summary>
	public class GameVersion : IComparable<GameVersion>, IComparable
	{
		public string FullVersion { get; private set; }

		public int MajorVersion { get; private set; }

		public int MinorVersion { get; private set; }

		public int Hotfix { get; private set; }

		public string TrailingLetters { get; private set; } = "";

		public GameVersion(string verison)
		{
			FullVersion = verison ?? "";
			Parse(FullVersion);
		}

		private void Parse(string version)
		{
			var numbers = version.Split(new char[] { '.' });

			// Without at least 3 values - it's a malformed or invalid version
			if (numbers.Length < 3)
			{
				// Fewer than three parts leaves every number at 0 and TrailingLetters empty, while
				// FullVersion still keeps the raw text.
				return;
			}

			int[] tmpVersion = new int[numbers.Length];

			for (int i = 0; i < numbers.Length; i++)
			{
				if (Int32.TryParse(numbers[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
				{
					tmpVersion[i] = parsed;
				}
				else
				{
					// -1 marks a part that failed to parse, so a literal "-1" in the text is
					// treated the same as a non-number.
					tmpVersion[i] = -1;
				}
			}

			// A part that failed to parse leaves that field at its default of 0.
			if (tmpVersion[0] != -1)
			{
				MajorVersion = tmpVersion[0];
			}

			if (tmpVersion[1] != -1)
			{
				MinorVersion = tmpVersion[1];
			}

			if (tmpVersion[2] != -1)
			{
				Hotfix = tmpVersion[2];
			}
			else
			{
				// For a hotfix like "7b", this takes the leading digits, giving Hotfix 7 and
				// TrailingLetters "b". With no leading digits, Hotfix stays 0 and the whole part
				// becomes the letters.
				var numburArray = numbers[2].TakeWhile(char.IsDigit).ToArray();
				string numbersStr = new string(numburArray);
				Int32.TryParse(numbersStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tmp);
				Hotfix = tmp;
				TrailingLetters = numbers[2].Substring(numbersStr.Length);
			}
		}
		
		public override string ToString()
		{
			return FullVersion.ToString();
		}

		public int CompareTo(GameVersion other)
		{
			// Any one field decides in order major, minor, hotfix, then letters. For example,
			// 2.0.0 is greater than 1.9.9.
			int MajorComp	= MajorVersion.CompareTo(other.MajorVersion);
			int MinorComp	= MinorVersion.CompareTo(other.MinorVersion);
			int HotfixComp	= Hotfix.CompareTo(other.Hotfix);
			// Letter suffixes compare ordinally, the same in every culture.
			int LetterComp	= Math.Sign(string.CompareOrdinal(TrailingLetters, other.TrailingLetters));

			if (MajorComp != 0)
			{
				return MajorComp;
			}
			
			if (MinorComp != 0)
			{
				return MinorComp;
			}
			
			if (HotfixComp != 0)
			{
				return HotfixComp;
			}

			return LetterComp;
		}

		public int CompareTo(object obj)
		{
			return CompareTo((GameVersion)obj);
		}

		public static bool operator <(GameVersion a, GameVersion b)
		{
			// This checks for exactly -1 and 1. That holds here because every branch returns an
			// int CompareTo or string CompareTo result.
			return a.CompareTo(b) == -1;
		}

		public static bool operator >(GameVersion a, GameVersion b)
		{
			return a.CompareTo(b) == 1;
		}

		public static bool operator <=(GameVersion a, GameVersion b)
		{
			return a.CompareTo(b) <= 0;
		}

		public static bool operator >=(GameVersion a, GameVersion b)
		{
			return a.CompareTo(b) >= 0;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			GameVersion other = obj as GameVersion;

			if (other == null)
			{
				return false;
			}

			return CompareTo(other) == 0;
		}

		public bool Equals(GameVersion p)
		{
			if (p == null)
			{
				return false;
			}

			return CompareTo(p) == 0;
		}

		public override int GetHashCode()
		{
			// The hash comes from the parsed fields, as equality does.
			return HashCode.Combine(MajorVersion, MinorVersion, Hotfix, TrailingLetters);
		}

		public static bool operator ==(GameVersion a, GameVersion b)
		{
			// Can't call == as it would lead to recursion. We need to stick to referential equality first :)
			if (((object)a) == ((object)b))
			{
				return true;
			}

			if (((object)a) == null || ((object)b) == null)
			{
				return false;
			}

			// Both sides are non-null here, so CompareTo cannot receive a null argument.
			return a.CompareTo(b) == 0;
		}

		public static bool operator !=(GameVersion a, GameVersion b)
		{
			return !(a == b);
		}

		/// <summary>
		/// A null string becomes an empty version with every number at 0, not a null reference.
		/// </summary>
		public static implicit operator GameVersion(string version)
		{
			return new GameVersion(version);
		}

		public static implicit operator string(GameVersion version)
		{
			return version.FullVersion;
		}
	}
}
