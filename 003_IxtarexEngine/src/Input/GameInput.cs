using System;
using System.Collections.Generic;

namespace Ixtarex.Engine.Input
{
    /// <summary>
    /// Something devices can be bound to: it hands out a setter per value name and applies the
    /// values set during a frame on Commit.
    /// </summary>
    public interface IBindableInput
    {
        void Commit();
        Action<float> GetValueSetter(string valueName);
    }

    /// <summary>
    /// Maps device controls to value names, e.g. "Space" → "Jump", and binds a device's controls
    /// to an input's setters.
    /// </summary>
    public class GameInputPreset
    {
        private readonly Dictionary<string, string> controlToValue;
        private readonly List<Tuple<IInputDevice, string, Action<float>>> bound = new List<Tuple<IInputDevice, string, Action<float>>>();

        public GameInputPreset(IDictionary<string, string> controlToValue)
        {
            this.controlToValue = new Dictionary<string, string>(controlToValue);
        }

        public void BindDevice(IInputDevice device, IBindableInput input)
        {
            foreach (var map in controlToValue)
            {
                Action<float> setter = input.GetValueSetter(map.Value);
                if (setter != null && device.Bind(map.Key, setter))
                    bound.Add(Tuple.Create(device, map.Key, setter));
            }
        }

        public void UnbindAll()
        {
            foreach (var b in bound)
                b.Item1.Unbind(b.Item2, b.Item3);
            bound.Clear();
        }
    }

    /// <summary>
    /// A named button-like value: the largest value any device set during the frame, taken on
    /// Commit.
    /// </summary>
    public class InputAction
    {
        internal float pending;

        public string Name { get; private set; }
        public float Value { get; private set; }
        public bool IsPressed { get { return Value > 0.5f; } }
        public bool WasPressed { get; private set; }
        public bool WasReleased { get; private set; }

        internal InputAction(string name)
        {
            Name = name;
        }

        internal void Set(float value)
        {
            pending = Math.Max(pending, value);
        }

        internal void Commit()
        {
            bool was = IsPressed;
            Value = pending;
            pending = 0;
            WasPressed = !was && IsPressed;
            WasReleased = was && !IsPressed;
        }

        internal void Reset()
        {
            pending = 0;
            Value = 0;
            WasPressed = false;
            WasReleased = false;
        }
    }

    /// <summary>
    /// positive minus negative, from -1 to 1.
    /// </summary>
    public class InputActionAxis
    {
        public InputAction Negative { get; private set; }
        public InputAction Positive { get; private set; }
        public float Value { get { return Positive.Value - Negative.Value; } }

        internal InputActionAxis(InputAction negative, InputAction positive)
        {
            Negative = negative;
            Positive = positive;
        }
    }

    public class InputActionDoubleAxis
    {
        public InputActionAxis X { get; private set; }
        public InputActionAxis Y { get; private set; }
        public Vector2 Value { get { return new Vector2(X.Value, Y.Value); } }

        internal InputActionDoubleAxis(InputActionAxis x, InputActionAxis y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// The actions of one game input, found by name by the value setters.
    /// </summary>
    public class GameInput : IBindableInput
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();

        public InputAction CreateInputAction(string name)
        {
            var action = new InputAction(name);
            actions[name] = action;
            return action;
        }

        public InputActionAxis CreateInputAxisAction(InputAction negative, InputAction positive)
        {
            return new InputActionAxis(negative, positive);
        }

        public InputActionDoubleAxis CreateInputDoubleAxisAction(InputAction xNegative, InputAction xPositive, InputAction yNegative, InputAction yPositive)
        {
            return new InputActionDoubleAxis(new InputActionAxis(xNegative, xPositive), new InputActionAxis(yNegative, yPositive));
        }

        public void Commit()
        {
            foreach (var action in actions.Values)
                action.Commit();
        }

        public void Reset()
        {
            foreach (var action in actions.Values)
                action.Reset();
        }

        /// <summary>
        /// Null when no action has that name.
        /// </summary>
        public Action<float> GetValueSetter(string valueName)
        {
            InputAction action;
            return actions.TryGetValue(valueName, out action) ? action.Set : null;
        }
    }
}
