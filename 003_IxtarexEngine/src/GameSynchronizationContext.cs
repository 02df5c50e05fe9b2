/*
 * A synchronization context that queues posted callbacks and runs them when a thread pumps
 * ExecuteItems, so async continuations come back to that thread. Each instance registers itself in
 * a static table keyed by managed thread id. The registration follows whichever thread last ran
 * its items and is removed on Dispose. Currents reads the table for the calling thread, and Join
 * pumps those contexts while it waits on a task. Enter and Leave keep a per-thread stack of the
 * previously current contexts, so nested scopes restore the right one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class GameSynchronizationContext : System.Threading.SynchronizationContext, IDisposable
    {
        /// <summary>
        /// The id of the owning thread; it is set at construction and moved by ExecuteNextWorkItem
        /// when a different thread pumps the context.
        /// </summary>
        private int executionThread;

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Makes the context current for the length of a using block; dispose it on the same
        /// thread, since Leave pops that thread's own stack.
        /// </summary>
        public struct ContextScope : IDisposable
        {
            GameSynchronizationContext Context;
            public ContextScope(GameSynchronizationContext context)
            {
                this.Context = context;
                Context.Enter();
            }

            public void Dispose()
            {
                Context.Leave();
            }
        }

        public ContextScope Scope()
        {
            return new ContextScope(this);
        }

        public GameSynchronizationContext()
        {
            this.executionThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            RegisterTo(executionThread);
        }

        public void Dispose()
        {
            UnregisterFrom(this.executionThread);
        }

        void RegisterTo(int thread)
        {
            // Contexts may be created, pumped and disposed on different threads, so every access
            // to allContexts takes this lock.
            lock (allContexts)
            {
                List<GameSynchronizationContext> registered;
                if (allContexts.TryGetValue(thread, out registered))
                {
                    registered.Add(this);
                }
                else
                {
                    // The first context seen on a thread creates its list; lists are not removed
                    // when they become empty.
                    allContexts[thread] = new List<GameSynchronizationContext>()
                    {
                        this
                    };
                }
            }
        }

        void UnregisterFrom(int thread)
        {
            lock (allContexts)
            {
                List<GameSynchronizationContext> registered;
                if (allContexts.TryGetValue(thread, out registered))
                {
                    registered.Remove(this);
                }
            }
        }

        /// <summary>
        /// A separate stack per thread, created lazily, so scopes on different threads don't
        /// disturb each other and nested scopes unwind in LIFO order.
        /// </summary>
        static System.Threading.ThreadLocal<Stack<System.Threading.SynchronizationContext>> capturedContexts = new System.Threading.ThreadLocal<Stack<System.Threading.SynchronizationContext>>(() => { return new Stack<System.Threading.SynchronizationContext>(); });
        static Dictionary<int, List<GameSynchronizationContext>> allContexts = new Dictionary<int, List<GameSynchronizationContext>>();

        internal bool HasWorkItems { get { return !workItems.IsEmpty; } }

        void Enter()
        {
            // Saves the context that was current before this one, which Leave restores.
            capturedContexts.Value.Push(System.Threading.SynchronizationContext.Current);
            System.Threading.SynchronizationContext.SetSynchronizationContext(this);
        }

        void Leave()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(capturedContexts.Value.Pop());
        }

        protected virtual void ExecuteNextWorkItem()
        {
            var thisThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // If another thread pumps the context, the registration moves there. Example: created
            // on thread 1 and pumped on thread 5, it is removed from thread 1's list and added to
            // thread 5's, so Currents and IsOnExecutingThread follow thread 5.
            if (this.executionThread != thisThread)
            {
                UnregisterFrom(this.executionThread);
                this.executionThread = thisThread;
                RegisterTo(this.executionThread);
            }
            WorkItem item;
            // Runs at most one item per call; the loop in ExecuteItems drains the queue.
            if (workItems.TryDequeue(out item))
                item.Execute();
        }

        public void Reset()
        {
            // Drops the pending items without running them.
            while (HasWorkItems)
            {
                WorkItem item;
                workItems.TryDequeue(out item);
            }
        }

        public void ExecuteItems()
        {
            try
            {
                // While disabled nothing runs and posted items stay queued until a later pump or
                // Reset.
                if (!Enabled) return;
                // The context is made current while items run, so continuations they post come
                // back to this queue.
                using (new ContextScope(this))
                {
                    // Runs until the queue is empty, which includes items enqueued while the loop
                    // is running.
                    while (this.HasWorkItems)
                    {
                        ExecuteNextWorkItem();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool IsOnExecutingThread { get { return this.executionThread == System.Threading.Thread.CurrentThread.ManagedThreadId; } }

        public static IEnumerable<GameSynchronizationContext> Currents
        {
            get
            {
                lock (allContexts)
                {
                    List<GameSynchronizationContext> contexts;
                    // Returns a copy, so callers can enumerate it outside the lock while
                    // registrations change.
                    if (allContexts.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out contexts))
                        return contexts.ToList();
                    else
                        return Enumerable.Empty<GameSynchronizationContext>();
                }
            }
        }

        public override System.Threading.SynchronizationContext CreateCopy()
        {
            // Returning the same instance means every captured copy posts to this one queue.
            return this;
        }

        public override void Post(System.Threading.SendOrPostCallback callback, object state)
        {
            // Post doesn't block; the callback runs on the next ExecuteItems, on whatever thread
            // pumps.
            workItems.Enqueue(new WorkItem(callback, state, null));
        }

        public override void Send(System.Threading.SendOrPostCallback callback, object state)
        {
            using (new ContextScope(this))
            {
                // On the owning thread the callback runs inline, because waiting on a queue that
                // only this thread drains would block forever.
                if (IsOnExecutingThread)
                {
                    callback(state);
                }
                else
                {
                    using (var reset = new System.Threading.ManualResetEventSlim())
                    {
                        // The calling thread blocks until the owning thread pumps this item and
                        // WorkItem.Execute sets the event; if the context is never pumped, the
                        // caller keeps waiting.
                        workItems.Enqueue(new WorkItem(callback, state, reset));
                        reset.Wait();
                    }
                }
            }
        }

        public static void Join(Task task, Action idle = null)
        {
            // The snapshot is taken once, so a context registered on this thread during the join
            // isn't pumped by it.
            var contexts = Currents;

            if (contexts.Any() || idle != null)
            {
                // The delegate handed to BusyWait pumps each of this thread's contexts and then
                // runs idle, so continuations posted to those contexts can run while the task is
                // awaited.
                task.BusyWait(() =>
                {
                    foreach (var context in contexts)
                    {
                        context.ExecuteItems();
                    }
                    if (idle != null)
                        idle();
                });
            }
            else
            {
                // With no contexts and no idle callback there is nothing to pump, so a plain
                // blocking wait is used.
                task.Wait();
            }
        }

        /// <summary>
        /// A concurrent queue, because Post and Send can come from any thread while the owning
        /// thread dequeues.
        /// </summary>
        private readonly ConcurrentQueue<WorkItem> workItems = new ConcurrentQueue<WorkItem>();

        private sealed class WorkItem
        {
            internal readonly System.Threading.SendOrPostCallback callback;
            internal readonly object state;
            internal readonly System.Threading.ManualResetEventSlim reset;

            public WorkItem(System.Threading.SendOrPostCallback callback, object state, System.Threading.ManualResetEventSlim reset)
            {
                if (callback == null)
                    throw new ArgumentNullException("callback");

                this.callback = callback;
                this.state = state;
                this.reset = reset;
            }

            /// <summary>
            /// The waiter is released once the callback has run, whether it returned or threw.
            /// </summary>
            public void Execute()
            {
                try
                {
                    callback(state);
                }
                finally
                {
                    if (reset != null)
                        reset.Set();
                }
            }
        }
    }
}
