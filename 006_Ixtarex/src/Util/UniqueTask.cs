using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Util
{
    public class UniqueTask
    {

        private CancellationTokenSource cts;
        
        /// <summary>
        /// No-op when no run has a source.
        /// </summary>
        public void Cancel()
        {
            if (cts != null)
            {
                MoreAsync.CancelAndDispose(ref cts);
            }
        }
        
        /// <summary>
        /// Each run first cancels the source of any earlier run. The finally block clears it again
        /// even when func throws.
        /// </summary>
        public async Task RunTask(Func<CancellationToken, Task> func, CancellationToken ct)
        {
            Cancel();
            try
            {
                cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                await func(ct);
            }
            finally
            {
                Cancel();
            }
        }
    }
}
