/*
 * Applies the color tables of all active ColorTableComponent instances in the world as one
 * post-process pass. Tables with a loaded texture are gathered each call. A single table is used
 * directly; several are folded pairwise into pooled render targets, each step blending the running
 * result with the next table. The final table maps the source color into the target, and its
 * pooled target is then released. GlobalEnabled turns the effect off for every instance at once.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
	[Component("Graphics/Post Process/Color table Post Process")]
	public class ColorTablePostProcessComponent : Component, IPostProcess
	{
		/// <summary>
		/// A reused list, so each call's snapshot of tables does not allocate a new collection.
		/// </summary>
		private List<ColorTableComponent> colorTables = new List<ColorTableComponent>();
		
		public static bool GlobalEnabled { get; set; } = true;
		
		Material colorTableMaterial, mixMaterial;

		protected override void OnCreate()
		{
			colorTableMaterial = Material.FromFile("PostProcess/ColorTable.bdae", "LinearBlue");
			mixMaterial = Material.FromFile("PostProcess/ColorTable.bdae", "Mix");
		}

		protected override void OnDestroy()
		{
			colorTableMaterial?.Dispose();
			colorTableMaterial = null;

			mixMaterial?.Dispose();
			mixMaterial = null;
		}

		public void PostProcess(RenderTarget source, RenderTarget target, RenderInfo renderInfo, int pass)
		{
			Texture colorTable = null;
			RenderTarget tempTarget = null;

			// Fill colortable
			colorTables.Clear();
			colorTables.AddRange(ColorTables.Where(c => c.Texture != null));

			if (colorTables.Count == 1) // If only one colortable, use it as is
			{
				colorTable = colorTables[0].Texture;
			}
			else // else merge all of them into one offline render target
			{
				var accTexture = colorTables[0].Texture;
				RenderTarget lastTarget = null;
				for (int i = 1; i < colorTables.Count; ++i)
				{
					// The previous pooled target is released only after the new one has been drawn
					// from it, because accTexture still points at its color texture; on the first
					// step lastTarget is null.
					var newTarget = RenderTarget.GetPooledTarget(accTexture.Width, accTexture.Height, PixelFormat.RGBA8);

					colorTableMaterial.GetParameter("amount").SetValue(1f);
					newTarget.BlitTexture(accTexture, colorTables[i].Texture, colorTableMaterial);

					RenderTarget.ReleasePooledTarget(lastTarget);
					lastTarget = newTarget;
					accTexture = lastTarget.ColorTexture;
				}

				colorTable = accTexture;
				tempTarget = lastTarget;
			}
			colorTableMaterial.GetParameter("amount").SetValue(1f);
			target.BlitTexture(source.ColorTexture, colorTable, colorTableMaterial);

			RenderTarget.ReleasePooledTarget(tempTarget);
		}

		public string RenderLayer { get; set; }

		public bool PostProcessEnabled { get { return GlobalEnabled && ColorTables.Any(c => c.Texture != null); } }
		public int PostProcessPassCount { get { return 1; } }

		private IEnumerable<ColorTableComponent> ColorTables => this.World.EnumerateActiveComponents<ColorTableComponent>();
	}
}
