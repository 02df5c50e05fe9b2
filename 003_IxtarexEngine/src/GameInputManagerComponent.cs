/*
 * Tracks per-frame keyboard key state and feeds connected input devices into registered game
 * inputs. The keyboard's KeyChangedEvent drives OnKeyChanged, which updates a per-key state array,
 * flags that frame's press or release, and raises KeyPressedEvent or KeyReleasedEvent; multi-key
 * combos listen to those two events. OnUpdate first clears the flags recorded since the last
 * update, then updates gamepads, dispatches every device and commits every registered input.
 * Connecting or removing a device unbinds all registered inputs and binds them again against the
 * new device list. OnStart registers the devices already present; OnStop removes them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine.Input;

namespace Ixtarex.Engine
{
	[Component("Input/Game Input Manager", true)]
	public class GameInputManagerComponent : Component
	{
		/// <summary>
		/// A struct held in an array, so it is always changed through the array element; a copy
		/// would lose state and event subscriptions.
		/// </summary>
		private struct KeyState
		{
			private bool _pressed;
			public bool WasPressed;
			public bool WasReleased;

			public event Action PressEvent;
			public event Action ReleaseEvent;

			public bool IsPressed
			{
				get
				{
					return _pressed;
				}
				set
				{
					// PressEvent fires on every true assignment, while ReleaseEvent fires only on
					// a true-to-false change.
					if (value)
						PressEvent?.Invoke();
					else if (_pressed)
						ReleaseEvent?.Invoke();

					_pressed = value;
				}
			}
		}

		/// <summary>
		/// Holds an ordered key sequence; the combo counts as pressed only when its last key is
		/// pressed while all earlier keys are held.
		/// </summary>
		private class KeyCombo
		{
			public readonly Keyboard.Key[] Keys;
			public bool IsPressed;
			private readonly bool[] keyState;

			public event Action PressEvent;
			public event Action ReleaseEvent;

			public bool HasEvent => PressEvent != null || ReleaseEvent != null;

			public KeyCombo(Keyboard.Key[] keys)
			{
				this.Keys = keys;
				this.keyState = new bool[keys.Length];
			}

			public void OnKeyPress(Keyboard.Key key)
			{
				// Snapshot taken before updating, so PressEvent fires only when this press
				// completes the combo.
				var isPressed = keyState.All(x => x);
				var index = Array.FindIndex(this.Keys, x => x == key);
				if (index >= 0)
				{
					this.keyState[index] = true;
				}

				// Example for Ctrl+S: pressing S then Ctrl sets both flags, but because Ctrl is
				// not the last key, no event fires.
				if (index == Keys.Length - 1)
				{
					if (!isPressed && keyState.All(x => x))
					{
						IsPressed = true;
						PressEvent?.Invoke();
					}
				}
			}

			public void OnKeyRelease(Keyboard.Key key)
			{
				var isPressed = keyState.All(x => x);
				var index = Array.FindIndex(this.Keys, x => x == key);
				if (index >= 0)
				{
					this.keyState[index] = false;
				}
				// Releasing any key of the combo ends a fully held combo and raises ReleaseEvent.
				if (isPressed && index >= 0)
				{
					IsPressed = false;
					ReleaseEvent?.Invoke();
				}
			}
		}

		private class RegisteredInput
		{
			public readonly IBindableInput BindableInput;
			public readonly Ixtarex.Engine.Input.GameInputPreset Preset;

			public RegisteredInput(IBindableInput bindableInput, Ixtarex.Engine.Input.GameInputPreset preset)
			{
				this.BindableInput = bindableInput;
				this.Preset = preset;
			}

			/// <summary>
			/// Unbind clears all bindings of the preset, so an input is unbound from every device
			/// at once.
			/// </summary>
			public void Bind(IInputDevice device)
			{
				this.Preset.BindDevice(device, BindableInput);
			}

			public void Unbind()
			{
				this.Preset.UnbindAll();
			}
		}

		/// <summary>
		/// Indexed by (int)key, so this relies on key values running from zero through the count of
		/// enum values minus one.
		/// </summary>
		private readonly KeyState[] keyboardKeyStates = new KeyState[Enum.GetValues(typeof(Keyboard.Key)).Length];
		/// <summary>
		/// Keys whose WasPressed or WasReleased flag must be reset at the next update.
		/// </summary>
		private readonly Queue<Keyboard.Key> keysWithTransitionalState = new Queue<Keyboard.Key>();

		private readonly List<KeyCombo> keyCombos = new List<KeyCombo>();
		/// <summary>
		/// Newest registration first, so commits run newest first.
		/// </summary>
		private List<RegisteredInput> registeredInputs = new List<RegisteredInput>();

		private readonly List<IInputDevice> connectedDevices = new List<IInputDevice>();

		Dictionary<string, Ixtarex.Engine.Input.GameInputPreset> loadedPreset = new Dictionary<string, Ixtarex.Engine.Input.GameInputPreset>();

		private Keyboard _keyboard;
		private Keyboard keyboard
		{
			get => _keyboard;
			set
			{
				// When the keyboard goes away, every key is set to released, so held keys fire
				// ReleaseEvent; a new keyboard re-syncs every key and fires PressEvent for keys
				// already down.
				if (_keyboard != null)
				{
					if (value == null)
					{
						for (int i = 0; i < keyboardKeyStates.Length; ++i)
							keyboardKeyStates[i].IsPressed = false;
					}

					_keyboard.KeyChangedEvent -= OnKeyChanged;
				}

				_keyboard = value;

				if (_keyboard != null)
				{
					_keyboard.KeyChangedEvent += OnKeyChanged;

					for (int i = 0; i < keyboardKeyStates.Length; ++i)
						keyboardKeyStates[i].IsPressed = _keyboard.IsKeyDown((Keyboard.Key)i);
				}
			}
		}

		public event Action<Keyboard.Key> KeyPressedEvent;
		public event Action<Keyboard.Key> KeyReleasedEvent;

		private void OnKeyChanged(Keyboard.Key key, bool pressed)
		{
			// Repeated reports of the same state are ignored, so the flags and events mark only
			// real transitions.
			if (keyboardKeyStates[(int)key].IsPressed != pressed)
			{
				keyboardKeyStates[(int)key].IsPressed = pressed;
				if (pressed)
				{
					keyboardKeyStates[(int)key].WasPressed = true;
					KeyPressedEvent?.Invoke(key);
				}
				else
				{
					keyboardKeyStates[(int)key].WasReleased = true;
					KeyReleasedEvent?.Invoke(key);
				}
				keysWithTransitionalState.Enqueue(key);
			}
		}

		private void ClearKeyTransitionalStates()
		{
			while (keysWithTransitionalState.Count > 0)
			{
				Keyboard.Key key = keysWithTransitionalState.Dequeue();
				keyboardKeyStates[(int)key].WasPressed = false;
				keyboardKeyStates[(int)key].WasReleased = false;
			}
		}

		public bool GetKey(Keyboard.Key key)
		{
			return keyboardKeyStates[(int)key].IsPressed;
		}

		public bool GetKeyDown(Keyboard.Key key)
		{
			return keyboardKeyStates[(int)key].WasPressed;
		}

		public bool GetKeyUp(Keyboard.Key key)
		{
			return keyboardKeyStates[(int)key].WasReleased;
		}

		public void AddKeyPressListener(Action listener, Keyboard.Key key, params Keyboard.Key[] keys)
		{
			if (keys.Length == 0)
			{
				// Removing before adding keeps one subscription if the same listener is added
				// twice.
				keyboardKeyStates[(int)key].PressEvent -= listener;
				keyboardKeyStates[(int)key].PressEvent += listener;
			}
			else
			{
				// The sequence keeps the given order, so Ctrl+S and S+Ctrl are separate combos.
				var combo = GetComboOrCreate(new Keyboard.Key[] { key }.Concat(keys).ToArray());
				combo.PressEvent -= listener;
				combo.PressEvent += listener;
			}
		}

		public void RemoveKeyPressListener(Action listener, Keyboard.Key key, params Keyboard.Key[] keys)
		{
			if (keys.Length == 0)
			{
				keyboardKeyStates[(int)key].PressEvent -= listener;
			}
			else
			{
				KeyCombo combo;
				var sequence = new Keyboard.Key[] { key }.Concat(keys).ToArray();
				// Only a combo with the exact same sequence matches; if none exists, nothing
				// happens.
				if ((combo = this.keyCombos.FirstOrDefault(x => Enumerable.SequenceEqual(x.Keys, sequence))) != null)
				{
					combo.PressEvent -= listener;
					ReleaseComboIfUnused(combo);
				}
			}
		}

		public void AddKeyReleaseListener(Action listener, Keyboard.Key key, params Keyboard.Key[] keys)
		{
			if (keys.Length == 0)
			{
				keyboardKeyStates[(int)key].ReleaseEvent -= listener;
				keyboardKeyStates[(int)key].ReleaseEvent += listener;
			}
			else
			{
				var combo = GetComboOrCreate(new Keyboard.Key[] { key }.Concat(keys).ToArray());
				combo.ReleaseEvent -= listener;
				combo.ReleaseEvent += listener;
			}
		}

		public void RemoveKeyReleaseListener(Action listener, Keyboard.Key key, params Keyboard.Key[] keys)
		{
			if (keys.Length == 0)
			{
				keyboardKeyStates[(int)key].ReleaseEvent -= listener;
			}
			else
			{
				KeyCombo combo;
				var sequence = new Keyboard.Key[] { key }.Concat(keys).ToArray();
				if ((combo = this.keyCombos.FirstOrDefault(x => Enumerable.SequenceEqual(x.Keys, sequence))) != null)
				{
					combo.ReleaseEvent -= listener;
					ReleaseComboIfUnused(combo);
				}
			}
		}

		private KeyCombo GetComboOrCreate(Keyboard.Key[] keys)
		{
			// Reuses a combo with an identical sequence; a new combo subscribes to the manager's
			// press and release events.
			var combo = this.keyCombos.FirstOrDefault(x => Enumerable.SequenceEqual(x.Keys, keys));
			if (combo == null)
			{
				combo = new KeyCombo(keys);
				KeyPressedEvent += combo.OnKeyPress;
				KeyReleasedEvent += combo.OnKeyRelease;

				this.keyCombos.Add(combo);
			}

			return combo;
		}

		private void ReleaseComboIfUnused(KeyCombo combo)
		{
			// A combo with no listeners left is unsubscribed and dropped.
			if (!combo.HasEvent)
			{
				this.KeyPressedEvent -= combo.OnKeyPress;
				this.KeyReleasedEvent -= combo.OnKeyRelease;
				this.keyCombos.Remove(combo);
			}
		}

		public override void OnStart()
		{
			base.OnStart();

			// Refreshes the device list before subscribing, and the devices already connected are
			// added through the loop below.
			InputManager.CheckConnectedDevices();

			InputManager.OnDeviceConnect += OnDeviceConnected;
			InputManager.OnDeviceDisconnect += OnDeviceDisconnected;

			foreach (var device in InputManager.ConnectedDevices)
			{
				AddDevice(device);
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			ClearKeyTransitionalStates();

			InputManager.UpdateGamepadState();
			DispatchInputs(World.DeltaTime);
		}

		public override void OnStop()
		{
			base.OnStop();

			InputManager.OnDeviceConnect -= OnDeviceConnected;
			InputManager.OnDeviceDisconnect -= OnDeviceDisconnected;

			// Removes from the end; each removal binds the remaining inputs again to the devices
			// that are left.
			while (connectedDevices.Count > 0)
			{
				RemoveDevice(connectedDevices[connectedDevices.Count - 1]);
			}
		}

		public void BindGameInput(IBindableInput gameInput, Ixtarex.Engine.Input.GameInputPreset preset)
		{
			// Unbinding first keeps at most one registration per input; a null input is only
			// unbound, which does nothing.
			UnbindGameInput(gameInput);
			if (gameInput != null)
			{
				var registeredInput = new RegisteredInput(gameInput, preset);
				registeredInputs.Insert(0, registeredInput);

				foreach (var device in connectedDevices)
				{
					registeredInput.Bind(device);
				}
			}
		}

		public void UnbindGameInput(IBindableInput gameInput)
		{
			if (gameInput != null)
			{
				foreach (var registeredInput in registeredInputs)
				{
					if (registeredInput.BindableInput == gameInput)
					{
						registeredInput.Unbind();
					}
				}

				// Unbinding happens before removal, so the preset has no device bindings left when
				// it is dropped.
				registeredInputs.RemoveAll(x => x.BindableInput == gameInput);
			}
		}

		private void BindAll()
		{
			foreach (var registeredInput in registeredInputs)
			{
				foreach (var device in connectedDevices)
				{
					registeredInput.Bind(device);
				}
			}
		}

		private void UnbindAll()
		{
			foreach (var registeredInput in registeredInputs)
			{
				registeredInput.Unbind();
			}
		}

		public void DispatchInputs(Time dt)
		{
			// Devices dispatch first, so each input has its new values before Commit.
			foreach (var device in connectedDevices)
			{
				device.Dispatch(dt);
			}

			foreach (var registeredInput in registeredInputs)
			{
				registeredInput.BindableInput.Commit();
			}
		}

		private void OnDeviceConnected(IInputDevice device)
		{
			// Binding everything again against the full list keeps each preset bound to every
			// connected device.
			UnbindAll();

			connectedDevices.Add(device);

			BindAll();

			// A newly connected keyboard replaces the keyboard being tracked.
			if (device is Keyboard)
				keyboard = device as Keyboard;
		}

		private void OnDeviceDisconnected(IInputDevice device)
		{
			UnbindAll();

			connectedDevices.Remove(device);

			BindAll();

			// Only the keyboard being tracked triggers the release of all keys.
			if (device == keyboard)
				keyboard = null;
		}

		public void AddDevice(IInputDevice device)
		{
			OnDeviceConnected(device);
		}

		public void RemoveDevice(IInputDevice device)
		{
			OnDeviceDisconnected(device);
		}
	}
}
