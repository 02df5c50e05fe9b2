using System.Diagnostics;

namespace Ixtarex.Util
{
    public static class MoreEnvironment
    {
        /// <summary>
        /// The caller's stack trace, without this property's own frame.
        /// </summary>
        public static string StackTrace
        {
            get { return new StackTrace(1, true).ToString(); }
        }
    }
}
