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
        /// Each run first cancels the source of any earlier run. The finally block clears its own
        /// source again even when func throws, but leaves a later run's source alone.
        /// </summary>
        public async Task RunTask(Func<CancellationToken, Task> func, CancellationToken ct)
        {
            Cancel();
            var source = cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                await func(source.Token);
            }
            finally
            {
                if (cts == source)
                    Cancel();
            }
        }
    }
}
