using System;
using System.Globalization;
using Ixtarex.Util;

namespace Ixtarex.Templates
{
    /// <summary>
    /// A leaf of a template: a number, string, bool or null, or a reference to another object of
    /// the tree, given as its path of names from the object the template is applied to.
    /// </summary>
    public class TValue : TNode
    {
        public TValue(object value)
        {
            Value = value;
        }

        public TValue(TName name, object value) : this(value)
        {
            Name = name;
        }

        public object Value { get; }

        internal bool IsReference { get; set; }

        public override TNode Copy()
        {
            return CopyHeader(new TValue(Value) { IsReference = IsReference });
        }

        /// <summary>
        /// The value as the given type: numbers are narrowed, enums come from numbers or names,
        /// and other strings are parsed by StringConvert.
        /// </summary>
        internal object GetValue(Type type)
        {
            var value = Value;
            if (value == null || type.IsInstanceOfType(value))
                return value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, value);
            if (value is string && type != typeof(string))
            {
                var args = new object[] { value, Activator.CreateInstance(type) };
                var parse = typeof(StringConvert).GetMethod(nameof(StringConvert.TryParseString)).MakeGenericMethod(type);
                if (!(bool)parse.Invoke(null, args))
                    throw new TemplateException("Can't read '" + value + "' as " + type.Name + " at " + Path);
                return args[1];
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
