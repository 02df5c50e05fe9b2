// Stand-in for the crash reporter's native stack-trace object: the frames go into the crash
// reporter's native stand-in (crashlytics.c), and Ptr is that object, which the report that
// records it takes over.
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class CrashlyticsStackTrace
    {
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CrashlyticsStackTrace_Construct(int count);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CrashlyticsStackTrace_SetEntry(IntPtr self, int index, string typeName, string functionName, string fileName, int lineNumber);

        public CrashlyticsStackTrace(int count)
        {
            Ptr = CrashlyticsStackTrace_Construct(count);
        }

        public IntPtr Ptr { get; }

        public void SetEntry(int index, string typeName, string functionName, string fileName, int lineNumber)
        {
            CrashlyticsStackTrace_SetEntry(Ptr, index, typeName, functionName, fileName, lineNumber);
        }
    }
}
