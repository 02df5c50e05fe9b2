#if ASPECTS
using Ixtarex.Aspects;
#endif
using ComponentAttribute = Ixtarex.Engine.ComponentAttribute;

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
