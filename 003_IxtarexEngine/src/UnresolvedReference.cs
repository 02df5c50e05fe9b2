using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public static class UnresolvedReference
    {
        /// <summary>
        /// Sets a value read from a stream on the object's field or property; a reference to a game
        /// object or component is resolved against the world first.
        /// </summary>
        public static void ResolveAndSetValue(object obj, object value, FieldOrPropertyInfo property)
        {
            var reference = value as BitStream.IUnresolvedReference;
            property.SetValue(obj, reference != null ? reference.Resolve() : value);
        }
    }
}
