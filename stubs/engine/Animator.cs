// Stand-in for the renderer's animators: the base of the scene-node animators, their events
// (raised with the game object as sender to the animator's own handlers and then the global
// ones), and the animator a loaded scene embeds, which plays its clip by time and raises
// "clipEnd" when it reaches the end.
using System;
using System.Collections.Generic;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public class AnimatorEventArgs : EventArgs
    {
        public AnimatorEventArgs(string name, IList<string> arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; private set; }
        public IList<string> Arguments { get; private set; }
    }

    public abstract class BaseAnimatorComponent : SceneNodeComponent
    {
        protected BaseAnimatorComponent() : this(IntPtr.Zero) { }
        protected BaseAnimatorComponent(IntPtr sceneNode) : base(sceneNode) { }

        /// <summary>
        /// The native animator this component wraps (set through InitSelf by ConstructNative).
        /// </summary>
        protected IntPtr Self
        {
            get { return ((INativeReference)this).Self; }
        }

        public static event EventHandler<AnimatorEventArgs> GlobalEventHandler;
        public event EventHandler<AnimatorEventArgs> EventHandlers;

        protected void OnAnimatorEvent(AnimatorEventArgs e)
        {
            EventHandlers?.Invoke(GameObject, e);
            GlobalEventHandler?.Invoke(GameObject, e);
        }

        // Token map of a class with no fast-access members of its own: keys pass to the base class
        // one level up.
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            return SceneNodeComponent.GetFastToken(fastTokenKey, level + 1);
        }
    }

    public class EmbeddedAnimatorComponent : BaseAnimatorComponent
    {
        public EmbeddedAnimatorComponent() { }
        public EmbeddedAnimatorComponent(IntPtr sceneNode) : base(sceneNode) { }

        public bool Loop { get; set; }

        /// <summary>
        /// Seconds into the clip.
        /// </summary>
        public float Time { get; set; }

        /// <summary>
        /// The clip's length in seconds; nothing plays while it is 0.
        /// </summary>
        public float Length { get; set; }

        public override void OnUpdate()
        {
            base.OnUpdate();
            if (Length <= 0 || Time >= Length)
                return;
            float time = Time + World.DeltaTime.Seconds;
            bool ended = time >= Length;
            Time = ended ? (Loop ? time % Length : Length) : time;
            if (ended)
                OnAnimatorEvent(new AnimatorEventArgs("clipEnd", new string[0]));
        }
    }
}
