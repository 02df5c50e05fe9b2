/*
 * Depth-of-field post process that writes Intensity (default 1) and MaxDistance (default 0.5) into
 * its material before each blit, through the base class's UpdateMaterialParameters hook.
 */
namespace Ixtarex.Engine
{
	[Component("Graphics/Post Process/IronSightDOF")]
	public class IronSightDOFPostProcess : PostProcessComponent
	{
		public float Intensity { get; set; }

		public float MaxDistance { get; set; }

		public IronSightDOFPostProcess() : base("PostProcess/IronSightDOF.bdae")
		{
			Intensity = 1;
			MaxDistance = 0.5f;
		}

		protected override void UpdateMaterialParameters(Material material)
		{
			material.GetParameter("Intensity").SetValue(Intensity);
			material.GetParameter("MaxDistance").SetValue(MaxDistance);
		}
	}
}
