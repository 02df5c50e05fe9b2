// Stand-in for the host's input device manager (its device part; ShowKeyboard is in
// InputManager.cs): the host reports connected and removed devices, which are applied and
// announced when the game polls (UpdateGamepadState, CheckConnectedDevices). The machine's
// keyboard is always connected.
using Ixtarex.Engine.Input;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public static partial class InputManager
    {
        private static readonly List<IInputDevice> connected = new List<IInputDevice>();
        private static readonly Queue<KeyValuePair<IInputDevice, bool>> pending = new Queue<KeyValuePair<IInputDevice, bool>>();

        public static event Action<IInputDevice> OnDeviceConnect;
        public static event Action<IInputDevice> OnDeviceDisconnect;

        public static Keyboard Keyboard { get; } = new Keyboard();

        public static IEnumerable<IInputDevice> ConnectedDevices
        {
            get { return connected.ToArray(); }
        }

        /// <summary>
        /// Called by the host when a device is plugged in (connected true) or removed.
        /// </summary>
        public static void ReportDevice(IInputDevice device, bool connectedNow)
        {
            lock (pending)
                pending.Enqueue(new KeyValuePair<IInputDevice, bool>(device, connectedNow));
        }

        public static void CheckConnectedDevices()
        {
            if (!connected.Contains(Keyboard))
                ReportDevice(Keyboard, true);
            UpdateGamepadState();
        }

        public static void UpdateGamepadState()
        {
            while (true)
            {
                KeyValuePair<IInputDevice, bool> change;
                lock (pending)
                {
                    if (pending.Count == 0)
                        return;
                    change = pending.Dequeue();
                }
                if (change.Value && !connected.Contains(change.Key))
                {
                    connected.Add(change.Key);
                    OnDeviceConnect?.Invoke(change.Key);
                }
                else if (!change.Value && connected.Remove(change.Key))
                {
                    OnDeviceDisconnect?.Invoke(change.Key);
                }
            }
        }
    }
}
