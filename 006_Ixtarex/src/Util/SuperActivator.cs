using System;

namespace Ixtarex.Util
{
    /// <summary>
    /// This activator wraps the classic Activator.
    /// </summary>
    public static class SuperActivator
    {
        /// <summary>
        /// Creates the instance.
        /// This is a wrapper around Activator.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        public static object CreateInstance(Type type, params object[] arguments)
        {
            // Activator chooses the constructor from the runtime types of the arguments, and a
            // null array element matches any reference parameter.
            return Activator.CreateInstance(type, arguments);
        }
    }
}
