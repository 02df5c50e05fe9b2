/*
 * Wraps a GameObject as a world object and passes Loop and Time through to its
 * EmbeddedAnimatorComponent. When there is no GameObject or no animator, the getters return false
 * and 0 and the setters do nothing. Filename is the key that VFXManager uses to return the
 * instance to its pool.
 */
using Ixtarex.Engine.UI.Flash.Media;

namespace Ixtarex.Engine.UI.VFX
{
    /// <summary>
    /// Base type for Visual effects in applications using the Engine library. 
    /// </summary>
    public class VFX : WorldObject
    {
        /// <summary>
        /// The component is looked up on every access rather than cached, so Loop and Time each do
        /// two lookups.
        /// </summary>
        public EmbeddedAnimatorComponent AnimatorComponent
        {
        	get
            {
                if (GameObject == null)
                    return null;
            	return GameObject.GetComponent<EmbeddedAnimatorComponent>();
            }
        }
        
		public bool            Loop
        {
        	get
        	{
        	   if (AnimatorComponent == null)
        	       return false;
        	    return AnimatorComponent.Loop;
        	}
        	set
        	{
        	    if (AnimatorComponent != null)
        	       AnimatorComponent.Loop = value;
        	}
        }
        
        public float     Time
        {
        	get
        	{
        	   if (AnimatorComponent == null)
        	       return 0;
        	    return AnimatorComponent.Time;
        	}
        	set
        	{
        	    if (AnimatorComponent != null)
        	       AnimatorComponent.Time = value;
        	}
        }
        
        public string   Filename    { get; protected set; }
        
        /// <summary>
        /// The filename is stored as given and is not checked against the file that go was loaded
        /// from.
        /// </summary>
        public VFX(GameObject go, string filename)
        	: base(go)
        {
            this.Filename = filename;
        }
    }
}
