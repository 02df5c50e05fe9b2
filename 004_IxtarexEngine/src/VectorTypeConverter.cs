/*
 * Converts the engine's vector-like types to and from comma-separated text and exposes each
 * component as an editable sub-property. Derived converters pass in the target type and the names
 * of its components. Each reflection helper strips zero-width spaces from a name, then looks for a
 * public instance property and falls back to a public field. ConvertFrom fills a fresh instance,
 * ConvertTo joins the component values, and GetProperties wraps each component in a descriptor
 * that reads and writes through the same helpers.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine
{
	public class VectorTypeConverter : TypeConverter
	{
		/// <summary>
		/// Type that ConvertFrom creates, also reported as the ComponentType of each sub-property.
		/// </summary>
		private Type type;
		/// <summary>
		/// Component names in text order; they may carry zero-width space prefixes, which every
		/// lookup strips.
		/// </summary>
		private string[] propertyNames;

		/// <summary>
		/// The vector types register their converters in their static constructors; running those
		/// when the module loads lets text parse before any member of a type was touched.
		/// </summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void RegisterConverters()
		{
			foreach (var vectorType in new[] { typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion), typeof(Color) })
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(vectorType.TypeHandle);
		}

		protected VectorTypeConverter(Type type, string[] propertyNames)
		{
			this.type = type;
			this.propertyNames = propertyNames;
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Created before parsing, so text with an unexpected number of components returns this
			// unfilled default instance.
			var obj = Activator.CreateInstance(type);

			// Input that is not a string, or is blank, returns the value the property already
			// holds, read through the context.
			if (value == null || !(value is string))
				return (context.PropertyDescriptor.GetValue(context.Instance));

			var x = (string)value;

			if (string.IsNullOrWhiteSpace(x))
				return (context.PropertyDescriptor.GetValue(context.Instance));

			var split = x.Split(',');

			// A single number fills every component; for example, "2" for a Vector3 gives X=Y=Z=2.
			if (split.Length == 1)
			{
				float val;

				// Text that fails to parse leaves val at 0 instead of throwing.
				float.TryParse(split[0], NumberStyles.Float, CultureInfo.InvariantCulture, out val);

				foreach (var property in propertyNames)					
					Set(obj, property, val);
			}				
			else if (split.Length == propertyNames.Length)
			{
				// One value per component in order, so "1, 2.5, 3" gives X=1, Y=2.5 and Z=3;
				// NumberStyles.Float accepts the spaces around each value.
				for (int i = 0; i < propertyNames.Length; i++)
				{
					float val;

					float.TryParse(split[i], NumberStyles.Float, CultureInfo.InvariantCulture, out val);

					Set(obj, propertyNames[i], val);
				}
			}
			
			return (obj);
		}

		/// <summary>
		/// Writes through reflection; when neither a property nor a field matches, nothing is
		/// written. Because instance is a boxed object, the write changes that box itself, and
		/// ConvertFrom returns that same box.
		/// </summary>
		private static void Set(object instance, string name, object value)
		{			
			var propertyInfo = instance.GetType().GetProperty(name.Trim('\u200B'), BindingFlags.Instance | BindingFlags.Public);

			if (propertyInfo != null)
			{
				propertyInfo.SetValue(instance, value, null);
				return;
			}

			var fieldInfo = instance.GetType().GetField(name.Trim('\u200B'), BindingFlags.Instance | BindingFlags.Public);

			if (fieldInfo != null)
				fieldInfo.SetValue(instance, value);
		}

		/// <summary>
		/// Returns null when no member matches, and ConvertTo then formats that component as an
		/// empty entry.
		/// </summary>
		private static object Get(object instance, string name)
		{
			var propertyInfo = instance.GetType().GetProperty(name.Trim('\u200B'), BindingFlags.Instance | BindingFlags.Public);

			if (propertyInfo != null)
				return propertyInfo.GetValue(instance, null);			

			var fieldInfo = instance.GetType().GetField(name.Trim('\u200B'), BindingFlags.Instance | BindingFlags.Public);

			if (fieldInfo != null)
				return fieldInfo.GetValue(instance);

			return null;
		}

		private static Type GetPropertyType(object instance, string name)
		{
			var propertyInfo = instance.GetType().GetProperty(name.Trim('\u200B'), BindingFlags.Instance | BindingFlags.Public);

			if (propertyInfo != null)
				return propertyInfo.PropertyType;

			var fieldInfo = instance.GetType().GetField(name.Trim('\u200B'), BindingFlags.Instance | BindingFlags.Public);

			if (fieldInfo != null)
				return fieldInfo.FieldType;

			return null;
		}


		/// <summary>
		/// Example: a Vector3 of (1, 2.5, 3) becomes "1, 2.5, 3", which ConvertFrom parses back to
		/// the same components.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext context,
			CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType != typeof(string))
				return base.ConvertTo(context, culture, value, destinationType);

			// Each component is formatted with the invariant culture, as parsing reads it.
			return string.Join(", ", propertyNames.Select(p => string.Format(CultureInfo.InvariantCulture, "{0}", Get(value, p))));
		}
		
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context,
	  object value, Attribute[] attributes)
		{
			// Each descriptor keeps the name from propertyNames, including any zero-width prefix,
			// and takes its type from the matching member of the given value.
			return new PropertyDescriptorCollection(
					propertyNames.Select(p => new VectorPropertyDescriptor(this, p, GetPropertyType(value, p))).ToArray());
		}

		
		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		private class VectorPropertyDescriptor : PropertyDescriptor
		{
			private Type propertyType;
			private VectorTypeConverter instance;

			public VectorPropertyDescriptor(VectorTypeConverter instance, string propertyName, Type propertyType)
					: base(propertyName, null)
			{
				this.propertyType = propertyType;
				this.instance = instance;
			}

			public override bool CanResetValue(object component)
			{
				return true;
			}

			public override Type ComponentType
			{
				get { return instance.type; }
			}

			public override bool IsReadOnly
			{
				get { return false; }
			}

			public override Type PropertyType
			{
				get { return propertyType; }
			}

			/// <summary>
			/// Resetting leaves the component unchanged.
			/// </summary>
			public override void ResetValue(object component) { }

			public override bool ShouldSerializeValue(object component)
			{
				// Reports that no component value needs to be persisted.
				return false;
			}

			public override object GetValue(object component)
			{
				return VectorTypeConverter.Get(component, this.Name);				
			}

			/// <summary>
			/// Writes into the object passed in; for a boxed struct, only that box changes.
			/// </summary>
			public override void SetValue(object component, object value)
			{
				VectorTypeConverter.Set(component, this.Name, value);
			}
		}
	}
}
