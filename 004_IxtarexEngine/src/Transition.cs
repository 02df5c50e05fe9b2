/*
 * Interpolates a float from StartValue to EndValue over Duration, after waiting StartDelay, while
 * the caller advances CurrentTime. The constructor picks one easing function from the EaseIn and
 * EaseOut pair, and Value applies it to the time elapsed since the delay.
 */
using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Tweener for numeric values
	/// </summary>
	public class Transition
	{
		public enum Smoothing
		{
			None,
			Quadratic
		}

		private float _currentTime;
		/// <summary>
		/// Easing function chosen once in the constructor; it takes elapsed time, start value,
		/// total change and duration.
		/// </summary>
		private Func<float, float, float, float, float> transition;

		public Smoothing EaseIn { get; private set; }
		public Smoothing EaseOut { get; private set; }

		public float Duration { get; private set; }

		public float StartValue { get; private set; }

		public float EndValue { get; private set; }

		public float StartDelay { get; private set; }

		public float CurrentTime
		{
			get { return _currentTime; }
			// Clamped to the range 0 to StartDelay + Duration, so time that runs past the end
			// stops exactly at the end time and IsDone turns true.
			set { _currentTime = GameMath.Clamp(value, 0.0f, StartDelay + Duration); }
		}

		public bool IsDone { get { return CurrentTime >= StartDelay + Duration; } }

		public float Value
		{
			get
			{
				if (CurrentTime <= StartDelay)
					return StartValue;

				// Guards the division by Duration that every easing function performs.
				if (Duration <= 0.0f)
					return EndValue;

				return transition(CurrentTime - StartDelay, StartValue, (EndValue - StartValue), Duration);
			}
		}


		public Transition(float duration = 1.0f, float startValue = 0.0f, float endValue = 1.0f, Smoothing easeIn = Smoothing.None, Smoothing easeOut = Smoothing.None, float startDelay = 0.0f)
		{
			Duration = duration;
			StartValue = startValue;
			EndValue = endValue;
			
			EaseIn = easeIn;
			EaseOut = easeOut;

			StartDelay = startDelay;
			
			transition = GetTransition(easeIn, easeOut);           
		}
		
		private Func<float, float, float, float, float> GetTransition(Smoothing easeIn, Smoothing easeOut)
		{
			if (EaseIn == Smoothing.Quadratic && easeOut == Smoothing.None)
				return EaseInQuad;

			if (easeIn == Smoothing.None && easeOut == Smoothing.Quadratic)
				return EaseOutQuad;

			if (easeIn == Smoothing.Quadratic && easeOut == Smoothing.Quadratic)
				return EaseInEaseOutQuad;

			return Linear;
		}        

		#region Interpolation
		private float Linear(float time, float start, float delta, float duration)
		{
			return (time * delta / duration) + start;
		}

		private float EaseInQuad(float time, float start, float delta, float duration)
		{
			time /= duration;
			return (delta * time * time) + start;
		}

		private float EaseOutQuad(float time, float start, float delta, float duration)
		{
			time /= duration;
			// Decelerates toward the end: halfway through (time 0.5 of 1), it has covered 0.75 of
			// delta.
			return -delta * time * (time - 2) + start;
		}        

		private float EaseInEaseOutQuad(float time, float start, float delta, float duration)
		{
			// Time is scaled to the range 0 to 2 so each half gets its own curve; for example,
			// time 0.25 of 1 gives 0.5 and a result of start + delta*0.125.
			time = time / duration * 2;

			if (time < 1)
				return delta / 2 * time * time + start;
			
			--time;
			// The second half mirrors the first, so scaled time 2 (1 after the decrement) gives
			// exactly start + delta.
			return -delta / 2 * (time * (time - 2) - 1) + start;           
		}
		#endregion
	}
}
