/*
 * Each update, it finds every active BlobShadowComponent, measures the drop to the nav mesh below
 * it, and turns that drop into inner and outer radii and an opacity. The results are collected in
 * the shadows list. At render time UpdateMesh writes one camera-faded quad per listed shadow into
 * a single dynamic mesh part. The part and its index buffer are rebuilt only when the list's
 * capacity changes. Otherwise the vertices are overwritten in place, and PrimitiveCount limits
 * drawing to the current shadows.
 */
using Ixtarex.Util;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;

namespace Ixtarex.Engine
{
    public class BlobShadowManagerComponent : MeshComponent
    {
        /// <summary>
        /// Read only in OnCreate, so changing it later does not re-enable or disable existing
        /// managers.
        /// </summary>
        public static bool EnableBlobShadows = true;

        private bool navMeshInitialized = false;
        private NavMeshComponent navMesh;
        private List<ShadowInfo> shadows = new List<ShadowInfo>();

        private int previousCapacity;

        private Material material;
        private IMeshPart<Vertex> part;
        private Vertex[] vertices;
        private int[] indices;

        [Radius]
        public float MinDistance { get; set; } = 20;
        [Radius]
        public float MaxDistance { get; set; } = 30;

        /// <summary>
        /// Callback function when the component starts. This function is always called once.
        /// </summary>
        protected override void OnCreate()
        {
            if( !EnableBlobShadows )
            { Enabled = false; }

            material = Material.FromFile( "BlobShadow.bdae" );
            // Looked up once here; if no NavMeshComponent exists yet, navMesh stays null and
            // Update never adds shadows.
            navMesh = World.Root.AllComponents.OfType<NavMeshComponent>().FirstOrDefault();
            GeometryFactory.CreateEmpty<Vertex>( this );
        }

        /// <summary>
        /// Callback function when the component is about to be destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            material?.Dispose();
            material = null;
        }

        /// <inheritdoc/>
        public override void OnRender( RenderInfo renderInfo )
        {
            // Rendering without a camera leaves the mesh as it was from the previous render.
            if( renderInfo.Camera != null )
            {
                var cameraPosition = renderInfo.Camera.GameObject.WorldPosition;
                UpdateMesh( cameraPosition );
            }
        }

        /// <inheritdoc/>
        public override void OnEditorUpdate()
        {
            // In editor mode, update blob shadows only if game is not playing
            if( World.PlayMode == PlayMode.Stopped )
            {
                Update();
            }
        }

        /// <inheritdoc/>
        public override void OnUpdate()
        {
            // In play mode, update only once per frame
            Update();
        }

        private void Update()
        {
            if( navMesh == null )
            { return; }

            // HACK: Force init once navmesh is created, only on client. To fix client not loading navmesh.
            if( !navMesh.IsInitialized && !navMeshInitialized )
            {
                // The navMeshInitialized flag limits this forced initialization to one attempt per
                // manager.
                navMesh.Initialize();

                navMeshInitialized = true;
            }

            ClearShadows();

            foreach( var shadow in World.EnumerateActiveComponents<BlobShadowComponent>() )
            {
                var position = shadow.GameObject.WorldPosition;
                var d = 2.0f;
                // The height is sampled from d units above the object. The code treats a negative
                // result as no ground, so that object gets no shadow.
                var height = navMesh.GetHeight( position + Vector3.Up * d );

                if( height >= 0 )
                {
                    height -= d;

                    // Scale shadow down as it moves away from source
                    var defaultRange = shadow.Radius * 2 * shadow.FocusScale;
                    var rangeScale = height / defaultRange;
                    // Example: Radius 1, FocusScale 1, Focus 0.75 and a drop of 0.5 give
                    // defaultRange 2, rangeScale 0.25 and alpha 0.5.
                    var alpha = shadow.Focus - rangeScale;

                    // Inner shadow radius
                    var shiftedAlpha = GameMath.Clamp01( alpha );
                    // Continuing the example, alpha 0.5 makes the inner radius 0.5.
                    var size = shadow.Radius * shiftedAlpha;

                    // Outer shadow radius
                    var innerAlpha = GameMath.Clamp01( alpha + 1 );
                    // Continuing the example, the outer radius is 1 + 0.5 * 0.5 * 1 = 1.25. It
                    // reaches 1.5 when alpha is 0 or below.
                    var innerSize = shadow.Radius + 0.5f * ( ( 1 - shiftedAlpha ) * shadow.Radius );

                    // Opacity
                    var opacity = shadow.Opacity * innerAlpha;

                    AddShadow( position - Vector3.Up * height, size, innerSize, opacity );
                }
            }
        }

        private void UpdateMesh( Vector3 cameraPosition )
        {
            // List.Clear keeps the capacity, so rebuilds happen only when the list grows past
            // every earlier count, not on every frame.
            if( previousCapacity != shadows.Capacity || part == null )
            {
                ClearParts();

                // At least one quad is allocated, so an empty list still creates a valid part.
                var capacity = System.Math.Max( shadows.Capacity, 1 );
                part = AddPart<Vertex>( PrimitiveType.IndexedTriangleList, capacity * 4, capacity * 6, material, MeshOptions.DynamicVertex );
                vertices = new Vertex[ capacity * 4 ];
                indices = new int[ capacity * 6 ];

                for( var i = 0; i < capacity; i++ )
                {
                    // Each quad uses two triangles, (0,1,2) and (3,2,1), which share vertices 1
                    // and 2.
                    indices[ i * 6 + 0 ] = i * 4 + 0;
                    indices[ i * 6 + 1 ] = i * 4 + 1;
                    indices[ i * 6 + 2 ] = i * 4 + 2;
                    indices[ i * 6 + 3 ] = i * 4 + 3;
                    indices[ i * 6 + 4 ] = i * 4 + 2;
                    indices[ i * 6 + 5 ] = i * 4 + 1;
                }

                part.SetIndices( indices );
                previousCapacity = shadows.Capacity;
            }

            for( var i = 0; i < shadows.Count; i++ )
            {
                var shadow = shadows[ i ];
                var d = Vector3.Distance( shadow.Position, cameraPosition );
                // Distance fade: with MinDistance 20 and MaxDistance 30, d 25 gives a = 0.5, d 20
                // or less gives 1, and d 30 or more gives 0.
                var a = 1.0f - GameMath.Clamp01( ( d - MinDistance ) / ( MaxDistance - MinDistance ) );

                for( int j = 0; j < 4; j++ )
                {
                    // Every corner carries the same center and radii in texture slots 0 and 1, so
                    // each quad holds its own shadow shape data.
                    vertices[ i * 4 + j ].Radius = new Vector2( shadow.InnerRadius, shadow.Radius );
                    vertices[ i * 4 + j ].Color = Color32.Black.WithA( (byte) ( a * shadow.Opacity * 255 ) );
                    vertices[ i * 4 + j ].Center = shadow.Position;
                }

                // The corners sit at the outer radius along the right/left and front/back axes,
                // giving a square with half-width Radius around Position.
                vertices[ i * 4 + 0 ].Position = shadow.Position + ( Vector3.Right + Vector3.Front ) * shadow.Radius;
                vertices[ i * 4 + 1 ].Position = shadow.Position + ( Vector3.Left + Vector3.Front ) * shadow.Radius;
                vertices[ i * 4 + 2 ].Position = shadow.Position + ( Vector3.Right + Vector3.Back ) * shadow.Radius;
                vertices[ i * 4 + 3 ].Position = shadow.Position + ( Vector3.Left + Vector3.Back ) * shadow.Radius;
            }

            part.SetVertices( vertices );
            // Vertices past Count may hold stale data from earlier frames; drawing two triangles
            // per current shadow keeps them unused.
            part.PrimitiveCount = shadows.Count * 2;

            UpdateBoundingBox();
        }

        private void AddShadow( Vector3 position, float innerRadius, float radius, float opacity )
        {
            shadows.Add( new ShadowInfo { Position = position, InnerRadius = innerRadius, Radius = radius, Opacity = opacity } );
        }

        private void ClearShadows()
        {
            shadows.Clear();
        }

        private struct ShadowInfo
        {
            public Vector3 Position;
            public float InnerRadius;
            public float Radius;
            public float Opacity;
        }

        private struct Vertex
        {
            [VertexPosition]
            public Vector3 Position;
            [VertexColor( 0 )]
            public Color32 Color;
            [VertexTexture( 0 )]
            public Vector3 Center;
            [VertexTexture( 1 )]
            public Vector2 Radius;
        }
    }
}
