/*
 * Declares a navigation mesh tag that adds no members to TagComponent.
 */
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    using Ixtarex.Sequences;

    [Component("AI/Navigation/Tag Navigation Mesh")]
    public class TagNavMeshComponent : TagComponent
    {
    }
}
