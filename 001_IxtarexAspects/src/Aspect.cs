namespace Ixtarex.Aspects
{
    /// <summary>
    /// The context of a method with Aspects.
    /// </summary>
    public class MethodContext
    {
    }

    /// <summary>
    /// The base class of aspects.
    /// </summary>
    public class Aspect
    {
        /// <summary>
        /// Empty body; a call here has no effect on the given context.
        /// </summary>
        public static void InvokeIntercept(MethodContext context)
        {
        }

        /// <summary>
        /// Empty body; a call here has no effect.
        /// </summary>
        public static void InvokeIntercept()
        {
        }
    }
}
