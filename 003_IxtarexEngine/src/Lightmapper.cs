/*
 * Holds editor-only lightmap components: a holder for precompute, packing and bake settings, and
 * tag components that claim a game object's mesh components. The tag base class computes its
 * meshes by starting from the active, statically batchable meshes in its game object's
 * AllComponents. It then subtracts the meshes claimed by other active tags, asking each of them
 * for its own MeshComponents in turn. The ignore tag only sets the inherited Ignore flag. Each
 * class maps its property names to IFastAccess tokens and defers unknown names to its base class
 * one level up.
 */
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Ixtarex.Templates;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Ixtarex.OnlinePlatform;
using Ixtarex.Logs;
using System.Diagnostics.CodeAnalysis;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Three bake settings stored as plain auto-properties, defaulting to 1, 1 and white, with no
    /// validation on assignment.
    /// </summary>
    [Component("Graphics/Lightmap/Lightmap Parameters")]
    [EditorOnly]
    [KeepInHeadlessMode(false)]
    public class LightmapParametersComponent : Component, IFastAccess
    {
        [Category("010.Precompute")]
        public float OutputPixelSize { get; set; } = 1;

        [Category("020.Packing")]
        public float ChartsScale { get; set; } = 1;

        [Category("039.Bake")]
        public Color TransparencyColor { get; set; } = Color.White;

        /// <summary>
        /// Token numbers 1 to 3 must match the GetFastToken table below. Renumbering only one side
        /// sends values to the wrong property.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
                base.SetBaseFastValue(token, level - 1, value);
            else
            {
                switch (token)
                {
                    case 1:
                        OutputPixelSize = (float)value;
                        break;
                    case 2:
                        ChartsScale = (float)value;
                        break;
                    case 3:
                        TransparencyColor = (Color)value;
                        break;
                    default:
                        throw new FastAccessException(token);

                }
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level != 0)
                return base.GetBaseFastValue(token, level - 1);
            else
            {
                switch (token)
                {
                    case 1:
                        return OutputPixelSize;
                    case 2:
                        return ChartsScale;
                    case 3:
                        return TransparencyColor;
                    default:
                        throw new FastAccessException(token);

                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(3)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LightmapParametersComponent","OutputPixelSize"),1 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LightmapParametersComponent","ChartsScale"),2 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LightmapParametersComponent","TransparencyColor"),3 },
                };
            }

            // Unknown names fall through to Component with level + 1, and the result is packed
            // with the level from bit 24 up.
            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return Component.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }

    /// <summary>
    /// Base component for both Ignore and Force tags
    /// </summary>
    public abstract class BaseTagLightmapComponent : TagComponent, IFastAccess
    {
        public IEnumerable<MeshComponent> MeshComponents
        {
            // Where and Except are deferred, so the returned sequence is rebuilt each time it is
            // enumerated, and that includes the other tags' MeshComponents lookups.
            get
            {
                //start with the active, statically batchable mesh components
                var components = GameObject.AllComponents.OfType<MeshComponent>().Where(m => m.Active && m.GetStaticallyBatchable(false));

                //remove the mesh components claimed by the other active lightmap tag components
                var selfTag = default(BaseTagLightmapComponent);
                // Inactive tags are skipped, so they claim no meshes.
                foreach (var lightmapTag in GameObject.AllComponents.OfType<BaseTagLightmapComponent>())
                {
                    if (!lightmapTag.Active)
                        continue;

                    // Of several active tags on this same game object, only the first in
                    // AllComponents counts. If that first tag is this one, it is skipped below;
                    // otherwise its meshes are removed from this tag's result.
                    if (lightmapTag.GameObject == GameObject)
                    {
                        //only the first active tag on the same game object is taken into account
                        if (selfTag != null)
                            continue;

                        selfTag = lightmapTag;
                    }

                    //don't ever count this specific tag
                    if (lightmapTag == this)
                        continue;

                    // Except also drops duplicates. Example: meshes M1, M2 and M3, with another
                    // active tag yielding M2, leave M1 and M3.
                    var excludeComponents = lightmapTag.MeshComponents;
                    components = components.Except(excludeComponents);

                    //stop when empty
                    if (!components.Any())
                        break;
                }

                return components;
            }
        }
        

        protected BaseTagLightmapComponent()
        {

        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [SuppressMessage("Microsoft.Maintainability", "CA1507:UseNameofInPlaceOfString", MessageId = "token", Justification = "Incorrect warning")]
        void IFastAccess.SetFastValue(int token,int level, object value)
        {
            // MeshComponents has no setter, so every token at this level is silently ignored
            // instead of throwing.
            if (level != 0)
                base.SetBaseFastValue(token, level - 1, value);
            else
            {
                switch (token)
                {
                    default:
                        break;

                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [SuppressMessage("Microsoft.Maintainability", "CA1507:UseNameofInPlaceOfString", MessageId = "token", Justification = "Incorrect warning")]
        object IFastAccess.GetFastValue(int token,int level)
        {
            if (level != 0)
                return base.GetBaseFastValue(token, level - 1);
            else
            {
                switch (token)
                {
                    // This returns the deferred sequence itself, so a caller that enumerates it
                    // later sees the tags as they are at that time.
                    case 1:
                        return MeshComponents;
                    default:
                        throw new FastAccessException(token);

                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(1)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.BaseTagLightmapComponent","MeshComponents"),1 },
                };
            }

            // Names not found here go to TagComponent at level + 1.
            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return TagComponent.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }

    [Component("Graphics/Lightmap/Tag Lightmap Ignore")]
    [EditorOnly]
    [KeepInHeadlessMode(false)]
    public class TagLightmapIgnoreComponent : BaseTagLightmapComponent, IFastAccess
    {
        public TagLightmapIgnoreComponent()
        {
            // Sets the inherited Ignore flag; mesh selection itself comes from the base class.
            Ignore = true;
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [SuppressMessage("Microsoft.Maintainability", "CA1507:UseNameofInPlaceOfString", MessageId = "token", Justification = "Incorrect warning")]
        void IFastAccess.SetFastValue(int token,int level, object value)
        {
            if (level != 0)
                base.SetBaseFastValue(token, level - 1, value);
            else
            {
                switch (token)
                {
                    default:
                        break;
                    
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [SuppressMessage("Microsoft.Maintainability", "CA1507:UseNameofInPlaceOfString", MessageId = "token", Justification = "Incorrect warning")]
        object IFastAccess.GetFastValue(int token,int level)
        {
            // This class declares no properties of its own, so level 0 reads return null instead
            // of throwing.
            if (level != 0)
                return base.GetBaseFastValue(token, level - 1);
            else
            {
                switch (token)
                {
                    default:
                        return null;

                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                // The table is empty, so every name falls through to BaseTagLightmapComponent with
                // level + 1. A key naming that base's MeshComponents resolves to 1 | (1 << 24) =
                // 16777217 here.
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(0)
                {
                };
            }

            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return BaseTagLightmapComponent.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }
}
