using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The built-in collision layers, numbered as the physics engine numbers them; game layers
    /// (PhysicsComponent.GameLayers) follow from 9 on.
    /// </summary>
    public enum CollisionLayer
    {
        Static,
        Keyframe,
        Dynamic,
        Debris,
        QueryStatic,
        QueryDynamic,
        Editor,
        EditorOverlay,
        Reserved,
    }

    /// <summary>
    /// One bit per layer (1 &lt;&lt; layer): the layers a query hits.
    /// </summary>
    [Flags]
    public enum CollisionMask
    {
        None = 0,
        Static = 1 << CollisionLayer.Static,
        DefaultQuery = Static | 1 << CollisionLayer.Keyframe | 1 << CollisionLayer.Dynamic,
        Editor = 1 << CollisionLayer.Editor,
        All = -1,
    }

    public struct CollisionResult
    {
        public static readonly CollisionResult False = new CollisionResult();

        public bool Collided;
        public Vector3 CollisionPoint;
        public Vector3 CollisionNormal;
        public Vector3 NearestVertex;
        public PhysicsMaterialComponent PhysicsMaterial;
        public ICollider Collider;
    }

    /// <summary>
    /// Something a collision query can hit.
    /// </summary>
    public interface ICollider
    {
        GameObject GameObject { get; }
    }

    /// <summary>
    /// Answers the world's collision queries (the physics component, or each legacy collider).
    /// </summary>
    public interface ICollisionHandler
    {
        CollisionResult CollideClosestWithLine(Line3 line, CollisionMask layerMask);
        bool CollideAnyWithLine(Line3 line, CollisionMask layerMask);
        IEnumerable<CollisionResult> CollideAllWithLine(Line3 line, CollisionMask layerMask);
        IEnumerable<ICollider> CollideWithCollider(ICollider collider);
        CollisionResult CollideClosestWithCollider(ICollider collider, Vector3 displacement);
    }
}
