/*
 * Declares a scriptable cutscene actor type that adds no members to ActorComponent.
 */
namespace Ixtarex.Engine {
    using System.ComponentModel;

    using Templates;

    using Ixtarex.Sequences;

    [Scriptable]
    [Component("Animation/Cutscene Actor")]
    public class CutsceneActorComponent : ActorComponent {
    }
}
