namespace Ixtarex.Engine
{
    /// <summary>
    /// An input device (keyboard, gamepad...) whose named controls feed value setters.
    /// </summary>
    public interface IInputDevice
    {
        string Name { get; }

        /// <summary>
        /// Sends this frame's control values to the bound setters.
        /// </summary>
        void Dispatch(Time dt);

        /// <summary>
        /// Feeds the named control to the setter; false when the device has no such control.
        /// </summary>
        bool Bind(string control, System.Action<float> setter);

        void Unbind(string control, System.Action<float> setter);
    }
}
