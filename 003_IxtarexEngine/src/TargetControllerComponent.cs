/*
 * Turns the owning object to face the Target object on every update, both in the editor and in
 * play. The direction to the target is converted into a yaw and a pitch, which are set as the
 * world rotation.
 */
namespace Ixtarex.Engine
{
    using Ixtarex.Templates;
    using Ixtarex.Util;

    [Component("Graphics/Target Controller")]
    public class TargetControllerComponent : Component
    {
        public GameObject Target { get; set; }

        public override void OnEditorUpdate()
        {
            Update();
        }

        public override void OnUpdate()
        {
            Update();
        }

        public void Update()
        {
            // With no target the rotation is left unchanged.
            if (Target != null)
                LookAt(Target.WorldPosition);
        }

        void LookAt(Vector3 point)
        {
            Vector3 targetDirection = (point - GameObject.WorldPosition);

            // Yaw is measured from the -Z axis: a target straight down -Z gives Atan2(0, 1) = 0,
            // and one along +X gives Atan2(1, 0) = 90 degrees.
            Angle yaw = GameMath.Atan2(targetDirection.X, -targetDirection.Z);
            float hypothenuse = GameMath.Sqrt(targetDirection.X * targetDirection.X + targetDirection.Z * targetDirection.Z);
            // Pitch is the height over the horizontal distance, so a target level with the object
            // gives zero pitch.
            Angle pitch = GameMath.Atan2(targetDirection.Y, hypothenuse);

            Quaternion rotation = Quaternion.FromYawPitch(yaw, pitch);

            // Built from a world-space direction, so it is set as the world rotation, with no roll.
            GameObject.WorldRotation = rotation;
        }
    }
}
