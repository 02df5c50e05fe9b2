// Stand-in for the crash reporter's native stack-trace object: the frames are kept in managed
// memory, and Ptr is a handle to this object that the crash reporter's native stand-in receives.
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class CrashlyticsStackTrace
    {
        public struct Entry
        {
            public string TypeName;
            public string FunctionName;
            public string FileName;
            public int LineNumber;
        }

        private GCHandle handle;

        public CrashlyticsStackTrace(int count)
        {
            Entries = new Entry[count];
            handle = GCHandle.Alloc(this, GCHandleType.Weak);
        }

        ~CrashlyticsStackTrace()
        {
            handle.Free();
        }

        public Entry[] Entries { get; }

        public IntPtr Ptr => GCHandle.ToIntPtr(handle);

        public void SetEntry(int index, string typeName, string functionName, string fileName, int lineNumber)
        {
            Entries[index] = new Entry { TypeName = typeName, FunctionName = functionName, FileName = fileName, LineNumber = lineNumber };
        }
    }
}
