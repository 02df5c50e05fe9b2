/*
 * Declares one conversion from an arbitrary object value to a string.
 */
namespace Ixtarex.OnlinePlatform
{
    public interface ICustomPropertiesValueConverter
    {
        string Convert(object value);
    }
}
