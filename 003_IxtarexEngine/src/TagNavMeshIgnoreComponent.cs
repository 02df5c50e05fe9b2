/*
 * A navigation mesh tag whose constructor sets Ignore to true and that is otherwise the same as
 * TagNavMeshComponent.
 */
namespace Ixtarex.Engine
{
    using Ixtarex.Sequences;

    [Component("AI/Navigation/Tag Navigation Mesh Ignore")]
    public class TagNavMeshIgnoreComponent : TagNavMeshComponent
    {
        public TagNavMeshIgnoreComponent()
        {
            this.Ignore = true;
        }
    }
}
