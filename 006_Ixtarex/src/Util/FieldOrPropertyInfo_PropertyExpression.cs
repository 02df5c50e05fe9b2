/*
 * Gets and sets a property through delegates compiled from expression trees rather than by
 * reflective invocation. The delegates are built once, on the first GetValue or SetValue, and
 * reused for every later call.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Ixtarex.Util
{
	public class FieldOrPropertyInfo_PropertyExpression : FieldOrPropertyInfo_Property
	{
		private bool compiled;
		private Action<object, object> setValue;
		private Func<object, object> getValue;

		internal FieldOrPropertyInfo_PropertyExpression(PropertyInfo property) : base(property) { }

		public override object GetValue(object obj)
		{
			Compile();

			return getValue(obj);
		}

		public override void SetValue(object obj, object value)
		{
			Compile();
			setValue(obj, value);
		}

		private void Compile()
		{
			if (!compiled)
			{
				var objectParameter = Expression.Parameter(typeof(object), "instance");
				// Value-type declaring types are unboxed and reference types are cast, and static
				// properties get a null target. Incoming values are converted to the property
				// type, so a value of the wrong type throws InvalidCastException.
				var instance = Property.DeclaringType.IsValueType ? Expression.Unbox(objectParameter, Property.DeclaringType) : Expression.Convert(objectParameter, Property.DeclaringType);
				var value = Expression.Parameter(typeof(object), "value");
				var convertedValue = Expression.Convert(value, Property.PropertyType);
				var cast = Expression.Property(IsStatic ? null : instance, Property);

				// Each delegate is built only when the base reports the property settable or
				// gettable; otherwise its field stays null.
				if (Settable)
				{
					setValue = Expression.Lambda<Action<object, object>>(Expression.Assign(cast, convertedValue), objectParameter, value).Compile();
				}

				if (Gettable)
				{
					getValue = Expression.Lambda<Func<object, object>>(Expression.Convert(cast, typeof(object)), objectParameter).Compile();
				}

				compiled = true;
			}
		}
	}
}
