/*
 * Converts small value types to template nodes and back. Vector3, Vector2, Color32 and Color
 * become arrays of their components in field order. Angle is stored as degrees and Time as
 * seconds, each in a single value. The array converters accept only TArray nodes on read and read
 * elements by index name. The Angle and Time converters accept any node.
 */
using System;
using Ixtarex.Templates;

namespace Ixtarex.Engine.Templates
{
	internal class Vector3Converter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Vector3;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			Vector3 vector3 = (Vector3)sourceInstance;
			// Elements are written in X, Y, Z order, which ConvertFromTemplate reads back as
			// indices "0", "1" and "2".
			return new TArray()
			       {
			       	{ (TNode)new TValue(vector3.X), true },
			       	{ (TNode)new TValue(vector3.Y), true },
			       	{ (TNode)new TValue(vector3.Z), true }
			       };
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			// A scalar node is refused even when the target is Vector3.
			return typeof(Vector3).IsAssignableFrom(targetType) && sourceNode is TArray;
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			// For example, the array [1, 2.5, -3] gives Vector3(1, 2.5f, -3).
			return new Vector3(
				sourceNode.Node(TName.IndexName("0")).GetValue<float>(),
				sourceNode.Node(TName.IndexName("1")).GetValue<float>(),
				sourceNode.Node(TName.IndexName("2")).GetValue<float>());
		}
	}
	/// <summary>
	/// Stores a Color32 as four elements in R, G, B, A order.
	/// </summary>
	internal class Color32Converter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Color32;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			Color32 color = (Color32)sourceInstance;
			return new TArray
			{
				{ (TNode)new TValue(color.R), true },
				{ (TNode)new TValue(color.G), true },
				{ (TNode)new TValue(color.B), true },
				{ (TNode)new TValue(color.A), true }
			};
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			return typeof(Color32).IsAssignableFrom(targetType) && sourceNode is TArray;
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			// Each channel is read as a byte, so [255, 128, 0, 255] gives Color32(255, 128, 0,
			// 255).
			return new Color32(
				sourceNode.Node(TName.IndexName("0")).GetValue<byte>(),
				sourceNode.Node(TName.IndexName("1")).GetValue<byte>(),
				sourceNode.Node(TName.IndexName("2")).GetValue<byte>(),
				sourceNode.Node(TName.IndexName("3")).GetValue<byte>());
		}
	}
	/// <summary>
	/// Stores a Color as four float elements in R, G, B, A order.
	/// </summary>
	internal class ColorConverter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Color;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			Color color = (Color)sourceInstance;
			return new TArray
			{
				{ (TNode)new TValue(color.R), true },
				{ (TNode)new TValue(color.G), true },
				{ (TNode)new TValue(color.B), true },
				{ (TNode)new TValue(color.A), true }
			};
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			return typeof(Color).IsAssignableFrom(targetType) && sourceNode is TArray;
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			// For example, [1, 0.5, 0, 1] gives Color(1f, 0.5f, 0f, 1f).
			return new Color(
				sourceNode.Node(TName.IndexName("0")).GetValue<float>(),
				sourceNode.Node(TName.IndexName("1")).GetValue<float>(),
				sourceNode.Node(TName.IndexName("2")).GetValue<float>(),
				sourceNode.Node(TName.IndexName("3")).GetValue<float>());
		}
	}
	/// <summary>
	/// Stores an Angle as its degree value; 90 reads back through Angle.FromDegrees(90f).
	/// </summary>
	internal class AngleConverter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Angle;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			return new TValue(((Angle)sourceInstance).Degrees);
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			// No node-shape check is made; any node whose value reads as a float is accepted.
			return typeof(Angle).IsAssignableFrom(targetType);
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			return Angle.FromDegrees(sourceNode.GetValue<float>());
		}
	}
	/// <summary>
	/// Stores a Time as seconds; 2.5 reads back through Time.FromSeconds(2.5f).
	/// </summary>
	internal class TimeConverter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Time;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			return new TValue(((Time)sourceInstance).Seconds);
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			return typeof(Time).IsAssignableFrom(targetType);
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			return Time.FromSeconds(sourceNode.GetValue<float>());
		}
	}
	/// <summary>
	/// Stores a Vector2 as two elements in X, Y order.
	/// </summary>
	internal class Vector2Converter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Vector2;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			Vector2 vector2 = (Vector2)sourceInstance;
			return new TArray()
			       {
			       	{ (TNode)new TValue(vector2.X), true },
			       	{ (TNode)new TValue(vector2.Y), true }
			       };
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			return typeof(Vector2).IsAssignableFrom(targetType) && sourceNode is TArray;
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			// For example, [3, 4] gives Vector2(3f, 4f).
			return new Vector2(
				sourceNode.Node(TName.IndexName("0")).GetValue<float>(),
				sourceNode.Node(TName.IndexName("1")).GetValue<float>());
		}
	}
}
