/*
 * Limits how many async operations run at once, using a SemaphoreSlim with concurrentTaskCount
 * slots (one by default). The non-generic form lets cancellation surface as
 * OperationCanceledException. The generic form returns default(T) instead of starting func when ct
 * is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Ixtarex.Util
{

    public class NonConcurrentTask
    {
        public NonConcurrentTask(int concurrentTaskCount=1)
		{
            this.semaphore = new SemaphoreSlim(concurrentTaskCount);
		}

		private SemaphoreSlim semaphore;

		public async Task RunTask(Func<Task> func, CancellationToken ct)
		{
            await semaphore.WaitAsync(ct);
            try
            {
                // Cancellation that arrives after the slot is taken still keeps func from
                // starting, and the finally block still releases the slot.
                ct.ThrowIfCancellationRequested();
                await func();
            }
            finally
            {
                semaphore.Release();
            }
		}
    }
    
    public class NonConcurrentTask<T>
    {
        public NonConcurrentTask(int concurrentTaskCount=1)
        {
            this.semaphore = new SemaphoreSlim(concurrentTaskCount);
        }

        private SemaphoreSlim semaphore;

        public async Task<T> RunTask(Func<Task<T>> func, CancellationToken ct)
        {
            bool acquired = false;
            try
            {
                await semaphore.WaitAsync(ct);
                // Records whether a slot was taken, so that finally releases only a slot that was
                // acquired; a cancelled wait takes none.
                acquired = true;
            }
            catch (OperationCanceledException)
            {
                
            }
            try
            {
                if (ct.IsCancellationRequested)
                {
                    return default;
                }
                return await func();
            }
            finally
            {
                if (acquired)
                {
                    semaphore.Release();
                }
            }
        }
    }
}
