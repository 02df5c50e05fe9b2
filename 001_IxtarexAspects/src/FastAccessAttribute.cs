using System;

namespace Ixtarex.Aspects
{
    /// <summary>
    /// If applied to a type it adds support for fast member access.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property)]
    public class FastAccessAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FastAccessAttribute"/> class.
        /// </summary>
        public FastAccessAttribute()
        {
        }
    }
}
