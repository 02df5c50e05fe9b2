/*
 * Lets callers that arrive while a run is in progress await the same TaskCompletionSource instead
 * of starting func again. After a run completes, the next call starts a new one. If RunOnlyOnce is
 * set, the first outcome is returned again, although the generic form still retries after a
 * failure.
 */
using System;
using System.Threading.Tasks;
using Ixtarex.Logs;

namespace Ixtarex.Util
{
    public class SharedTask
    {
        private TaskCompletionSource<bool> tcs;

        public bool RunOnlyOnce { get; private set; }

        public SharedTask(bool runOnlyOnce= false)
        {
            this.RunOnlyOnce = runOnlyOnce;
        }

        public async Task RunTask(Func<Task> func)
        {
            // && binds tighter than ||, so a completed run is replaced only when RunOnlyOnce is
            // false. With it set, even a stored fault is rethrown to every later caller.
            if (tcs == null || (tcs.Task.IsCompleted) && !this.RunOnlyOnce)
            {
                tcs = new TaskCompletionSource<bool>();
                try
                {
                    // tcs is assigned before func is awaited, so a caller arriving meanwhile sees
                    // an incomplete task and waits on it.
                    await func();
                    tcs.TrySetResult(true);
                }
                catch (Exception e)
                {
                    // Stores the exception instead of throwing it here; the await below rethrows
                    // it to this caller and to every waiter.
                    tcs.TrySetException(e);
                }
            }

            await tcs.Task;
        }
    }
    
    public class SharedTask<T>
    {
        private TaskCompletionSource<T> tcs;
        
        public bool RunOnlyOnce { get; private set; }

        /// <summary>
        /// Starts out completed with result, so with RunOnlyOnce set, RunTask returns that result
        /// without ever calling func.
        /// </summary>
        public SharedTask(T result, bool runOnlyOnce = false)
        {
            tcs = new TaskCompletionSource<T>();
            tcs.SetResult(result);
            this.RunOnlyOnce = runOnlyOnce;
        }
        
        public SharedTask(bool runOnlyOnce = false)
        {
            this.RunOnlyOnce = runOnlyOnce;
        }
        
        public async Task<T> RunTask(Func<Task<T>> func)
        {
            // Unlike the non-generic form, a faulted run is always retried, even when RunOnlyOnce
            // is set.
            if (tcs == null || (tcs.Task.IsFaulted) || (tcs.Task.IsCompleted) && !this.RunOnlyOnce)
            {
                tcs = new TaskCompletionSource<T>();
                try
                {
                    tcs.TrySetResult(await func());
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            }

            return await tcs.Task;
        }
    }
}
