/*
 * Base for single-material post-process effects: the material is loaded from a file, and a
 * DataChanged subscription reloads it whenever its data changes. Each PostProcess call lets
 * subclasses push parameters, then blits the source color to the target, adding the depth texture
 * when useDepth was requested. DisposeMaterial unsubscribes before disposing, so a released
 * material no longer triggers reloads.
 */
using System;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(false)]
	public class PostProcessComponent : Component, IPostProcess, IDisposable
	{
		private bool useDepth;
		
		protected PostProcessComponent(string materialFileName, bool useDepth = false)
		{
			this.materialFileName = materialFileName;
			this.useDepth = useDepth;

			// This call runs in the base constructor, so an override of UpdateMaterial executes
			// before the derived constructor body has assigned its fields.
			UpdateMaterial();
		}

		protected Material material;
		private string materialFileName;

		private void material_DataChanged()
		{
			UpdateMaterial();
		}

		protected virtual void UpdateMaterial()
		{
			DisposeMaterial();

			material = Material.FromFile(materialFileName, "");
			material.DataChanged += material_DataChanged;
		}

		public virtual void PostProcess(RenderTarget source, RenderTarget target, RenderInfo renderInfo, int pass)
		{
			UpdateMaterialParameters(material);

			// Render to target the source color texture
			// Keep in mind DepthBuffer texture might be null
			if(!useDepth)
				target.BlitTexture(source.ColorTexture, material);
			else
				target.BlitTexture(source.ColorTexture, source.DepthTexture, material);
		}

		public virtual bool PostProcessEnabled => material != null;

		public string RenderLayer => "";

		public virtual int PostProcessPassCount => 1;


		protected virtual void UpdateMaterialParameters(Material material) { }

		public virtual void Dispose()
		{
			DisposeMaterial();
		}

		protected virtual void DisposeMaterial()
		{
			if(material != null)
			{
				material.DataChanged -= this.material_DataChanged;
				material.Dispose();
				material = null;
			}
		}
	}
}
