/*
 * Finds the first active cutscene role that no active cutscene actor uses as its Role, or null
 * when every role is taken or there are none.
 */
namespace Ixtarex.Engine {
    using System.ComponentModel;
    using System.Linq;

    using Ixtarex.Sequences;
    using Ixtarex.Util;

    [Scriptable]
    [Component("Animation/Cutscene Role")]
    public class CutsceneRoleComponent : RoleComponent {
        public static CutsceneRoleComponent FindAvailableRole(World world) {
            var allActors = world.EnumerateActiveComponents<CutsceneActorComponent>();

            // Each role is checked against all active actors, and the first role with no matching
            // actor wins.
            return world.EnumerateActiveComponents<CutsceneRoleComponent>().
                FirstOrDefault(role => allActors.None(actor => actor.Role == role));
        }
    }
}
