/*
 * Turns key events reported by the host into per-frame values for bound setters. SetKeyState only
 * queues a change under a lock, and Dispatch drains the queue into the key-state array before
 * pushing 1 or 0 to every bound setter. Bind and Unbind keep one multicast delegate per key.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine.Input
{
    /// <summary>
    /// The keyboard device: the host reports key changes with SetKeyState, Dispatch applies them
    /// (raising KeyChangedEvent) and feeds 1 or 0 for each bound key, named as in Key.
    /// </summary>
    public class Keyboard : IInputDevice
    {
        /// <summary>
        /// Values run from 0 without gaps: they index arrays of key states.
        /// </summary>
        public enum Key
        {
            A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
            Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
            F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
            Escape, Tab, CapsLock, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
            Space, Enter, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
            Left, Right, Up, Down,
            Minus, Equals, LeftBracket, RightBracket, Semicolon, Quote, Comma, Period, Slash, Backslash, BackQuote
        }

        /// <summary>
        /// Sized by the number of Key values, which is what lets (int)key index it.
        /// </summary>
        private readonly bool[] keys = new bool[Enum.GetValues(typeof(Key)).Length];
        /// <summary>
        /// Locked in both SetKeyState and Dispatch, so keys can be reported from another thread
        /// than the one that dispatches.
        /// </summary>
        private readonly Queue<KeyValuePair<Key, bool>> changes = new Queue<KeyValuePair<Key, bool>>();
        private readonly Dictionary<Key, Action<float>> bindings = new Dictionary<Key, Action<float>>();

        public event Action<Key, bool> KeyChangedEvent;

        public string Name { get { return "Keyboard"; } }

        public bool IsKeyDown(Key key)
        {
            return keys[(int)key];
        }

        /// <summary>
        /// Called by the host when a key goes down or up; applied at the next Dispatch.
        /// </summary>
        public void SetKeyState(Key key, bool pressed)
        {
            lock (changes)
                changes.Enqueue(new KeyValuePair<Key, bool>(key, pressed));
        }

        public void Dispatch(Time dt)
        {
            while (true)
            {
                KeyValuePair<Key, bool> change;
                // The lock is held for one dequeue only, so KeyChangedEvent runs outside it, and a
                // key reported from a handler is taken in the same Dispatch.
                lock (changes)
                {
                    if (changes.Count == 0)
                        break;
                    change = changes.Dequeue();
                }
                // A change that repeats the current state raises no event: down, down, up gives
                // two events.
                if (keys[(int)change.Key] != change.Value)
                {
                    keys[(int)change.Key] = change.Value;
                    KeyChangedEvent?.Invoke(change.Key, change.Value);
                }
            }

            // Every bound key is fed each frame, 0 while up, so an action sees a release without
            // an event.
            foreach (var binding in bindings)
                binding.Value(keys[(int)binding.Key] ? 1f : 0f);
        }

        public bool Bind(string control, Action<float> setter)
        {
            Key key;
            // The control must be a Key name; names are matched with case.
            if (!Enum.TryParse(control, out key))
                return false;
            Action<float> existing;
            bindings.TryGetValue(key, out existing);
            // Combining with a null existing delegate gives the setter alone; binding the same
            // setter twice calls it twice per Dispatch.
            bindings[key] = existing + setter;
            return true;
        }

        public void Unbind(string control, Action<float> setter)
        {
            Key key;
            Action<float> existing;
            if (Enum.TryParse(control, out key) && bindings.TryGetValue(key, out existing))
            {
                // Removes one occurrence of the setter; the key is dropped once none remain.
                existing -= setter;
                if (existing == null)
                    bindings.Remove(key);
                else
                    bindings[key] = existing;
            }
        }
    }
}
