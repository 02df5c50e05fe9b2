using System.Collections.Generic;

namespace Ixtarex.OnlinePlatform
{
    public static class ListExtension
    {
        /// <summary>
        /// Adds the value only when the condition holds; a null list is skipped without an error.
        /// </summary>
        public static void AddIf<T>(this List<T> array, bool condition, T value)
        {
            if (condition)
            {
                array?.Add(value);
            }
        }
    }
}
