using Ixtarex.Engine;

namespace Ixtarex.Imaging
{
	/// <summary>
	/// Color in Lab space.
	/// Because of math complexity this should be used only when componentwise tweaking of image is needed.
	/// </summary>
	public struct LabColor
	{
		public float L;
		public float A;
		public float B;

		/// <summary>
		/// The parameter shadows the field, so this.L is needed to assign it.
		/// </summary>
		public LabColor(float L, float a, float b)
		{
			this.L = L;
			A = a;
			B = b;
		}

		public static explicit operator LabColor(Color color)
		{
			return FromRgb(color);
		}

		public static explicit operator Color(LabColor color)
		{
			return color.ToRgb();
		}

		/// <summary>
		/// Every conversion goes through XyzColor, so it costs both steps.
		/// </summary>
		public static LabColor FromRgb(Color color)
		{
			return XyzColor.FromRgb(color).ToLab();
		}

		public static LabColor FromXyz(XyzColor color)
		{
			return color.ToLab();
		}

		public Color ToRgb()
		{
			return XyzColor.FromLab(this).ToRgb();
		}

		public XyzColor ToXyz()
		{
			return XyzColor.FromLab(this);
		}
	}
}
