/*
 * Converts colors between RGB Color and hue, saturation and value components, with the explicit
 * casts delegating to FromRgb and ToRgb. FromRgb derives hue from whichever channel is largest,
 * and ToRgb rebuilds a fully saturated hue color with HueToRgb before applying saturation and then
 * value through Color's ToWhite and ToBlack.
 */
using System;
using Ixtarex.Engine;

namespace Ixtarex.Imaging
{
	/// <summary>
	/// Represents color in Hue Saturation Value space.
	/// </summary>
	public struct HsvColor
	{
		/// <summary>
		/// Color hue in range from 0 to 1.
		/// </summary>
		public float H;

		/// <summary>
		/// Color saturation in range from 0 to 1.
		/// </summary>
		public float S;

		/// <summary>
		/// Color value (brightness) in range from 0 to 1
		/// </summary>
		public float V;

		public HsvColor(float h, float s, float v)
		{
			H = h;
			S = s;
			V = v;
		}

		public static explicit operator HsvColor(Color color)
		{
			return FromRgb(color);
		}

		public static explicit operator Color(HsvColor color)
		{
			return color.ToRgb();
		}

		public static HsvColor FromRgb(Color color)
		{
			float r = color.R;
			float g = color.G;
			float b = color.B;

			float min = Math.Min(r, Math.Min(g, b));
			float max = Math.Max(r, Math.Max(g, b));
			float delta = max - min;

			float h = 0;
			float s = 0;
			float v = max;

			// Gray input (delta 0) leaves hue and saturation at 0, which also keeps the code from
			// dividing by delta or by a zero max.
			if (delta != 0)
			{
				s = delta / max;

				float deltaR = ((max - r) / 6f + delta / 2f) / delta;
				float deltaG = ((max - g) / 6f + delta / 2f) / delta;
				float deltaB = ((max - b) / 6f + delta / 2f) / delta;

				// Pure red (1, 0, 0) gives deltaG = deltaB = 2/3, so h = 0; pure green gives h =
				// 1/3 + deltaR - deltaB = 1/3.
				if (r == max)
				{
					h = deltaB - deltaG;
				}
				else if (g == max)
				{
					h = 0.33333333f + deltaR - deltaB;
				}
				else if (b == max)
				{
					h = 0.66666666f + deltaG - deltaR;
				}

				if (h < 0f)
				{
					h += 1f;
				}

				if (h > 1f)
				{
					h -= 1f;
				}
			}

			return new HsvColor { H = h, S = s, V = v };
		}

		public Color ToRgb()
		{
			var hueColor = HueToRgb(H);

			return hueColor.ToWhite(1f - S).ToBlack(1f - V);
		}

		private static Color HueToRgb(float hue)
		{
			// t is the position inside the current sixth of the hue circle; hue 0.25 gives t =
			// 0.5, and the second branch yields (0.5, 1, 0).
			float t = (hue * 6f) % 1f;

			if(hue < 1f/6f)
			{
				return new Color(1f, t, 0, 1f);
			}

			if (hue < 2f / 6f)
			{
				return new Color(1f - t, 1f, 0, 1f);
			}

			if (hue < 3f / 6f)
			{
				return new Color(0f, 1f, t, 1f);
			}

			if (hue < 4f / 6f)
			{
				return new Color(0f, 1f - t, 1f, 1f);
			}

			if (hue < 5d / 6d)
			{
				return new Color(t, 0f, 1f, 1f);
			}

			if (hue < 1f)
			{
				return new Color(1f, 0f, 1f - t, 1f);
			}

			// A hue of 1 or more falls through to red, the same color as hue 0.
			return new Color(1f, 0f, 0f, 1f);
		}
	}
}
