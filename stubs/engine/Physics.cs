// Stand-in for the physics engine's bodies and materials: a body is a box (HalfExtents, scaled and
// placed by its scene node) on a collision layer, handed to the native stand-in while it exists,
// which answers the physics component's queries from it and which the physics component maps back
// from its handle in query results; a rigid body, of unit mass centred on its object, keeps its
// velocity in a managed field and takes impulses there. Nothing is simulated.
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public abstract class PhysicsObjectComponent : SceneNodeComponent, ICollider
    {
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PhysicsObjectComponent_SetBody(IntPtr self, ref Vector3 halfExtents, int layer, int material);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void PhysicsObjectComponent_RemoveBody(IntPtr self);

        protected PhysicsObjectComponent() : base(IntPtr.Zero) { }

        public Vector3 HalfExtents { get; set; } = new Vector3(0.5f, 0.5f, 0.5f);
        public CollisionLayer Layer { get; set; } = CollisionLayer.Dynamic;
        public int MaterialId { get; set; }

        protected override void OnCreate()
        {
            base.OnCreate();
            var halfExtents = HalfExtents;
            PhysicsObjectComponent_SetBody(Self, ref halfExtents, (int)Layer, MaterialId);
            PhysicsComponent.Register(this);
        }

        protected override void OnDestroy()
        {
            PhysicsComponent.Unregister(this);
            PhysicsObjectComponent_RemoveBody(Self);
            base.OnDestroy();
        }
    }

    [Component("Physics/Rigid Body")]
    public class RigidBodyComponent : PhysicsObjectComponent
    {
        public Vector3 LinearVelocity { get; set; }

        /// <summary>
        /// Frozen bodies do not move.
        /// </summary>
        public bool Frozen { get; set; }

        /// <summary>
        /// Hard-animated bodies follow their animation, not forces.
        /// </summary>
        public bool HardAnimated { get; set; }

        /// <summary>
        /// A body of unit mass whose centre of mass is its object's position.
        /// </summary>
        public Vector3 WorldCenterOfMass
        {
            get { return GameObject.WorldPosition; }
        }

        /// <summary>
        /// Changes the velocity by the impulse (the body's mass is one).
        /// </summary>
        public void ApplyLinearImpulse(Vector3 impulse)
        {
            if (!Frozen && !HardAnimated)
                LinearVelocity += impulse;
        }
    }

    /// <summary>
    /// A surface kind, registered with the world's physics component under MaterialId while it
    /// exists; its Color shows in the physics debug view.
    /// </summary>
    [Component("Physics/Physics Material")]
    public class PhysicsMaterialComponent : Component
    {
        public int MaterialId { get; set; }
        public Color Color { get; set; } = Color.White;

        protected override void OnCreate()
        {
            base.OnCreate();
            World.Physics?.RegisterPhysicsMaterial(this);
        }

        protected override void OnDestroy()
        {
            World.Physics?.UnregisterPhysicsMaterial(this);
            base.OnDestroy();
        }
    }
}
