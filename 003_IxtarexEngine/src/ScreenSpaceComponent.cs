/*
 * Turns its game object toward the camera on each render. The rotation captured at construction is
 * combined with the camera's world rotation and a roll of Orientation about the front axis.
 */
namespace Ixtarex.Engine
{
	[Component("Graphics/ScreenSpaceComponent")]
	public class ScreenSpaceComponent : Component
	{
		private Vector3 originalTranslation;
		private Quaternion originalRotation;

		public Angle Orientation { get; set; } = Angle.Zero;
		public bool CenterOriented { get; set; } = true;

		public ScreenSpaceComponent()
		{
			originalTranslation = GameObject.WorldPosition;
			originalRotation = GameObject.WorldRotation;
		}

		public override void OnRender(RenderInfo renderInfo)
		{
			var cameraComponent = renderInfo.Camera;
			if (cameraComponent != null)
			{
				Quaternion localOrientationRotation = Quaternion.FromAngleAxis(Orientation, Vector3.Front);

				if (CenterOriented)
				{
					var translation = GameObject.WorldPosition - cameraComponent.GameObject.WorldPosition;

					var x = translation.Dot(cameraComponent.GameObject.Right);
					// Atan2 of the up and right components gives the angle of the offset in the
					// camera plane; an object straight above the view center yields 90 degrees,
					// and the object is rolled back by that angle.
					var y = GameMath.Atan2(translation.Dot(cameraComponent.GameObject.Up), x);

					localOrientationRotation *= Quaternion.FromAngleAxis(-y, Vector3.Front);
				}
				GameObject.WorldRotation = originalRotation * cameraComponent.GameObject.WorldRotation * localOrientationRotation;
			}
		}
	}
}
