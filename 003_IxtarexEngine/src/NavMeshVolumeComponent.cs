/*
 * Component carrying a list of box volumes, hidden from the property grid, with an overridable
 * hook for added volumes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Ixtarex.Templates;


namespace Ixtarex.Engine
{
	[Component("AI/Navigation/Negative NavMesh Volume")]
	public class NavMeshVolumeComponent: Component
	{
		[Browsable(false)]
		public List<NavMeshVolume> Volumes { get; set; }
		
		/// <summary>
		/// Only subclasses can clear this flag.
		/// </summary>
		[Browsable(false)]
		[TemplateIgnore(true)]
		public bool CanModifyAreaID { get; protected set; } = true;

		/// <summary>
		/// Empty by default, so it does nothing unless a subclass overrides it.
		/// </summary>
		public virtual void OnVolumeAdded (NavMeshVolume volume)
		{
		}
	}
}
