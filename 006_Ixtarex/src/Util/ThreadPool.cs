/*
 * Runs queued delegates on a fixed set of dedicated threads. Run wraps a delegate in an unstarted
 * Task and adds it to a shared blocking queue. Each thread repeatedly takes one task and runs it
 * on itself until Dispose cancels the shared token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Util
{
    public class ThreadPool : IDisposable
    {
        public ThreadPool(int count, System.Action initialization = null)
        {
            System.Func<Thread> Start = () =>
            {
                var result = new Thread(() =>
                {
                    if (initialization != null)
                        initialization?.Invoke();
                    Worker();
                });
                result.Start();
                return result;
            };

            // Repeat hands out the same factory count times and ToList forces every call, so all
            // threads start here; with count zero, nothing ever runs the queued tasks.
            threads = Enumerable.Repeat(Start, count).Select(x => x()).ToList();
        }

        /// <summary>
        /// Cancelling wakes workers blocked in Take; tasks still in the queue are left unstarted
        /// and the threads are not joined.
        /// </summary>
        public void Dispose()
        {
            cancellation.Cancel();
        }

        public Task Run(System.Action function)
        {
            System.Func<bool> wrapper = () => {
                function();
                return true;
            };
            Task<bool> result = Run<bool>(wrapper);
            return result;
        }

        public Task<TResult> Run<TResult>(System.Func<TResult> function)
        {
            var task = new Task<TResult>(function);
            workQueue.Add(task);
            return task;
        }

        private void Worker()
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    Task task = workQueue.Take(cancellation.Token);
                    // RunSynchronously stores any exception in the task, so a failing delegate
                    // does not end the worker loop.
                    task.RunSynchronously();
                }
                catch (System.OperationCanceledException) { }
            }
        }

        private List<Thread> threads;

        private BlockingCollection<Task> workQueue = new BlockingCollection<Task>(new ConcurrentQueue<Task>());
        private CancellationTokenSource cancellation = new CancellationTokenSource();
    }
}
