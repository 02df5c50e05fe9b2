using System;
using System.Reflection;
using System.Collections.Generic;
using Ixtarex.Engine.UI.Animation.Easing;
using Ixtarex.Logs;

namespace Ixtarex.Engine.UI.Animation
{
    /// <summary>
    /// Tween is an animation of a numeric property of an object.
    /// </summary>
    public class Tween
    {
        /// <summary>
        /// This delegate represents a method that will be called when a Tween is Completed.
        /// </summary>
        /// <param name="sender">Tween that calls the delegate method.</param>
        public delegate void CompleteDelegate(Object sender);

        /// <summary>
        /// This delegate represents the methods that can return eased values.
        /// </summary>
        /// <param name="t">Current time</param>
        /// <param name="b">Beginning value</param>
        /// <param name="c">Change</param>
        /// <param name="d">Duration</param>
        /// <returns>The eased value</returns>
        public delegate Double EaseDelegate(double t, double b, double c, double d);

        /// <summary>
        /// This delegate represents any method that receives an optional parameter and returns nothing, so that methods can be delayed with the DelayedCall method.
        /// </summary>
        public delegate void DelayedDelegate(Object param = null);

        /// <summary>
        /// All tweens share the one Ticker, so they advance on the same timer and clock.
        /// </summary>
        private Ticker ticker = Ticker.Instance;

        private Object target;                              
        private Single duration;                            
        private TweenProperties properties;                 
        private PropertyInfo[] targetPropertyInfos;         
        private Object parameters;                
        private InterpolatorDelegate[] interpolatorDelegates; 
        private EaseDelegate ease;                
        private Single startTime;                           
        private Single endTime;                             
        private Boolean isRunning;                          
        private Dictionary<Object, Dictionary<String, Object>> from;
        private Dictionary<Object, Dictionary<String, Object>> to;  
        
        private TweenCancellationToken cancellationToken;

        /// <summary>
        /// Delegate method to be called when this Tween is Completed.
        /// </summary>
        public event CompleteDelegate Complete;


        /// <summary>
        /// Creates a new Tween to animate the target, for a certain time, with certain properties. Not calling <code>Kill()</code> on Tween will result in an incorrect Garbage Collector flag.
        /// </summary>
        /// <param name="target">Target object to be animated.</param>
        /// <param name="duration">Duration of the Tween.</param>
        /// <param name="properties">An instance of <code>TweenProperties</code> with the additional properties: <code>Ease</code> (default <code>EaseDelegate</code> is <code>Default</code>), <code>Delay</code> (initial delay for the Tween).</param>
        /// <param name="param">If the target is a <code>DelayedDelegate</code>, this property offers param to be sent to the delegatee. Not to be used unless absolutely necessary!</param>
        /// <param name="cancellationToken">A token that gets invoked when a ticker tick should not be executed in the middle of a frame. Failure to invoke it will result in slight graphical artifacts (i.e. the screen will probably flash).</param>
        public Tween(Object target, Single duration, TweenProperties properties, Object param = null, TweenCancellationToken cancellationToken = null)
        {
            // A token that has already been invoked leaves the tween inert: it never subscribes to
            // Tick and isRunning stays false.
            if (cancellationToken == null || !cancellationToken.HasBeenInvoked)
            {
                this.isRunning = true;
                this.target = target;
                this.duration = duration;
                this.properties = properties;
                this.parameters = param;
                this.ease = new EaseDelegate(Tween.DefaultEase);
                if (properties.Ease != null)
                {
                    ease = properties.Ease;
                }
                // Times are in Ticker milliseconds; with elapsed 1000, Delay 500 and duration 300,
                // the tween starts at 1500 and ends at 1800.
                startTime = ticker.GetElapsedTime() + properties.Delay;
                endTime = startTime + duration;
                // Subscribing here keeps the tween referenced by the Ticker until Kill removes the
                // handler.
                ticker.Tick += OnTick;

                if (properties.ImmediateRender)
                {
                    // A first render happens inside the constructor, before the token is stored,
                    // so a cancellation cannot interrupt it.
                    OnTick(null, null);
                }

                this.cancellationToken = cancellationToken;
                if (cancellationToken!=null)
                {
                    cancellationToken.CancellationEvent += CancellationToken_CancellationEvent;
                }

                // The engine is told about the new tween only when it actually started.
                FlashEngine.Instance.OnObjectCreated(this);
            }
        }

        private void CancellationToken_CancellationEvent(object sender, EventArgs e)
        {
            Kill();
        }

        /// <summary>
        /// Creates a new Tween to animate the target, for a certain time, with certain properties. Not calling <code>Kill()</code> on Tween will result in an incorrect Garbage Collector flag.
        /// </summary>
        /// <param name="target">Target object to be animated.</param>
        /// <param name="duration">Duration of the Tween.</param>
        /// <param name="properties">An instance of <code>TweenProperties</code> with the additional properties: <code>Ease</code> (default <code>EaseDelegate</code> is <code>Default</code>), <code>Delay</code> (initial delay for the Tween).</param>
        /// <param name="cancellationToken"></param>
        public static Tween To(Object target, Single duration, TweenProperties properties, TweenCancellationToken cancellationToken = null)
        {
            return new Tween(target, duration, properties, null, cancellationToken);
        }

        /// <summary>
        /// Creates a new Tween to animate the target, for a certain time, with certain properties. The Tween will be started immediately. Not calling <code>Kill()</code> on Tween will result in an incorrect Garbage Collector flag.
        /// </summary>
        /// <param name="target">Target object to be animated.</param>
        /// <param name="duration">Duration of the Tween.</param>
        /// <param name="properties">An object with the properties that will be animated.</param>
        /// <param name="cancellationToken"></param>
        public static Tween To(Object target, Single duration, Object vars, TweenCancellationToken cancellationToken = null)
        {
            return Tween.To(target, duration, new TweenProperties(vars), cancellationToken);
        }

        /// <summary>
        /// Creates a new Tween to animate the target, for a certain time, with certain properties. The Tween will be started after a certain delay. Not calling <code>Kill()</code> on Tween will result in an incorrect Garbage Collector flag.
        /// </summary>
        /// <param name="target">Target object to be animated.</param>
        /// <param name="duration">Duration of the Tween.</param>
        /// <param name="properties">An object with the properties that will be animated.</param>
        /// <param name="delay">Initial delay for the Tween.</param>
        /// <param name="cancellationToken"></param>
        public static Tween To(Object target, Single duration, Object vars, Single delay, TweenCancellationToken cancellationToken = null)
        {
            return Tween.To(target, duration, new TweenProperties(vars, delay), cancellationToken);
        }

        /// <summary>
        /// Creates a new Tween to animate the target, for a certain time, with certain properties. The Tween will be started after a certain delay, following the progress defined by a specified ease function. Not calling <code>Kill()</code> on Tween will result in an incorrect Garbage Collector flag.
        /// </summary>
        /// <param name="target">Target object to be animated.</param>
        /// <param name="duration">Duration of the Tween.</param>
        /// <param name="properties">An object with the properties that will be animated.</param>
        /// <param name="delay">Initial delay for the Tween.</param>
        /// <param name="ease">The ease function</param>
        /// <param name="cancellationToken"></param>
        public static Tween To(Object target, Single duration, Object vars, Single delay, EaseDelegate ease, TweenCancellationToken cancellationToken = null)
        {
            return Tween.To(target, duration, new TweenProperties(vars, delay, ease), cancellationToken);
        }

        /// <summary>
        /// The default easing function.
        /// </summary>
        public static Double DefaultEase(double t, double b, double c, double d)
        {
            // Quadratic ease-out on a 0..1 scale; it ignores b and c, which is valid only because
            // it is called with b=0 and c=1. For t=0.5, d=1 it returns 0.75.
            return -1 * (t /= d) * (t - 2);
        }
        
        /// <summary>
        /// Creates a Tween to call a method after a certain delay.
        /// </summary>
        /// <param name="delay">The initial delay.</param>
        /// <param name="delayed">The DelayedDelegate of the target method.</param>
        /// <param name="param">An Object to be passed as a parameter to the called method.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static Tween DelayedCall(Single delay, DelayedDelegate delayed, Object param = null, TweenCancellationToken cancellationToken = null)
        {
            // A delayed call is a zero-length tween whose Vars is an empty object, so there is
            // nothing to interpolate and Kill(true) invokes the delegate.
            return new Tween(delayed, 0, new TweenProperties(new Object(), delay), param, cancellationToken);
        }

        /// <summary>
        /// Verifies if Tween is running.
        /// </summary>
        public Boolean IsRunning()
        {
            return this.isRunning;
        }

        /// <summary>
        /// Kills a Tween, removing it from the <code>Ticker</code> update cycle, and if specified, finishes it immediately, setting the properties' target values.
        /// </summary>
        /// <param name="complete">If <code>true</code>finishes the Tween, calling the <code>DelayedDelegate</code> if the target was a <code>DelayedDelegate</code>, and setting the target's properties to the end values.</param>
        public void Kill(Boolean complete = false)
        {
            // The handler is removed even when the tween is no longer running, so Kill can be
            // called any number of times.
            ticker.Tick -= OnTick;
            if (IsRunning())
            {
                isRunning = false;
                if (complete)
                {
                    // Completing forces the final values through the ease at ratio 1 before the
                    // delegate and Complete run.
                    if (from == null)
                        SetFromTo();
                    InterpolateValues(1);
                    if (target.GetType() == typeof(DelayedDelegate))
                    {
                        ((DelayedDelegate)target).DynamicInvoke(new Object[] { parameters });
                    }
                    if (Complete != null)
                        Complete(this);
                }
            }

            if (cancellationToken!=null)
            {
                // Unsubscribing from the token means a later Invoke no longer reaches this tween.
                cancellationToken.CancellationEvent -= CancellationToken_CancellationEvent;
            }
        }

        /// <summary>
        /// Sets the from-to table. Which is a Dictionary with a target object as an index, and a Dictionary containing the values at the corresponding time as an index value.
        /// </summary>
        void SetFromTo()
        {
            if (from == null)
                from = new Dictionary<Object, Dictionary<String, Object>>();
            if (to == null)
                to = new Dictionary<Object, Dictionary<String, Object>>();

            var fromps = new Dictionary<String, Object>();
            var tops = new Dictionary<String, Object>();

            // Indexing by target replaces any earlier entry, so each call captures fresh start
            // values.
            from[target] = fromps;
            to[target] = tops;

            var pifs = properties.Vars.GetType().GetProperties();
            targetPropertyInfos = new PropertyInfo[pifs.Length];
            interpolatorDelegates = new InterpolatorDelegate[pifs.Length];

            foreach (PropertyInfo pif in pifs)
            {
                // Each Vars property name must exist on the target; the same index in pifs is used
                // for the property info and the interpolator arrays.
                var tpif = target.GetType().GetProperty(pif.Name);
                targetPropertyInfos[Array.IndexOf(pifs, pif)] = tpif;

                from[target][pif.Name] = tpif.GetValue(target);
                // The end value is converted to the runtime type of the current value, so an int
                // 10 in Vars becomes 10f for a Single property.
                to[target][pif.Name] = Convert.ChangeType(pif.GetValue(properties.Vars, null), tpif.GetValue(target).GetType());

                // Only Int32, Single and Double properties get an interpolator; any other type
                // leaves its slot null.
                if (tpif.PropertyType == typeof(Int32))
                {
                    interpolatorDelegates[Array.IndexOf(pifs, pif)] = IntegerInterpolator;
                }
				else if (tpif.PropertyType == typeof(Single))
                {
                    interpolatorDelegates[Array.IndexOf(pifs, pif)] = FloatInterpolator;
                }
                else if (tpif.PropertyType == typeof(Double))
                {
                    interpolatorDelegates[Array.IndexOf(pifs, pif)] = DoubleInterpolator;
                }
            }
        }

        /// <summary>
        /// Gets the object animated by this Tween.
        /// </summary>
        public Object Target
        {
            get { return this.target; }
        }

        #region Updating & interpolators

        /// <summary>
        /// This function is triggered by the <code>Ticker.Tick</code> event. It will set the new properties for every Tween registered.
        /// </summary>
        private void OnTick(Object sender, EventArgs e)
        {
            // Elapsed time divided by duration; when the duration is 0, the ratio is infinite or
            // NaN once the delay has passed.
            Double timeRatio = ((double)ticker.GetElapsedTime() - (double)startTime) / (double)duration;
            if (timeRatio < 0)
            {
                // Before the start time, the only update is the single immediate render at ratio
                // 0, which clears its own flag.
                if (properties.ImmediateRender)
                {
                    properties.ImmediateRender = false;
                    timeRatio = 0;
                }
                else
                {
                    return;
                }
            }
            else if (timeRatio > 1)
            {
                timeRatio = 1;
            }

            // Start values are read lazily on the first tick that passes the delay, so changes
            // made during the delay are still picked up.
            if (from == null || from[target] == null)
            {
                SetFromTo();
            }

            // Reaching ratio 1 completes the tween through Kill(true), which writes the end values
            // and raises Complete.
            if (timeRatio >= 1)
            {
                Kill(true);
            }
            else
            {
                InterpolateValues(timeRatio);
            }
        }

        private void InterpolateValues(Double timeRatio)
        {
            // The ease is asked for progress on a 0..1 scale (b=0, c=1, d=1), so any EaseDelegate
            // can be used.
            Double te = ease(timeRatio, 0, 1, 1);
            // Reflection must return properties in the same order as in SetFromTo so the indexes
            // match.
            var pifs = properties.Vars.GetType().GetProperties();
            for (int i = 0, l = pifs.Length; i < l; i++)
            {
                InterpolatorDelegate interpolatorDelegate = interpolatorDelegates[i];
                if (interpolatorDelegate != null)
                    interpolatorDelegate(targetPropertyInfos[i], te);
            }
        }

        private delegate void InterpolatorDelegate(PropertyInfo targetPropertyInfo, Double ratio);

        private void IntegerInterpolator(PropertyInfo targetPropertyInfo, Double ratio)
        {
            Int32 start = (Int32)from[target][targetPropertyInfo.Name];
            Int32 dif = (Int32)to[target][targetPropertyInfo.Name] - start;
            // The eased delta is truncated toward zero: start 0, end 10, ratio 0.75 gives 7.
            Int32 val = start + (Int32)(dif * ratio);
            targetPropertyInfo.SetValue(target, val);
        }

        private void FloatInterpolator(PropertyInfo targetPropertyInfo, Double ratio)
        {
            Single start = (Single)from[target][targetPropertyInfo.Name];
            Single dif = (Single)to[target][targetPropertyInfo.Name] - start;
            Double val = start + dif * ratio;
            // The value is computed in double and narrowed back to Single for the setter.
            targetPropertyInfo.SetValue(target, (Single)val);
        }

        private void DoubleInterpolator(PropertyInfo targetPropertyInfo, Double ratio)
        {
            Double start = (Double)from[target][targetPropertyInfo.Name];
            Double dif = (Double)to[target][targetPropertyInfo.Name] - start;
            Double val = start + dif * ratio;
            targetPropertyInfo.SetValue(target, val);
        }

        #endregion
    }
}
