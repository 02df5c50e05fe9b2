#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Engine.Attributes;
using ComponentAttribute = Ixtarex.Engine.Attributes.ComponentAttribute;

namespace Ixtarex.Engine
{
    [Component("Graphics/Empty Mesh", false)]
    public class EmptyMeshComponent : MeshComponent
    {
        public EmptyMeshComponent()
        {
            GeometryFactory.CreateEmpty(this);
        }
    }
}
