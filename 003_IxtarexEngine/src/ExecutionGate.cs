/*
 * Callers await the current task of one TaskCompletionSource, completed while the gate is unlocked
 * and replaced by a pending one when it is locked again, so one unlock releases every waiter. The
 * setter and the checkpoint both lock on the gate object, so a waiter always takes the source
 * currently in place.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Util
{
    /// <summary>
    /// A gate that holds callers at its checkpoint while locked and lets them all through when it
    /// is unlocked.
    /// </summary>
    public class ExecutionGate
    {
        public interface ICheckpoint
        {
            Task WaitForUnlock(CancellationToken ct);
        }

        private class Checkpoint : ICheckpoint
        {
            private readonly ExecutionGate gate;

            public Checkpoint(ExecutionGate gate)
            {
                this.gate = gate;
            }

            public async Task WaitForUnlock(CancellationToken ct)
            {
                Task unlocked;
                lock (gate)
                {
                    unlocked = gate.unlocked.Task;
                }
                await unlocked.WithCancellation(false, ct);
            }
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps released waiters from resuming inside TrySetResult,
        /// which runs while the gate's lock is held.
        /// </summary>
        private TaskCompletionSource<bool> unlocked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ExecutionGate(bool locked)
        {
            CheckPoint = new Checkpoint(this);
            // Passing false completes the first source, so the gate starts open.
            Locked = locked;
        }

        public ICheckpoint CheckPoint { get; }

        public bool Locked
        {
            get
            {
                lock (this)
                {
                    return !unlocked.Task.IsCompleted;
                }
            }
            set
            {
                lock (this)
                {
                    if (!value)
                    {
                        // TrySetResult makes unlocking an open gate do nothing.
                        unlocked.TrySetResult(true);
                    }
                    else if (unlocked.Task.IsCompleted)
                    {
                        // A still-pending source is kept, so waiters from before a repeated Lock
                        // are still released by the next unlock.
                        unlocked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                }
            }
        }

        public void Lock()
        {
            Locked = true;
        }
    }
}
