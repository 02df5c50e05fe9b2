using System;
using System.Reflection;

namespace Ixtarex.Engine
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception that tells what went wrong: the one wrapped by aggregate or
        /// reflection-invocation exceptions, else the exception's own.
        /// </summary>
        public static string SelectMessage(this Exception exception)
        {
            while ((exception is AggregateException || exception is TargetInvocationException) && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception.Message;
        }
    }
}
