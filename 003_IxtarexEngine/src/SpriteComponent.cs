/*
 * Draws a textured, tinted quad on a MeshComponent. It can turn the quad to face the active camera
 * each render. The texture and material are created in OnCreate and disposed in OnDestroy. Setters
 * compare the old value and rebuild only what depends on it: the vertices for size and color, the
 * texture for its name, and the material then the vertices for the technique and depth test.
 * OnRender pushes the texture and flare factor into the material every frame, then sets the world
 * rotation when camera facing is on.
 */
using Ixtarex.Aspects;
using Ixtarex.Util;
using System;
using System.ComponentModel;

namespace Ixtarex.Engine
{
    [Component( "Graphics/Sprite", false )]
    [KeepInHeadlessMode( false )]
    public class SpriteComponent : MeshComponent
    {
        /// <summary>
        /// These hold the world transform captured at construction. The rotation is the base that
        /// billboarding composes onto, and it is restored when FaceCamera is turned off.
        /// </summary>
        private Vector3 originalTranslation;
        private Quaternion originalRotation;
        private Color32 color;
        private float opacity;
        private Vector2 size;
        private string textureName;
        private SpriteTechnique technique;
        private bool faceCamera;
        /// <summary>
        /// These are shared with subclasses so their mesh parts can use the same material. Both are
        /// null until OnCreate and again after OnDestroy.
        /// </summary>
        protected Texture texture;
        protected Material material;

        /// <summary>
        /// The orientation is a roll about Vector3.Front and is only applied while FaceCamera is
        /// true.
        /// </summary>
        [VisibleIf( "FaceCamera" )]
        [Category( "Orientation" )]
        public Angle Orientation { get; set; } = Angle.Zero;

        public float FlareFactor { get; set; } = 1f;
        private bool depthTestEnabled = true;
        /// <summary>
        /// These name the material parameters that OnRender writes every frame.
        /// </summary>
        private string textureParameterName = "BaseColor";
        private string flareFactorParameterName = "FlareScale";

        public SpriteComponent()
        {
            size = Vector2.One;
            color = Color32.White;
            opacity = 1f;
            FlareFactor = 1f;
            faceCamera = true;
            originalTranslation = GameObject.WorldPosition;
            originalRotation = GameObject.WorldRotation;
        }

        protected override void OnCreate()
        {
            // Only missing resources are built, so a texture loaded earlier through the
            // TextureName setter is kept.
            if ( texture == null )
            {
                UpdateTexture();
            }
            if ( material == null )
            {
                // The material comes before the quad because AddPart binds the current material
                // when the part is built.
                UpdateMaterial();
                UpdateQuad();
            }
        }

        protected override void OnDestroy()
        {
            // Nulling after disposal lets a later OnCreate recreate both resources.
            texture?.Dispose();
            texture = null;
            material?.Dispose();
            material = null;
        }

        public Vector2 Size
        {
            get => size;
            set
            {
                if ( size != value )
                {
                    size = value;
                    UpdateQuad();
                }
            }
        }

        public Color32 Color
        {
            get => color;
            set
            {
                if ( !color.Equals( value ) )
                {
                    color = value;
                    UpdateQuad();
                }
            }
        }

        [FileName( "Texture", "*.tga;*.png" )]
        public string TextureName
        {
            get => textureName;
            set
            {
                if ( textureName != value )
                {
                    textureName = value;
                    // Only the texture is replaced, because OnRender rebinds it to the material
                    // each frame and the mesh does not change.
                    UpdateTexture();
                }
            }
        }

        public float Opacity
        {
            get => opacity;
            set
            {
                if ( opacity != value )
                {
                    // Opacity is baked into the vertex colors, so the quad is rebuilt.
                    opacity = value;
                    UpdateQuad();
                }
            }
        }

        [Category( "Orientation" )]
        public bool FaceCamera
        {
            get => faceCamera;
            set
            {
                if ( faceCamera != value )
                {
                    faceCamera = value;
                    // Turning camera facing on changes nothing until the next OnRender, while
                    // turning it off restores the captured rotation at once.
                    if ( !faceCamera )
                    {
                        GameObject.WorldRotation = originalRotation;
                    }
                }
            }
        }

        [VisibleIf( "FaceCamera" )]
        [Category( "Orientation" )]
        public bool CenterOriented { get; set; }

        public bool DepthTestEnabled
        {
            get => depthTestEnabled;
            set
            {
                if ( depthTestEnabled != value )
                {
                    depthTestEnabled = value;
                    // The material is recreated first, then the quad, so the new part points at
                    // the new material.
                    UpdateMaterial();
                    UpdateQuad();
                }
            }
        }

        public SpriteTechnique Technique
        {
            get => technique;
            set
            {
                if ( technique != value )
                {
                    technique = value;
                    UpdateMaterial();
                    UpdateQuad();
                }
            }
        }

        protected virtual void UpdateQuad()
        {
            ClearParts();
            // This rebuilds the mesh from scratch with a single part of six vertices, which form
            // two triangles.
            var part = AddPart<Vertex>( PrimitiveType.TriangleList, 6, 0, material, MeshOptions.None );
            var vertexColor = ( Color.ToColor() * Opacity ).ToColor32();
            // For example, a Size of (2, 1) gives corners at ±1 on X and ±0.5 on Y. The triangles
            // share the diagonal from (-1,-0.5) to (1,0.5).
            var half = Size * 0.5f;

            part.SetVertices( new Vertex[]
            {
                new Vertex() { Position = new Vector3( half.X, half.Y, 0f ), Texture = new Vector2( 1f, 1f ), Color = vertexColor },
                new Vertex() { Position = new Vector3( -half.X, half.Y, 0f ), Texture = new Vector2( 1f, 0f ), Color = vertexColor },
                new Vertex() { Position = new Vector3( -half.X, -half.Y, 0f ), Texture = new Vector2( 0f, 0f ), Color = vertexColor },
                new Vertex() { Position = new Vector3( -half.X, -half.Y, 0f ), Texture = new Vector2( 0f, 0f ), Color = vertexColor },
                new Vertex() { Position = new Vector3( half.X, -half.Y, 0f ), Texture = new Vector2( 0f, 1f ), Color = vertexColor },
                new Vertex() { Position = new Vector3( half.X, half.Y, 0f ), Texture = new Vector2( 1f, 1f ), Color = vertexColor }
            } );
            part.PrimitiveCount = 2;
        }

        protected void UpdateTexture()
        {
            if ( texture != null )
            {
                texture.Dispose();
            }

            // A null or empty name gives a solid white texture, so the vertex color alone sets the
            // look.
            if ( string.IsNullOrEmpty( textureName ) )
            {
                texture = Texture2D.FromSolidColor( Ixtarex.Engine.Color.White, PixelFormat.R8G8B8A8 );
                return;
            }

            try
            {
                // The texture is loaded as sRGB and clamped at its edges, so border texels do not
                // wrap.
                texture = Texture.FromFile( textureName, Texture.CreateOptions.SRGB );
                texture.WrapMode = TextureWrap.Clamp;
            }
            catch
            {
                // Any load failure is swallowed and replaced with solid white, so a bad file name
                // never throws out of the setter.
                texture = Texture2D.FromSolidColor( Ixtarex.Engine.Color.White, PixelFormat.R8G8B8A8 );
            }
        }

        protected void UpdateMaterial()
        {
            if ( material != null )
            {
                material.Dispose();
            }

            // A new material is loaded from the shader file on each call. A technique value not
            // listed below keeps whatever technique the file sets by default.
            material = Material.FromFile( "Shaders/Engine/Sprite.bdae", "" );
            switch ( technique )
            {
                case SpriteTechnique.AlphaBlend:
                    material.CurrentTechnique = "Alpha";
                    break;
                case SpriteTechnique.Additive:
                    material.CurrentTechnique = "Additive";
                    break;
                case SpriteTechnique.Opaque:
                    material.CurrentTechnique = "Opaque";
                    break;
                case SpriteTechnique.Premultiplied:
                    material.CurrentTechnique = "Premultiplied";
                    break;
            }
            material.DepthTestEnabled = depthTestEnabled;
        }

        public override void OnRender( RenderInfo renderInfo )
        {
            // When the material is null, both writes are skipped.
            material?.GetParameter( flareFactorParameterName ).SetValue( FlareFactor );
            material?.GetParameter( textureParameterName ).SetValue( texture );

            var camera = renderInfo.Camera;
            if ( FaceCamera && camera != null )
            {
                // The base rotation is the user Orientation rolled about Vector3.Front.
                var rotation = Quaternion.FromAngleAxis( Orientation, Vector3.Front );
                if ( CenterOriented )
                {
                    var toSprite = GameObject.WorldPosition - camera.GameObject.WorldPosition;
                    var right = toSprite.Dot( camera.GameObject.Right );
                    // The sprite's offset from the camera is projected onto the camera's right and
                    // up axes. For example, a sprite straight to the right gives angle 0, and one
                    // straight above gives 90 degrees, which is then undone by rolling by -angle.
                    var angle = GameMath.Atan2( toSprite.Dot( camera.GameObject.Up ), right );
                    rotation *= Quaternion.FromAngleAxis( -angle, Vector3.Front );
                }
                // The camera's world rotation is placed between the captured rotation and the
                // roll, so the quad takes the camera's orientation.
                GameObject.WorldRotation = originalRotation * camera.GameObject.WorldRotation * rotation;
            }
        }

        /// <summary>
        /// The attributes mark which field feeds the position, the first texture coordinate and the
        /// first color input of each vertex.
        /// </summary>
        protected struct Vertex
        {
            [VertexPosition]
            public Vector3 Position;

            [VertexTexture( 0 )]
            public Vector2 Texture;

            [VertexColor( 0 )]
            public Color32 Color;
        }
    }
}
