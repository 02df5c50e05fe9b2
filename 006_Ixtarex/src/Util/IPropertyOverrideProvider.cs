/*
 * Contract that gives a yes-or-no override for a named property of an instance.
 */
namespace Ixtarex.Util
{
    public interface IPropertyOverrideProvider
    {
        bool GetOverride(object instance, string name);
    }
}
