/*
 * Provides event-argument types and a helper that assigns a new value through a ref only when it
 * differs. A changing handler can cancel the new value or adjust it before a changed handler is
 * told the result.
 */
using System;

namespace Ixtarex.Util
{
	public class ValueChangedEventArgs<T> : EventArgs
	{
		public ValueChangedEventArgs(T oldValue, T newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}

		public T OldValue { get; private set; }
		public T NewValue { get; private set; }
	}

	public static class ValueChanging
	{
		public static void ChangeValue<T>(ref T currentValue, T newValue, object sender = null, ValueChangingEventHandler<T> changing = null, ValueChangedEventHandler<T> changed = null)
		{
			// Uses the static object.Equals, so two nulls count as equal and no event fires.
			if (!Equals(currentValue, newValue))
			{
				T oldValue = currentValue;

				if (changing != null)
				{
					var valueChangingEventArgs = new ValueChangingEventArgs<T>(oldValue, newValue);

					changing(sender, valueChangingEventArgs);

					// E.g. current 5, new 10, and the handler sets AdjustedValue to 8: the field
					// becomes 8 and changed receives (5, 8). Setting Cancel instead leaves 5 and
					// skips changed.
					if (!valueChangingEventArgs.Cancel)
					{
						currentValue = valueChangingEventArgs.AdjustedValue;

						if (changed != null)
							changed(sender, new ValueChangedEventArgs<T>(oldValue, currentValue));
					}
				}
				else
				{
					currentValue = newValue;

					if (changed != null)
						changed(sender, new ValueChangedEventArgs<T>(oldValue, currentValue));
				}
			}
		}
	}

	public class ValueChangingEventArgs<T> : EventArgs
	{
		public ValueChangingEventArgs(T oldValue, T newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
			AdjustedValue = newValue;
		}

		public T OldValue { get; private set; }
		public T NewValue { get; private set; }

		public bool Cancel { get; set; }

		public T AdjustedValue { get; set; }
	}

	public class ItemEventArgs<T> : EventArgs
	{
		public ItemEventArgs(T item)
		{
			Item = item;
		}

		public T Item { get; private set; }
	}
}
