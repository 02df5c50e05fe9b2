// Stand-in for the renderer's light scene node: the light's type, colour, intensity, shape and
// lighting flags, kept in managed fields on a scene node made through SceneNodeComponent. The
// renderer and the lightmap baker would read them; nothing is lit here.
global using LightUsage = Ixtarex.Engine.LightComponent.Usage;
using System;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public enum LightType { Directional, Point, Spot, Area }

    public abstract class LightComponent : SceneNodeComponent
    {
        public enum Usage { Static, Dynamic, Regular }

        LightType lightType;
        Color lightColor = Color.White;
        float lightIntensity = 1, pointRadius, coneAngle, innerConeAngle, areaWidth, areaHeight;

        protected LightComponent(IntPtr sceneNode) : base(sceneNode) { }

        public LightType LightType { get { return lightType; } }
        public Usage LightUsage { get; set; } = Usage.Regular;
        public bool HasPriority { get; set; }

        public virtual Color LightColor { get { return GetLightColor(); } set { SetLightColor(value); } }
        public virtual float LightIntensity { get { return GetLightIntensity(); } set { SetLightIntensity(value); } }

        protected void SetLightType_private(LightType value) { lightType = value; }
        public void SetDisableDirectLighting(bool value) { }
        public void SetGenerateLightMask(bool value) { }
        protected Color GetLightColor() { return lightColor; }
        protected void SetLightColor(Color value) { lightColor = value; }
        protected float GetLightIntensity() { return lightIntensity; }
        protected void SetLightIntensity(float value) { lightIntensity = value; }
        protected float GetPointRadius() { return pointRadius; }
        protected void SetPointRadius(float value) { pointRadius = value; }
        protected float GetConeAngle() { return coneAngle; }
        protected void SetConeAngle(float value) { coneAngle = value; }
        protected float GetInnerConeAngle() { return innerConeAngle; }
        protected void SetInnerConeAngle(float value) { innerConeAngle = value; }
        protected float GetAreaWidth() { return areaWidth; }
        protected void SetAreaWidth(float value) { areaWidth = value; }
        protected float GetAreaHeight() { return areaHeight; }
        protected void SetAreaHeight(float value) { areaHeight = value; }

        // Token map of a class with no fast-access members of its own: keys pass to the base class
        // one level up.
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            return SceneNodeComponent.GetFastToken(fastTokenKey, level + 1);
        }
    }

    public class DirectionalLightComponent : LightComponent
    {
        public DirectionalLightComponent() : this(IntPtr.Zero) { }

        public DirectionalLightComponent(IntPtr sceneNode) : base(sceneNode)
        {
            SetLightType_private(LightType.Directional);
        }

        /// <summary>
        /// The direction the light shines in: the game object's front.
        /// </summary>
        public Vector3 Direction { get { return GameObject.Front; } }

        protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            return LightComponent.GetFastToken(fastTokenKey, level + 1);
        }
    }

    /// <summary>
    /// A light that a loaded scene file already holds; the component binds to its node.
    /// </summary>
    public class EmbeddedLightComponent : LightComponent
    {
        public EmbeddedLightComponent(IntPtr sceneNode) : base(sceneNode) { }
    }
}
