/*
 * Declares a reachable seed marker for navigation that derives from Component and adds no members.
 */
namespace Ixtarex.Engine
{
    using System.ComponentModel;

    using Ixtarex.Sequences;
    using Ixtarex.Util;

    [Component("AI/Navigation/Tag Navigation Mesh Reachable Seed")]
    public class TagNavMeshReachableSeedComponent : Component
    {
    }
}
