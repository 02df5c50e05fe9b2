/*
 * Abstract navigation-mesh settings: subclasses supply a version and per-area link and polygon
 * colours.
 */
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public abstract class NavMeshConfigComponent : Component
    {
        public abstract int Version { get; }

        /// <summary>
        /// Null unless a subclass overrides it, so callers must allow no map.
        /// </summary>
        public virtual System.Collections.Generic.Dictionary<string, int> VolumeAreas => null;

        public abstract Color GetLinkColor(int area);
        public abstract Color GetPolyColor(int area);
    }
}
