/*
 * Wraps a System.Type for property display, showing its full name and exposing its base type as
 * another ClassType.
 */
using Ixtarex.Util;
using System;

using System.ComponentModel;

namespace Ixtarex.Engine.UI.Flash.Display
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class ClassType
    {
        private Type type;

        public ClassType BaseType
        {
            get
            {
                // A new wrapper is built on each read, and the result is null once
                // MoreReflection.BaseType reports no base.
                return MoreReflection.BaseType(type) != null ? new ClassType(MoreReflection.BaseType(type)) : null;
            }
        }

        public ClassType(Type type)
        {
            this.type = type;
        }
        public override string ToString()
        {
            return type.FullName;
        }
    }
}
