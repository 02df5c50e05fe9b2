/*
 * Defines the editor-facing light components and a manager that fills shader globals from them.
 * The directional, point, spot and area components set their native light type in the constructor.
 * Their properties forward to native getters and setters on the light. The dominant directional
 * light writes its color times intensity into a single global shader parameter whenever either one
 * changes, and again on activation and deactivation. On each render the manager ranks the active
 * dynamic lights against the camera and pushes one of them into the light1 globals, but only when
 * its values differ from the previous render. Every class also maps its property names to
 * IFastAccess tokens and defers unknown names to its base class, one level up.
 */
using System;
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
    /// A directional light that is static, has direct lighting disabled and generates a light mask.
    /// It publishes its color scaled by its intensity through the dominantLightIntensity global.
    /// </summary>
    [Component("Graphics/Lighting/Dominant Directional Light", true)]
    [SuppressMessage("csupgrade", "CS0108", Justification = "new component for new engine")]
    public class DominantDirectionalLightComponent : DirectionalLightComponent, IFastAccess
    {
        /// <summary>
        /// Chains to the node-taking constructor, so both forms run the same setup.
        /// </summary>
        public DominantDirectionalLightComponent() : this(IntPtr.Zero) { }

        public DominantDirectionalLightComponent(IntPtr sceneNode) : base(sceneNode)
        {
            // The light type is set before the flags and property values below are applied to the
            // native light.
            SetLightType_private(LightType.Directional);
            SetDisableDirectLighting(true);
            SetGenerateLightMask(true);
            LightUsage = LightComponent.Usage.Static;
            // This assignment goes through the overriding LightColor setter, so it also runs
            // ApplyIntensity. Constructing one therefore writes black, scaled by the current
            // intensity, into the global.
            LightColor = Color.Black;
        }

        /// <summary>
        /// Re-declared with new only to attach attributes. Browsable(false) keeps it out of
        /// property grids, while reads and writes still reach the base property.
        /// </summary>
        [TemplateIgnore(true)]
        [Browsable(false)]
        public new LightComponent.Usage LightUsage { get { return base.LightUsage; } set { base.LightUsage = value; } }

        /// <summary>
        /// The light color, black by default. <br />
        /// The intensity is applied on top of the color for the global shader value
        /// </summary>
        [Category("General")]
        public override Color LightColor
        {
            get { return base.LightColor; }
            set
            {
                // The native color is stored first. The global is then rebuilt from the new color
                // and the current intensity, so the two stay in step.
                SetLightColor(value);
                ApplyIntensity(value, LightIntensity);
            }
        }

        [Category("General")]
        public override float LightIntensity
        {
            get { return base.LightIntensity; }
            set
            {
                // As with LightColor, the global is rebuilt from the current color and the new
                // intensity right after the native value is stored.
                base.LightIntensity = value;
                ApplyIntensity(LightColor, value);
            }
        }

        /// <summary>
        /// Converts the color to linear gamma, scales it by the intensity and stores it in the global shader parameter
        /// </summary>
        private static void ApplyIntensity(Color color, float intensity)
        {
            // Example: a linear color of (0.5, 0.25, 1.0) with intensity 2 becomes (1.0, 0.5,
            // 2.0). The parameter is global and holds one value, so whichever dominant light
            // writes last sets it.
            var linearGamma = color.ToLinearGamma();
            Material.GetGlobalParameter("dominantLightIntensity").SetValue(new Vector3(linearGamma.R * intensity, linearGamma.G * intensity, linearGamma.B * intensity));
        }

        /// <summary>
        /// Reapplies the light values to the global shader parameter on the world context once activated, unless the light was destroyed meanwhile
        /// </summary>
        public override void OnActivate()
        {
            base.OnActivate();

            // The reapply is posted to the world context instead of running here, so it runs
            // later. By then the component may have been destroyed, which is what the check inside
            // guards against.
            World.Context.Post(delegate (object x)
            {
                if (!Destroyed)
                {
                    ApplyIntensity(LightColor, LightIntensity);
                }
            }, null);
        }

        /// <summary>
        /// When a dominant light is deactivated, mark the global intensity value as 0
        /// </summary>
        public override void OnDeactivate()
        {
            base.OnDeactivate();

            // Black with intensity 0 writes a zero vector, so the dominant contribution is off
            // while the light is inactive.
            ApplyIntensity(Color.Black, 0);
        }

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            // A nonzero level means the token belongs to a base class. Each hop up the hierarchy
            // removes one level until the owning class handles it at level 0.
            if (level != 0)
                base.SetBaseFastValue(token, level - 1, value);
            else
            {
                switch (token)
                {
                    // Token numbers must match the ones registered in GetFastToken. Renumbering one side
                    // only would make the value land in the wrong property.
                    case 1:
                        // The casts trust the caller. A value of the wrong type for the token
                        // raises InvalidCastException.
                        LightUsage = (LightComponent.Usage)value;
                        break;
                    case 2:
                        LightColor = (Color)value;
                        break;
                    case 3:
                        LightIntensity = (float)value;
                        break;
                    default:
                        // Tokens other than 1 to 3 at this level throw rather than being ignored.
                        throw new FastAccessException(token);

                }
            }
        }

        /// <summary>
        /// Uses the same level handling and token numbers as SetFastValue.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level != 0)
                return base.GetBaseFastValue(token, level - 1);
            else
            {
                switch (token)
                {
                    case 1:
                        return LightUsage;
                    case 2:
                        return LightColor;
                    case 3:
                        return LightIntensity;
                    default:
                        throw new FastAccessException(token);

                }
            }
        }

        /// <summary>
        /// On a static method, Synchronized locks on the type. The lazy creation of fastTokens
        /// therefore happens once even when callers run concurrently.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(3)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.DominantDirectionalLightComponent","LightUsage"),1 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.DominantDirectionalLightComponent","LightColor"),2 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.DominantDirectionalLightComponent","LightIntensity"),3 },
                };
            }

            // A name not declared here is looked up in the base class with level + 1. Each class
            // the lookup falls through adds one, so level records how far up the match was found.
            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return DirectionalLightComponent.GetFastToken(fastTokenKey, level + 1);

            // The level is packed from bit 24 up and the local token sits in the low bits.
            // Example: LightColor found here at level 0 gives 2, while a base property with local
            // token 5 found one level up gives 5 | (1 << 24) = 16777221. Local tokens must stay
            // below 2^24 for this packing to hold.
            return remainingToken | (level << 24);
        }

        /// <summary>
        /// Shared by all instances and filled on the first GetFastToken call. Its values must match
        /// the switch cases in SetFastValue and GetFastValue.
        /// </summary>
        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }

    /// <summary>
    /// Point light placed at the world position of its game object
    /// </summary>
    [Component("Graphics/Lighting/Point Light", false)]
    [Scriptable]
    public class PointLightComponent : LightComponent, IFastAccess
    {
        /// <summary>
        /// Read-only and recomputed from the game object's world position on every read, so it
        /// follows the object with no stored copy.
        /// </summary>
        public Vector3 Position
        {
            get { return GameObject.WorldPosition; }
        }

        public PointLightComponent() : this(IntPtr.Zero) { }

        public PointLightComponent(IntPtr sceneNode) : base(sceneNode)
        {
            SetLightType_private(LightType.Point);
        }

        /// <summary>
        /// The attenuation radius
        /// </summary>
        [Category("Point Light")]
        public float PointRadius
        {
            // The radius lives only on the native light; no managed copy is kept.
            get { return GetPointRadius(); }
            set { SetPointRadius(value); }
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
                    // Position has no setter, so token 1 is accepted and its value is discarded.
                    case 1:
                        break;
                    case 2:
                        PointRadius = (float)value;
                        break;
                    default:
                        throw new FastAccessException(token);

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
                    case 1:
                        return Position;
                    case 2:
                        return PointRadius;
                    default:
                        throw new FastAccessException(token);

                }
            }
        }

        /// <summary>
        /// Uses the same lazy table and level packing as the other GetFastToken methods, with
        /// unknown names going to LightComponent.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(2)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PointLightComponent","Position"),1 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.PointLightComponent","PointRadius"),2 },
                };
            }

            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return LightComponent.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }

    [Scriptable]
    [Component("Graphics/Lighting/Spot Light", false)]
    [SuppressMessage("csupgrade", "CS0108", Justification = "new component for new engine")]
    public class SpotLightComponent : LightComponent, IFastAccess
    {
        public Vector3 Position
        {
            get { return GameObject.WorldPosition; }
        }

        public SpotLightComponent() : this(IntPtr.Zero) { }

        public SpotLightComponent(IntPtr sceneNode) : base(sceneNode)
        {
            SetLightType_private(LightType.Spot);
        }

        /// <summary>
        /// Outer cone angle of the spot light
        /// </summary>
        [Category("Spot Light")]
        public float OuterConeAngle
        {
            // The outer and inner angles go to separate native values, and no ordering between
            // them is enforced here.
            get { return GetConeAngle(); }
            set { SetConeAngle(value); }
        }
        /// <summary>
        /// Inner cone angle of the spot light
        /// </summary>
        [Category("Spot Light")]
        public float InnerConeAngle
        {
            get { return GetInnerConeAngle(); }
            set { SetInnerConeAngle(value); }
        }
        /// <summary>
        /// The soft shadow radius, stored as the point radius of the light
        /// </summary>
        [Category("Spot Light")]
        public float SoftShadowRadius
        {
            // Shares the native point-radius slot, so on a spot light this property and that
            // radius are one value.
            get { return GetPointRadius(); }
            set { SetPointRadius(value); }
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
                    // As on the point light, the read-only Position token is accepted and ignored.
                    case 1:
                        break;
                    case 2:
                        OuterConeAngle = (float)value;
                        break;
                    case 3:
                        InnerConeAngle = (float)value;
                        break;
                    case 4:
                        SoftShadowRadius = (float)value;
                        break;
                    default:
                        throw new FastAccessException(token);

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
                    case 1:
                        return Position;
                    case 2:
                        return OuterConeAngle;
                    case 3:
                        return InnerConeAngle;
                    case 4:
                        return SoftShadowRadius;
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
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(4)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SpotLightComponent","Position"),1 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SpotLightComponent","OuterConeAngle"),2 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SpotLightComponent","InnerConeAngle"),3 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SpotLightComponent","SoftShadowRadius"),4 },
                };
            }

            // Unknown names fall back to LightComponent at level + 1, then get packed the same way
            // as the other classes.
            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return LightComponent.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }

    [Component("Graphics/Lighting/Area Light", false)]
    [Scriptable]
    [SuppressMessage("csupgrade", "CS0108", Justification = "new component for new engine")]
    public class AreaLightComponent : LightComponent, IFastAccess
    {
        public Vector3 Position
        {
            get { return GameObject.WorldPosition; }
        }

        public AreaLightComponent() : this(IntPtr.Zero) { }

        public AreaLightComponent(IntPtr sceneNode) : base(sceneNode)
        {
            SetLightType_private(LightType.Area);

            // Both dimensions start at 1 through the property setters, which write to the native
            // light.
            Width = 1;
            Height = 1;
        }

        [Category("General")]
        public override float LightIntensity
        {
            // The native value is kept at one thousandth of the exposed one. Setting 500 stores
            // 0.5, and reading gives 0.5 * 1000 = 500 back, up to float rounding.
            get { return GetLightIntensity() * 1000; }
            set { SetLightIntensity(value / 1000); }
        }

        /// <summary>
        /// Width of the area light
        /// </summary>
        [Category("Area Light")]
        public float Width
        {
            get { return GetAreaWidth(); }
            set { SetAreaWidth(value); }
        }

        /// <summary>
        /// Height of the area light
        /// </summary>
        [Category("Area Light")]
        public float Height
        {
            get { return GetAreaHeight(); }
            set { SetAreaHeight(value); }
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
                    case 1:
                        break;
                    case 2:
                        // This goes through the scaling setter, so fast access uses the same units
                        // as the property.
                        LightIntensity = (float)value;
                        break;
                    case 3:
                        Width = (float)value;
                        break;
                    case 4:
                        Height = (float)value;
                        break;
                    default:
                        throw new FastAccessException(token);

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
                    case 1:
                        return Position;
                    case 2:
                        return LightIntensity;
                    case 3:
                        return Width;
                    case 4:
                        return Height;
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
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(4)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AreaLightComponent","Position"),1 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AreaLightComponent","LightIntensity"),2 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AreaLightComponent","Width"),3 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.AreaLightComponent","Height"),4 },
                };
            }

            // Unknown names fall back to LightComponent, so base light properties resolve at level
            // 1 or deeper.
            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return LightComponent.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }

    /// <summary>
    /// Global light manager that feeds a single dynamic light to the global material parameters
    /// </summary>
    [Component("Graphics/LightManager", true)]
    public class LightManagerComponent : Component, IFastAccess
    {
        /// <summary>
        /// These hold the values pushed on the previous render, starting at zero, black and 0. A
        /// first render that finds no dynamic light therefore pushes nothing.
        /// </summary>
        private Vector3 lastPosition1 = Vector3.Zero;
        private Color lastColor1 = Color.Black;
        private float lastIntensity1;

        private void SetMaterialParameters(Vector3 position, Color color, float intensity)
        {
            // Zero or negative intensity only clears light1Enable. The other light1 parameters
            // keep whatever they last held.
            if (intensity > 0)
            {
                Material.GetGlobalParameter("light1Position").SetValue(position);
                Material.GetGlobalParameter("light1Color").SetValue(color.ToLinearGamma().ToVector3());
                Material.GetGlobalParameter("light1Intensity").SetValue(intensity);
                Material.GetGlobalParameter("light1Enable").SetValue(1);
            }
            else
            {
                Material.GetGlobalParameter("light1Enable").SetValue(0);
            }
        }

        /// <summary>
        /// Pick the brightest dynamic light as seen from the camera, preferring lights with priority
        /// </summary>
        private LightComponent SelectSingleLight(CameraComponent camera)
        {
            // The camera position is the reference point that every candidate's distance is
            // measured from.
            var cameraPos = camera.GameObject.WorldPosition;

            var priorityFound = false;
            var selectionValue = float.NegativeInfinity;
            LightComponent result = null;

            // Only lights whose usage is Dynamic are candidates. Any other usage, such as the
            // Static set by the dominant directional light's constructor, is skipped.
            foreach (var light in World.EnumerateActiveComponents<LightComponent>().Where(l => l.LightUsage == LightComponent.Usage.Dynamic))
            {
                var distanceSq = Vector3.DistanceSq(light.GameObject.WorldPosition, cameraPos);
                // Perceived strength is luminosity times intensity, divided by the squared
                // distance to the camera. Example: luminosity 0.5 and intensity 8 at 2 units gives
                // 0.5 * 8 / 4 = 1.
                var dynamicIntensity = light.LightColor.Luminosity * light.LightIntensity / distanceSq;

                // A priority light always replaces a non-priority pick, whatever its value. A
                // non-priority light never replaces a priority pick. Within the same class the
                // higher value wins, and >= lets a later light win ties. Example: non-priority A
                // at 10 followed by priority B at 2 selects B.
                if (((!priorityFound && !light.HasPriority) && dynamicIntensity >= selectionValue) ||
                    (!priorityFound && light.HasPriority) ||
                    (priorityFound && light.HasPriority && dynamicIntensity >= selectionValue))
                {
                    priorityFound = light.HasPriority;
                    selectionValue = dynamicIntensity;
                    result = light;
                }
            }

            // The result is null when no active dynamic light exists.
            return result;
        }

        public LightManagerComponent()
        {

        }

        public override void OnRender(RenderInfo renderInfo)
        {
            // Without a camera no light can be ranked, so light1 is disabled directly and the
            // last-value fields are left unchanged.
            if (renderInfo.Camera == null)
            {
                Material.GetGlobalParameter("light1Enable").SetValue(0);
                return;
            }
            
            var chosenLight = SelectSingleLight(renderInfo.Camera);
            // With no chosen light these fall back to zero, black and 0, which
            // SetMaterialParameters turns into a disable whenever they differ from the last
            // values.
            var position = chosenLight?.GameObject.WorldPosition ?? Vector3.Zero;
            var color = chosenLight?.LightColor ?? Color.Black;
            var intensity = chosenLight?.LightIntensity ?? 0;
            
            //only push the parameters when they change, 
            //the game could render multiple times per frame, do not duplicate light parameters
            if (position != lastPosition1 || color != lastColor1 || intensity != lastIntensity1)
                SetMaterialParameters(position, color, intensity);

            // These are stored every time, so the next render compares against what this render
            // saw.
            lastPosition1 = position;
            lastColor1 = color;
            lastIntensity1 = intensity;
        }

        /// <summary>
        /// Tokens 1 to 3 write the private last-value fields. Changing them alters what OnRender
        /// compares against, which can suppress or force the next push.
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
                        lastPosition1 = (Vector3)value;
                        break;
                    case 2:
                        lastColor1 = (Color)value;
                        break;
                    case 3:
                        lastIntensity1 = (float)value;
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
                        return lastPosition1;
                    case 2:
                        return lastColor1;
                    case 3:
                        return lastIntensity1;
                    default:
                        throw new FastAccessException(token);

                }
            }
        }

        /// <summary>
        /// Unknown names go to Component at level + 1, following the same packing as the light
        /// classes.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used in reflection")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetFastToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                fastTokens = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int>(3)
                {
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LightManagerComponent","lastPosition1"),1 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LightManagerComponent","lastColor1"),2 },
                    {new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LightManagerComponent","lastIntensity1"),3 },
                };
            }

            if (!fastTokens.TryGetValue(fastTokenKey, out int remainingToken))
                return Component.GetFastToken(fastTokenKey, level + 1);

            return remainingToken | (level << 24);
        }

        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, int> fastTokens;
    }
}
