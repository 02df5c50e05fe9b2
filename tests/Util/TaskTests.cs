/*
 * Tests for task coordination helpers, a dedicated thread pool, a frame regulator and a native
 * invoke hook. The facts hold work open with TaskCompletionSource gates so that overlapping calls
 * can be observed, and they count runs with Interlocked. The native invoke handler is static, so
 * its fact resets it at the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class TaskTests
    {
        [Fact]
        public async Task SharedTaskRunsOnceForCallersThatOverlap()
        {
            // Counts every execution of work across the whole fact, so the later checks see the
            // running totals 1, 2 and 3.
            int runs = 0;
            var gate = new TaskCompletionSource<bool>();
            var shared = new SharedTask();
            Func<Task> work = async () => { Interlocked.Increment(ref runs); await gate.Task; };
            // Both calls start while the gate is closed, so the second overlaps the first and
            // joins it instead of starting new work.
            var first = shared.RunTask(work);
            var second = shared.RunTask(work);
            gate.SetResult(true);
            await Task.WhenAll(first, second);
            Assert.Equal(1, runs);
            // Once the shared run has finished, a new call starts fresh work.
            await shared.RunTask(work);
            Assert.Equal(2, runs);

            // With this flag, two calls made one after the other add only one run (from 2 to 3),
            // so a completed run is reused.
            var once = new SharedTask(true);
            await once.RunTask(work);
            await once.RunTask(work);
            Assert.Equal(3, runs);
        }

        [Fact]
        public async Task NonConcurrentTaskRunsOneAtATime()
        {
            int running = 0, most = 0;
            var task = new NonConcurrentTask();
            Func<Task> work = async () =>
            {
                // most keeps the highest number of simultaneous runs, and a value of 1 means no
                // runs overlapped.
                most = Math.Max(most, Interlocked.Increment(ref running));
                await Task.Delay(20);
                Interlocked.Decrement(ref running);
            };
            await Task.WhenAll(task.RunTask(work, CancellationToken.None), task.RunTask(work, CancellationToken.None), task.RunTask(work, CancellationToken.None));
            Assert.Equal(1, most);
        }

        // A caller whose token is cancelled once the slot is granted, before its work starts,
        // gives the slot back.
        [Fact]
        public async Task NonConcurrentTaskCancelledAfterItsSlotIsGrantedReleasesIt()
        {
            var task = new NonConcurrentTask();
            var gate = new TaskCompletionSource<bool>();
            var first = task.RunTask(() => gate.Task, CancellationToken.None);
            var cts = new CancellationTokenSource();
            Task second;
            using (var context = new Ixtarex.Engine.GameSynchronizationContext())
            {
                // The waiting caller resumes on the context, only when it is pumped.
                using (context.Scope())
                    second = task.RunTask(() => Task.CompletedTask, cts.Token);
                // The first run is released and awaited before the token is cancelled. This order
                // grants the slot to the second caller first, while its continuation waits for the
                // context to be pumped.
                gate.SetResult(true);
                await first;
                cts.Cancel();
                // The 10-second deadline keeps the pumping loop from spinning forever if the
                // second call never completes.
                var end = DateTime.UtcNow.AddSeconds(10);
                while (!second.IsCompleted && DateTime.UtcNow < end)
                    context.ExecuteItems();
            }
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
            // A fresh call finishing within one second shows the slot was given back.
            Assert.True(task.RunTask(() => Task.CompletedTask, CancellationToken.None).Wait(1000));
        }

        [Fact]
        public async Task UniqueTaskCancelsTheRunBefore()
        {
            var unique = new UniqueTask();
            var started = new TaskCompletionSource<bool>();
            // The first run signals that it has started, then waits five seconds on the token it
            // was handed. Starting the second run must cancel that token.
            var first = unique.RunTask(async ct => { started.SetResult(true); await Task.Delay(5000, ct); }, CancellationToken.None);
            await started.Task;
            bool secondFinished = false;
            var second = unique.RunTask(async ct => { await Task.Delay(50, ct); secondFinished = true; }, CancellationToken.None);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
            await second;
            Assert.True(secondFinished);
        }

        [Fact]
        public async Task ThreadPoolRunsWorkOnItsOwnThreads()
        {
            using (var pool = new Ixtarex.Util.ThreadPool(2))
            {
                int caller = Thread.CurrentThread.ManagedThreadId;
                // Run yields the lambda's result, here the id of the thread that ran it.
                int worker = await pool.Run(() => Thread.CurrentThread.ManagedThreadId);
                Assert.NotEqual(caller, worker);
                await pool.Run(() => { });
            }
        }

        [Fact]
        public void RegulatorAndNativeInvokeKeepTheirRules()
        {
            var regulator = new FrameRegulator { DeltaTime = 0.05f };
            // With a 0.05 step, 0.12 gives 2 frames and carries 0.02. Then 0.04 + 0.02 = 0.06
            // gives 1 frame, which shows the remainder carries over.
            Assert.Equal(2, regulator.Update(0.12f));
            Assert.Equal(1, regulator.Update(0.04f));
            // A very large elapsed time is capped at the per-update maximum.
            Assert.Equal(regulator.MaxFramesPerUpdate, regulator.Update(10f));
            Assert.Throws<ArgumentOutOfRangeException>(() => regulator.FrameRate = 0);

            int invoked = 0;
            // With no handler set, the action runs right away, so invoked becomes 1.
            NativeInvoke.Invoke(() => invoked++);
            Action queued = null;
            NativeInvoke.SetHandler(a => queued = a);
            // Once a handler is set, the action is passed to it and does not run until the queued
            // action is called.
            NativeInvoke.Invoke(() => invoked++);
            Assert.Equal(1, invoked);
            queued();
            Assert.Equal(2, invoked);
            // The handler is static state, so it is cleared to keep other facts unaffected.
            NativeInvoke.SetHandler(null);
        }
    }
}
