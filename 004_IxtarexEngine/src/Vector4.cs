using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Represents a vector with four coordinates, laid out as four sequential floats for native
    /// calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4
    {
#pragma warning disable 1591
        public float X;
        public float Y;
        public float Z;
        public float W;
#pragma warning restore 1591

        /// <summary>
        /// Registers the type converter programmatically, as Vector2 does.
        /// </summary>
        static Vector4()
        {
            System.ComponentModel.TypeDescriptor.AddAttributes(typeof(Vector4),
                new Attribute[] { new System.ComponentModel.TypeConverterAttribute(typeof(Vector4TypeConverter)) });
        }

        /// <summary>
        /// Constructs and initializes a Vector4.
        /// </summary>
        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}
