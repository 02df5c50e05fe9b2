using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;

namespace Ixtarex.Util
{
    /// <summary>
    /// Helpers for tasks and cancellation sources.
    /// </summary>
    public static class MoreAsync
    {
        /// <summary>
        /// Cancels and disposes the source and clears the reference.
        /// </summary>
        public static void CancelAndDispose(ref CancellationTokenSource cts)
        {
            var old = Interlocked.Exchange(ref cts, null);
            if (old == null)
                return;
            try
            {
                old.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            old.Dispose();
        }

        /// <summary>
        /// Cancels and disposes the source, then puts a new one in its place.
        /// </summary>
        public static void CancelAndRenew(ref CancellationTokenSource cts)
        {
            CancelAndDispose(ref cts);
            cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Lets a task run on unobserved; a failure other than a cancellation is logged at the caller.
        /// </summary>
        public static Task FireAndForgetTask(this Task task, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            task.ContinueWith(t => Log.Error("Fire and forget task failed", "Task", null, t.Exception.GetBaseException(), file, member, line),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        /// <summary>
        /// Waits for the task or for the token, whichever comes first; the task itself goes on.
        /// </summary>
        public static async Task WithCancellation(this Task task, bool continueOnCapturedContext, CancellationToken ct)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (ct.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(continueOnCapturedContext) != task)
                    throw new OperationCanceledException(ct);
            }
            await task.ConfigureAwait(continueOnCapturedContext);
        }

        public static async Task<T> WithCancellation<T>(this Task<T> task, bool continueOnCapturedContext, CancellationToken ct)
        {
            await ((Task)task).WithCancellation(continueOnCapturedContext, ct).ConfigureAwait(continueOnCapturedContext);
            return task.Result;
        }

        /// <summary>
        /// Blocks until the task ends, calling the action between short waits.
        /// </summary>
        public static void BusyWait(this Task task, Action action)
        {
            while (!task.Wait(1))
                action();
            task.GetAwaiter().GetResult();
        }
    }
}
