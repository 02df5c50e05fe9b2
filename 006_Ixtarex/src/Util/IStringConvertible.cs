/*
 * Contract for types that fill themselves from a string and format themselves back to one.
 */
namespace Ixtarex.Util
{
    public interface IStringConvertible<T>
    {

        bool FromString(string str);

        string ToString();
    }
}
