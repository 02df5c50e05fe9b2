/*
 * Feeds distance fog settings and a running clock to shaders as global material parameters, and
 * builds three one-row colour-map textures that it shares the same way. The clock advances through
 * the private Update, which OnUpdate drives with the world's delta and OnEditorUpdate drives with
 * the application's delta only while play is stopped. OnRender pushes the current values on every
 * render before calling the base render. The textures are made in OnCreate and released in
 * OnDestroy, so a render before OnCreate would pass null textures.
 */
using System;
using System.Linq;
using Ixtarex.Util;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [Component("Graphics/Fog", false)]
    [KeepInHeadlessMode(false)]

    public class FogComponent : Component
    {
        public float NearDistance { get; set; }
        public float FarDistance { get; set; }
        public Color NearColor { get; set; }
        public Color FarColor { get; set; }
        public float Intensity { get; set; }

        /// <summary>
        /// Accumulated clock that starts at Time's default value and changes only in Update;
        /// nothing here resets it.
        /// </summary>
        private Time gameTime;
        private Texture2D qualitativeTexture;
        private Texture2D sequentialTexture;
        private Texture2D divergingTexture;

        public FogComponent()
        {
            // The defaults put the fog band between 25 and 50 units, with the same colour at both
            // ends.
            NearDistance = 25.0f;
            FarDistance  = 50.0f;
            NearColor    = new Color(0.80f, 0.95f, 1.00f, 0.0f);
            FarColor     = new Color(0.80f, 0.95f, 1.00f, 0.0f);
            Intensity    = 1.0f;
        }

        public override void OnRender(RenderInfo renderInfo)
        {
            Material.GetGlobalParameter("gameTime").SetValue(gameTime.Seconds);
            Material.GetGlobalParameter("qualitativeMapTexture").SetValue(qualitativeTexture);
            Material.GetGlobalParameter("sequentialMapTexture").SetValue(sequentialTexture);
            Material.GetGlobalParameter("divergingMapTexture").SetValue(divergingTexture);

            Material.GetGlobalParameter("fogNearDistance").SetValue(NearDistance);
            Material.GetGlobalParameter("fogFarDistance").SetValue(FarDistance);
            // Colours go through ToLinearGamma before upload, while the distances and the
            // intensity are passed unchanged.
            Material.GetGlobalParameter("fogNearColor").SetValue(NearColor.ToLinearGamma());
            Material.GetGlobalParameter("fogFarColor").SetValue(FarColor.ToLinearGamma());
            Material.GetGlobalParameter("fogIntensity").SetValue(Intensity);
            base.OnRender(renderInfo);
        }

        /// <summary>
        /// The guard means OnEditorUpdate adds nothing once play has started, so the world-delta
        /// updates from OnUpdate are not doubled by the application delta.
        /// </summary>
        public override void OnEditorUpdate()
        {
            if(World.PlayMode == PlayMode.Stopped)
            {
                Update(GameApplication.Instance.ApplicationDeltaTime);
            }
        }

        public override void OnUpdate()
        {
            Update(World.DeltaTime);
        }

        protected override void OnCreate()
        {
            CreateTextures();
        }

        /// <summary>
        /// Each block disposes the texture it is about to replace, so calling this again does not
        /// leave the old textures undisposed. Each block then parses its hex list into Color32
        /// values and builds a texture with one pixel per entry.
        /// </summary>
        private void CreateTextures()
        {
            {
                qualitativeTexture?.Dispose();
                var colorMap = new [] {
                    "#a6cee3",
                    "#1f78b4",
                    "#b2df8a",
                    "#33a02c",
                    "#fb9a99",
                    "#e31a1c",
                    "#fdbf6f",
                    "#ff7f00",
                    "#cab2d6",
                    "#6a3d9a",
                }.Select(Color32.ParseHex).ToList();
                // Width equals the entry count (10 here, 10 and 11 for the other two maps) and
                // height is 1; the generator ignores y and returns entry x. Clamp wrapping makes
                // lookups outside 0 to 1 return the end colours.
                qualitativeTexture = Texture2D.FromGenerator(colorMap.Count, 1, (x, y) => colorMap[x], PixelFormat.RGBA8);
                qualitativeTexture.WrapMode = TextureWrap.Clamp;
            }
            {
                sequentialTexture?.Dispose();
                var colorMap = new [] {
                    "#ffffd9",
                    "#edf8b1",
                    "#c7e9b4",
                    "#7fcdbb",
                    "#41b6c4",
                    "#1d91c0",
                    "#225ea8",
                    "#253494",
                    "#081d58",
                    "#040729",
                }.Select(Color32.ParseHex).ToList();
                sequentialTexture = Texture2D.FromGenerator(colorMap.Count, 1, (x, y) => colorMap[x], PixelFormat.RGBA8);
                sequentialTexture.WrapMode = TextureWrap.Clamp;
            }
            {
                divergingTexture?.Dispose();
                var colorMap = new [] {
                    "#a50026",
                    "#d73027",
                    "#f46d43",
                    "#fdae61",
                    "#fee090",
                    "#ffffbf",
                    "#e0f3f8",
                    "#abd9e9",
                    "#74add1",
                    "#4575b4",
                    "#313695",
                }.Select(Color32.ParseHex).ToList();
                divergingTexture = Texture2D.FromGenerator(colorMap.Count, 1, (x, y) => colorMap[x], PixelFormat.RGBA8);
                divergingTexture.WrapMode = TextureWrap.Clamp;
            }
        }

        /// <summary>
        /// Nulling each field after disposal makes the ?. calls in a later CreateTextures or
        /// OnDestroy skip it instead of disposing it twice.
        /// </summary>
        protected override void OnDestroy()
        {
            qualitativeTexture?.Dispose();
            qualitativeTexture = null;
            sequentialTexture?.Dispose();
            sequentialTexture = null;
            divergingTexture?.Dispose();
            divergingTexture = null;
        }

        /// <summary>
        /// Adds the given delta to the clock that OnRender uploads as gameTime.
        /// </summary>
        private void Update(Time time)
        {
            gameTime += time;
        }
    }
}
