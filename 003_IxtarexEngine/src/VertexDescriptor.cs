/*
 * Builds and caches, per vertex struct type, the layout the renderer reads: the stride, then for
 * each field marked with a VertexAttribute subclass its attribute slot, byte offset, component
 * type and component count. The attribute subclasses turn their constructor index into a
 * VertexAttributes slot. FromType hands each type to Build once per cache entry, so later calls
 * for the same type return the same VertexDescriptor.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Vertex attribute slots; the low byte is the renderer's attribute number.
    /// </summary>
    public enum VertexAttributes
    {
        Position = 0,
        Normal = 1,
        Color0 = 2,
        Color1 = 3,
        Texture0 = 4,
        Texture1 = 5,
        Texture2 = 6,
        Texture3 = 7,
    }

    /// <summary>
    /// Marks the field of a vertex struct that holds an attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class VertexAttribute : Attribute
    {
        public abstract VertexAttributes Attribute { get; }
    }

    public class VertexPositionAttribute : VertexAttribute
    {
        public override VertexAttributes Attribute { get { return VertexAttributes.Position; } }
    }

    public class VertexColorAttribute : VertexAttribute
    {
        readonly int index;
        public VertexColorAttribute(int index) { this.index = index; }
        /// <summary>
        /// Index 0 gives Color0 (2) and index 1 gives Color1 (3); the index is added to the enum
        /// value without a range check.
        /// </summary>
        public override VertexAttributes Attribute { get { return VertexAttributes.Color0 + index; } }
    }

    public class VertexTextureAttribute : VertexAttribute
    {
        readonly int index;
        public VertexTextureAttribute(int index) { this.index = index; }
        public override VertexAttributes Attribute { get { return VertexAttributes.Texture0 + index; } }
    }

    /// <summary>
    /// The layout of a vertex struct, read from its field attributes, in the form the renderer
    /// takes.
    /// </summary>
    public class VertexDescriptor
    {
        /// <summary>
        /// Shared by every caller across threads; under contention GetOrAdd may run Build more than
        /// once for one type, but only one result is stored and returned to all callers.
        /// </summary>
        static readonly ConcurrentDictionary<Type, VertexDescriptor> descriptors = new ConcurrentDictionary<Type, VertexDescriptor>();

        public GlitchVertexDescriptor GlitchDescriptor { get; private set; }

        public static VertexDescriptor FromType(Type vertexType)
        {
            return descriptors.GetOrAdd(vertexType, Build);
        }

        static unsafe VertexDescriptor Build(Type vertexType)
        {
            var descriptor = new GlitchVertexDescriptor { Stride = Marshal.SizeOf(vertexType) };
            foreach (FieldInfo field in vertexType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = field.GetCustomAttribute<VertexAttribute>();
                if (attribute == null)
                    continue;
                // Checked before the count grows, so the descriptor never holds more than
                // MaxAttributes entries; the exception leaves nothing cached for the type.
                if (descriptor.AttributeCount == GlitchVertexDescriptor.MaxAttributes)
                    throw new ArgumentException("Too many vertex attributes in " + vertexType.Name);
                int i = descriptor.AttributeCount++;
                descriptor.Attributes[i] = (byte)attribute.Attribute;
                descriptor.Offsets[i] = (ushort)Marshal.OffsetOf(vertexType, field.Name);
                // Color32 is four normalised bytes; every other field is made of floats.
                bool bytes = field.FieldType == typeof(Color32);
                descriptor.ComponentTypes[i] = (byte)(bytes ? GlitchVertexDescriptor.UnsignedByteNormalized : GlitchVertexDescriptor.Float);
                // A Vector3 field is 12 bytes, so it gets 12 / 4 = 3 float components.
                descriptor.ComponentCounts[i] = (byte)(bytes ? 4 : Marshal.SizeOf(field.FieldType) / sizeof(float));
            }
            return new VertexDescriptor { GlitchDescriptor = descriptor };
        }
    }
}
