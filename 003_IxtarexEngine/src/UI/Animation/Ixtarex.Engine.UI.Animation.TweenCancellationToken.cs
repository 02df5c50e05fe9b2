using System;

namespace Ixtarex.Engine.UI.Animation
{
	/// <summary>
	/// Class used to stop a tween before a tick is executed.
	/// </summary>
	public class TweenCancellationToken
	{
        /// <summary>
		/// Invoked when the current stack finishes execution.
		/// </summary>
		public event EventHandler CancellationEvent;

		/// <summary>
		/// This will be true if Invoke has been called and Reset has not been called since.
		/// </summary>
		public bool HasBeenInvoked { get; private set; }

		/// <summary>
		/// Mark the token as active. Any tween with this token should check this property to figure out if it should do anything.
		/// </summary>
		public void Invoke()
		{
			// A token can be invoked only once until Reset; a second Invoke throws.
			if (!HasBeenInvoked)
			{
				// Subscribers are killed before HasBeenInvoked is set, so while they run they
				// still see the token as not invoked.
				if (CancellationEvent != null)
					CancellationEvent(this, null);

				HasBeenInvoked = true;
			}
			else
			{
				throw new InvalidOperationException("The Tween cancellation token has already been invoked.");
			}
		}

		/// <summary>
		/// Mark the token as inactive. Any tween with this token should check this property to figure out if it should do anything.
		/// </summary>
		public void Reset()
		{
			// Reset makes the token usable again; tweens already killed stay unsubscribed.
			HasBeenInvoked = false;
		}
	}
}
