/*
 * Contract for objects that raise and accept notice of a changed reference.
 */
namespace Ixtarex.Util
{
    public interface IVolatileObject
    {
        event ValueChangedEventHandler<object> ReferenceChanged;
        void OnReferenceChanged(object newReference);
    }
}
