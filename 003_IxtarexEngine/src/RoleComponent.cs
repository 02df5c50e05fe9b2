/*
 * Declares an empty scriptable component registered under Animation/Role.
 */
using Ixtarex.Aspects;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    [Scriptable]
    [Component("Animation/Role" )]
    [FastToken(null)]
    public class RoleComponent : Component
    {
    }
}
