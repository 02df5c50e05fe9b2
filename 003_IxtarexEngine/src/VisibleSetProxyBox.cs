/*
 * Component that only stores an AxisBox3 value, exposed as Box.
 */
using Ixtarex;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [Component("Visibility/Proxy Box", false)]
    public class VisibleSetProxyBox : Component
    {
        public AxisBox3 Box { get; set; }
    }
}
