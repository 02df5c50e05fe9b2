/*
 * Builds a sprite mesh split into a 3x3 grid of quads, so the border cells keep a fixed share of
 * the texture while the middle cell stretches. Two pairs of texture-space fractions set the grid.
 * Each pair places one row of cuts in texture coordinates and one row in quad positions. The
 * position cuts are divided by the object's local scale, which OnRender reads before each render.
 * Changing either pair, the scale or the slice overlay rebuilds the whole mesh through the
 * UpdateQuad override that SpriteComponent calls.
 */
using Ixtarex.Aspects;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component( "Graphics/NineSliceSprite", false )]
    [KeepInHeadlessMode( false )]
    public class NineSliceSpriteComponent : SpriteComponent
    {
        /// <summary>
        /// Each bound pair holds two fractions between 0 and 1 along one texture axis where the
        /// first and last slices end.
        /// </summary>
        private Vector2 horizontalBounds;
        private Vector2 verticalBounds;
        /// <summary>
        /// This value divides the border widths in UpdateQuad, so it must never be zero.
        /// </summary>
        private Vector2 scale;
        private bool showSlices;

        public Vector2 HorizontalScaledBounds
        {
            get => horizontalBounds;
            set
            {
                if ( horizontalBounds != value )
                {
                    horizontalBounds = value;
                    UpdateQuad();
                }
            }
        }

        public Vector2 VerticalScaledBounds
        {
            get => verticalBounds;
            set
            {
                if ( verticalBounds != value )
                {
                    verticalBounds = value;
                    UpdateQuad();
                }
            }
        }

        /// <summary>
        /// This is set only from OnRender, and the mesh is rebuilt only when the read scale
        /// actually changes.
        /// </summary>
        private Vector2 Scale
        {
            get => scale;
            set
            {
                if ( scale != value )
                {
                    scale = value;
                    UpdateQuad();
                }
            }
        }

        public NineSliceSpriteComponent()
        {
            // This starts at 1 so UpdateQuad never divides by a zero scale before the first
            // OnRender.
            scale = new Vector2( 1f, 1f );
        }

        protected override void UpdateQuad()
        {
            ClearParts();
            var part = AddPart<Vertex>( PrimitiveType.TriangleList, 6 * 9, 0, material );
            var color = (Color.ToColor() * Opacity).ToColor32();

            //Split vertex position and texture coordinates in 3 segments
            var vertices = new Vertex[ 6 * 9 ];
            // For example, Size.X 100, Scale.X 2 and horizontal bounds (0.25, 0.75) give
            // measurements.X 50 and a border of 0.25*100/2 = 12.5, so the X segments are
            // [-50,-37.5], [-37.5,37.5] and [37.5,50].
            var measurements = Size / 2.0f;
            //Calculate bounds of specific texts coords segment defined by the four bounds and store static in array
            var vTexBounds = new Vector2[]
            {
                new Vector2(0f, VerticalScaledBounds[0]),
                new Vector2(VerticalScaledBounds[0], VerticalScaledBounds[1]),
                new Vector2(VerticalScaledBounds[1], 1f)
            };
            //Similarly do this for the x dimension ( horizontal )
            Vector2[] vQuadBounds = new Vector2[]
            {
                new Vector2(-measurements.X, -measurements.X + HorizontalScaledBounds[0] * Size.X / Scale.X),
                new Vector2(-measurements.X + HorizontalScaledBounds[0] * Size.X / Scale.X, + measurements.X - ( ( 1 - HorizontalScaledBounds[1] ) ) * Size.X / Scale.X ),
                new Vector2(+ measurements.X - ( ( 1 - HorizontalScaledBounds[1] ) ) * Size.X / Scale.X, + measurements.X )
            };
            //Calculate bounds for similarly for the y dimension ( vertical ) 
            var hTexBounds = new Vector2[]
            {
                new Vector2(0f, HorizontalScaledBounds[0]),
                new Vector2(HorizontalScaledBounds[0], HorizontalScaledBounds[1]),
                new Vector2(HorizontalScaledBounds[1], 1f)
            };
            // These Y-axis segments come from Size.Y, Scale.Y and the vertical bounds, in the same
            // way as the X-axis ones above.
            Vector2[] hQuadBounds = new Vector2[]
            {
                new Vector2(-measurements.Y, -measurements.Y + VerticalScaledBounds[0] * Size.Y / Scale.Y ),
                new Vector2(-measurements.Y + VerticalScaledBounds[0] * Size.Y / Scale.Y, + measurements.Y - ( ( 1 - VerticalScaledBounds[1] ) ) * Size.Y / Scale.Y ),
                new Vector2(+ measurements.Y - ( ( 1 - VerticalScaledBounds[1] ) ) * Size.Y / Scale.Y, + measurements.Y )
            };
            // Position X takes the hQuadBounds value and position Y the vQuadBounds value, while
            // texture X follows the horizontal bounds. This matches the base quad, where the first
            // texture coordinate moves with position Y.
            for ( int i = 0; i < 3; ++i )
            {
                var vQuad = vQuadBounds[i];
                var vTex = hTexBounds[i];
                for ( int j = 0; j < 3; ++j )
                {
                    var hQuad = hQuadBounds[j];
                    var hTex = vTexBounds[j];
                    //Create quads from the 3x3 lattice created by the horizontal and vertical bounds
                    vertices[0 + ( ( i * 3 + j ) * 6 )] = new Vertex() { Position = new Vector3( hQuad.Y, vQuad.Y, 0.0f ), Texture = new Vector2( vTex.Y, hTex.Y ), Color = color };
                    // Cell (i, j) fills six slots starting at (i*3+j)*6. For example, i=1 and j=2
                    // fills slots 30 to 35, so all nine cells fill the 54-entry array exactly.
                    vertices[1 + ( ( i * 3 + j ) * 6 )] = new Vertex() { Position = new Vector3( hQuad.X, vQuad.Y, 0.0f ), Texture = new Vector2( vTex.Y, hTex.X ), Color = color };
                    vertices[2 + ( ( i * 3 + j ) * 6 )] = new Vertex() { Position = new Vector3( hQuad.X, vQuad.X, 0.0f ), Texture = new Vector2( vTex.X, hTex.X ), Color = color };

                    // The second triangle repeats the corner at vertex 2 and ends at vertex 0's
                    // corner, in the same vertex order as the base quad.
                    vertices[3 + ( ( i * 3 + j ) * 6 )] = new Vertex() { Position = new Vector3( hQuad.X, vQuad.X, 0.0f ), Texture = new Vector2( vTex.X, hTex.X ), Color = color };
                    vertices[4 + ( ( i * 3 + j ) * 6 )] = new Vertex() { Position = new Vector3( hQuad.Y, vQuad.X, 0.0f ), Texture = new Vector2( vTex.X, hTex.Y ), Color = color };
                    vertices[5 + ( ( i * 3 + j ) * 6 )] = new Vertex() { Position = new Vector3( hQuad.Y, vQuad.Y, 0.0f ), Texture = new Vector2( vTex.Y, hTex.Y ), Color = color };
                }
            }
            part.SetVertices( vertices );
            // Nine cells of two triangles each give 18.
            part.PrimitiveCount = 18;

            if ( showSlices )
            {
                // The overlay reuses the same 54 vertices as a line list with no material, so the
                // lines are consecutive pairs: 27 segments. In each cell the pair formed by
                // vertices 2 and 3 has zero length.
                var linePart = AddPart<Vertex>( PrimitiveType.LineList, 3 * 3 * 6, 0, null );
                linePart.SetVertices( vertices );
                linePart.PrimitiveCount = 6 * 9 / 2;
            }
        }

        public override void OnRender( RenderInfo renderInfo )
        {
            // The scale must be set before the base render so that any rebuild it triggers is in
            // place for this frame.
            Scale = GameObject.LocalScale.Sizzle.YX;
            base.OnRender( renderInfo );
        }

        [ Verb ]
        public void ShowSlices()
        {
            // Each verb rebuilds at once, so the overlay part is added or dropped immediately.
            showSlices = true;
            UpdateQuad();
        }

        [ Verb ]
        public void HideSlices()
        {
            showSlices = false;
            UpdateQuad();
        }
    }
}
