/*
 * Event handler delegates for a changed value and a value about to change.
 */
namespace Ixtarex.Util
{
    public delegate void ValueChangedEventHandler<T>(object sender, ValueChangedEventArgs<T> e);
    public delegate void ValueChangingEventHandler<T>(object sender, ValueChangingEventArgs<T> e);
}
