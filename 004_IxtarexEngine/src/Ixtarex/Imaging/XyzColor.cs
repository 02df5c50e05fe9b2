/*
 * Converts colors between RGB Color, XYZ and Lab components, and LabColor relies on FromLab and
 * ToLab for its own conversions. RGB to Lab therefore runs FromRgb then ToLab, and Lab to RGB runs
 * FromLab then ToRgb. XYZ values are kept on a 0 to 100 scale, which ToRgb and ToLab divide back
 * out.
 */
using Ixtarex.Engine;

namespace Ixtarex.Imaging
{
	/// <summary>
	/// Color in Xyz space.
	/// Because of math complexity this should be used only when componentwise tweaking of image is needed.
	/// </summary>
	public struct XyzColor
	{
		public float X;
		public float Y;
		public float Z;

		public XyzColor(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public static explicit operator XyzColor(Color color)
		{
			return FromRgb(color);
		}

		public static explicit operator Color(XyzColor color)
		{
			return color.ToRgb();
		}

		public static XyzColor FromRgb(Color color)
		{
			float r = color.R;
			float g = color.G;
			float b = color.B;

			// Each channel is linearized with the sRGB transfer curve: values above 0.04045 use
			// the power segment and smaller ones the linear segment, so 0.5 becomes about 0.214.
			if (r > 0.04045f)
			{
				r = GameMath.Pow((r + 0.055f) / (1 + 0.055f), 2.4f);
			}
			else
			{
				r /= 12.92f;
			}

			if (g > 0.04045f)
			{
				g = GameMath.Pow((g + 0.055f) / (1 + 0.055f), 2.4f);
			}
			else
			{
				g /= 12.92f;
			}

			if (b > 0.04045f)
			{
				b = GameMath.Pow((b + 0.055f) / (1 + 0.055f), 2.4f);
			}
			else
			{
				b /= 12.92f;
			}

			r *= 100;
			g *= 100;
			b *= 100;

			float newX = r * 0.4124f + g * 0.3576f + b * 0.1805f;
			float newY = r * 0.2126f + g * 0.7152f + b * 0.0722f;
			float newZ = r * 0.0193f + g * 0.1192f + b * 0.9505f;

			return new XyzColor
			{
				X = newX,
				Y = newY,
				Z = newZ
			};
		}

		public static XyzColor FromLab(LabColor color)
		{
			var yr = (color.L + 16) / 116f;
			var xr = color.A / 500f + yr;
			var zr = yr - color.B / 200f;

			var or = xr * xr * xr;
			var oy = yr * yr * yr;
			var oz = zr * zr * zr;

			// Cubes above 0.008856 are used directly; smaller ones invert the linear segment that
			// ToLab applies, so dark colors map back to the same ratios.
			if (oy > 0.008856f)
			{
				yr = oy;
			}
			else
			{
				yr = (yr - 16f / 116f) / 7.787f;
			}

			if (or > 0.008856f)
			{
				xr = or;
			}
			else
			{
				xr = (xr - 16f / 116f) / 7.787f;
			}

			if (oz > 0.008856f)
			{
				zr = oz;
			}
			else
			{
				zr = (zr - 16f / 116f) / 7.787f;
			}

			// Scales by the same white reference that ToLab divides by, so L = 100 with A = B = 0
			// gives (95.047, 100, 108.883).
			float xr100 = 95.047f * xr;
			float yr100 = 100 * yr;
			float zr100 = 108.883f * zr;

			return new XyzColor(xr100, yr100, zr100);
		}

		public Color ToRgb()
		{
			float _X = X / 100f;
			float _Y = Y / 100f;
			float _Z = Z / 100f;

			float newR = _X * 3.2406f + _Y * -1.5372f + _Z * -0.4986f;
			float newG = _X * -0.9689f + _Y * 1.8758f + _Z * 0.0415f;
			float newB = _X * 0.0557f + _Y * -0.2040f + _Z * 1.0570f;

			// Applies the inverse of the transfer curve used in FromRgb to each channel; results
			// are returned without clamping, so XYZ values outside the RGB range give channels
			// outside 0 to 1.
			if (newR > 0.0031308f)
			{
				newR = 1.055f * GameMath.Pow(newR, (1 / 2.4f)) - 0.055f;
			}
			else
			{
				newR = 12.92f * newR;
			}

			if (newG > 0.0031308f)
			{
				newG = 1.055f * GameMath.Pow(newG, (1 / 2.4f)) - 0.055f;
			}
			else
			{
				newG = 12.92f * newG;
			}

			if (newB > 0.0031308f)
			{
				newB = 1.055f * GameMath.Pow(newB, (1 / 2.4f)) - 0.055f;		
			}
			else
			{
				newB = 12.92f * newB;
			}
			return new Color(newR, newG, newB, 1f);
		}

		public LabColor ToLab()
		{
			float yr100 = Y / 100.000f;
			float xr100 = X / 95.047f;
			float zr100 = Z / 108.883f;

			if (xr100 > 0.008856f)
			{
				xr100 = GameMath.Pow(xr100, 1 / 3f);
			}
			else
			{
				xr100 = (7.787f * xr100) + (16f / 116f);
			}

			if (yr100 > 0.008856f)
			{
				yr100 = GameMath.Pow(yr100, 1 / 3f);
			}
			else
			{
				yr100 = (7.787f * yr100) + (16f / 116f);
			}

			if (zr100 > 0.008856f)
			{
				zr100 = GameMath.Pow(zr100, 1 / 3f);
			}
			else
			{
				zr100 = (7.787f * zr100) + (16f / 116f);
			}

			// L depends only on Y, while A and B compare X and Z against Y; white, with all three
			// ratios equal to 1, gives L = 100 and A = B = 0.
			float newL = (116 * yr100) - 16;
			float newA = 500 * (xr100 - yr100);
			float newB = 200 * (yr100 - zr100);

			return new LabColor(newL, newA, newB);
		}
	}
}
