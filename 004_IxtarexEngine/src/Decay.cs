using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Represents a decay.
    /// </summary>
    public class Decay
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Decay"/> class.
        /// </summary>
        /// <param name="halfLife">The half life.</param>
        public Decay(Time halfLife = default(Time))
            : this(0, 0, halfLife)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Decay"/> class.
        /// </summary>
        /// <param name="initialValue">The initial value.</param>
        /// <param name="halfLife">The half life.</param>
        public Decay(float initialValue, Time halfLife = default(Time))
            : this(initialValue, initialValue, halfLife)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Decay"/> class.
        /// </summary>
        /// <param name="initialValue">The initial value.</param>
        /// <param name="targetValue">The target value.</param>
        /// <param name="halfLife">The half life.</param>
        public Decay(float initialValue, float targetValue, Time halfLife = default(Time))
        {
            this.Value = initialValue;
            this.TargetValue = targetValue;
            this.HalfLife = halfLife;
        }

        /// <summary>
        /// Updates using the specified time.
        /// </summary>
        /// <param name="time">The time delta.</param>
        public void Update(Time time)
        {
            this.Value += GetDecay(time);
        }

        private float GetDecay(Time time)
        {
            if (time.Seconds == 0)
            {
                return 0;
            }

            // k is ln 2 divided by the half-life. With a 1 s half-life and a 0.1 s step, one step
            // closes 6.93% of the gap.
            float k = 0.6931472f / this.HalfLife.Seconds; // Math.Log(2)
            // Once a step would close the whole gap (k * dt >= 1, about 1.44 s for a 1 s
            // half-life), the value snaps to the target instead of overshooting.
            if (k * time.Seconds >= 1)
            {
                return this.TargetValue - this.Value;
            }

            // Each call takes one linear step, so the result depends on step size. With a 1 s
            // half-life, two 0.5 s steps close 57.3% of the gap, while one 1 s step closes 69.3%.
            return -k * (this.Value - this.TargetValue) * time.Seconds;
        }

        /// <summary>
        /// Sets the value immediately.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetImmediate(float value)
        {
            // Setting both values leaves no gap, so later Update calls keep the value where it is.
            this.Value = value;
            this.TargetValue = value;
        }

        /// <summary>
        /// Gets or sets the half life.
        /// </summary>
        /// <value>The half life.</value>
        public Time HalfLife { get; set; }

        /// <summary>
        /// Gets or sets the target value.
        /// </summary>
        /// <value>The target value.</value>
        public float TargetValue { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public float Value { get; set; }
    }
}
