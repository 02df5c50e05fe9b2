/*
 * Post-process component that runs the PassThrough effect with no parameters of its own.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Graphics/Post Process/Pass Through", false)]
    public class PassThroughPostProcess : PostProcessComponent
    {
        public PassThroughPostProcess() : base("PostProcess/PassThrough.bdae", false)
        {
        }
    }
}
