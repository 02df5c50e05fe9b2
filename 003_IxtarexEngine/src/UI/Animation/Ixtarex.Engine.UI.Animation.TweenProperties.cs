using System;

namespace Ixtarex.Engine.UI.Animation
{
    /// <summary>
    /// This class represents the properties of a Tween. State in which an animation is defined.
    /// </summary>
    public class TweenProperties
    {
        // variables of state that will be animated
        private Object vars;

        // eventual delay to wait before actually starting the animation
        private Single delay;

        // used by the Tween class to set a Tween to render right away
        private Boolean immediateRender;

        // the easing function
        private Tween.EaseDelegate ease;

        /// <summary>
        /// Creates a new set of properties for a Tween animation.
        /// </summary>
        /// <param name="vars">Properties to be animated.</param>
        public TweenProperties(Object vars)
        {
            // Vars is read with reflection; its public properties name the target properties and
            // give their end values.
            this.vars = vars;
        }

        /// <summary>
        /// Creates a new set of properties for a Tween animation.
        /// </summary>
        /// <param name="vars">Properties to be animated.</param>
        /// <param name="delay">Amount of time to wait before starting animation.</param>
        public TweenProperties(Object vars, Single delay)
            : this(vars)
        {
            // The delay uses the Ticker's units, milliseconds, and is added to the start time.
            this.delay = delay;
        }

        /// <summary>
        /// Creates a new set of properties for a Tween animation.
        /// </summary>
        /// <param name="vars">Properties to be animated.</param>
        /// <param name="delay">Amoung of time to delay before starting animation.</param>
        /// <param name="ease">Easing method to use.</param>
        public TweenProperties(Object vars, Single delay, Tween.EaseDelegate ease)
            : this(vars, delay)
        {
            // A null ease makes Tween fall back to DefaultEase.
            this.ease = ease;
        }

        /// <summary>
        /// Gets amd sets the properties to be animated.
        /// </summary>
        public Object Vars
        {
            get { return this.vars; }
            set { this.vars = value; }
        }

        /// <summary>
        /// Gets and sets the delay of the animation.
        /// </summary>
        public Single Delay
        {
            get { return this.delay; }
            set { this.delay = value; }
        }

        /// <summary>
        /// Gets and sets the Easing function to use in animation.
        /// </summary>
        public Tween.EaseDelegate Ease
        {
            get { return this.ease; }
            set { this.ease = value; }
        }

        /// <summary>
        /// Determines if the animation should render on the next run.
        /// </summary>
        internal Boolean ImmediateRender
        {
            // Tween clears this flag after its first render so that render happens only once.
            get { return this.immediateRender; }
            set { this.immediateRender = value; }
        }
    }
}
