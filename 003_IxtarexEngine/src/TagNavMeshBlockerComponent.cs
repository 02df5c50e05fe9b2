/*
 * Declares a navigation mesh blocker tag that adds no members to TagComponent.
 */
namespace Ixtarex.Engine
{
    using System.ComponentModel;

    using Ixtarex.Sequences;

    [Component("AI/Navigation/Tag Navigation Mesh Blocker")]
    public class TagNavMeshBlockerComponent : TagComponent
    {
    }
}
