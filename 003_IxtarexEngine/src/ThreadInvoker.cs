/*
 * Runs delegates on one target thread, given at construction. A call from any other thread wraps
 * its delegate in a Handle and puts it in a concurrent queue, which the target thread empties by
 * calling ExecuteInvokes. A call made on the target thread runs at once. Every Invoke overload
 * funnels into RegisterInvoke, and the returned awaiter completes when the handle resolves. That
 * happens right after the delegate returns true, or later through the IPromise when it returns
 * false, as for task-returning delegates.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using System.Runtime.CompilerServices;
using GenericEvent = System.Action<object, object>;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	[SuppressMessage("Ixtarex.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
	public class ThreadInvoker
	{
		/// <summary>
		/// Handed to the delegate so that one returning false can mark completion later.
		/// </summary>
		public interface IPromise
		{
			void Resolve();
		}

		public interface IAwaiter
		{
			Task WaitForExecution(CancellationToken ct);
		}

		/// <summary>
		/// Resolution is one-way: IsResolved only reads whether the completion task has finished,
		/// and nothing resets it.
		/// </summary>
		protected class Handle : IPromise, IAwaiter
		{
			private TaskCompletionSource<bool> WaitSource	= new TaskCompletionSource<bool>();
			private string File;
			private string Member;
			private int Line;

			public Func<IPromise, CancellationToken, bool> InnerAction { get; private set; }

			public Handle(Func<IPromise, CancellationToken, bool> action, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
			{
				InnerAction	= action;
				File		= file;
				Member		= member;
				Line		= line;
			}

			public async Task WaitForExecution(CancellationToken ct)
			{
				// A handle already resolved, including one run inline, returns without touching
				// the token.
				if (IsResolved)
				{
					return;
				}

				await WaitSource.Task.WithCancellation(false, ct);
			}

			[SuppressMessage("Ixtarex.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
			public void Run(CancellationToken ct)
			{
				// If ct is already cancelled the delegate is skipped and the handle stays
				// unresolved, so awaiters wait until their own token ends the wait.
				if (IsResolved)
				{
					return;
				}

				if (!ct.IsCancellationRequested)
				{
					try
					{
						// Returning false leaves the handle open; the delegate must then call
						// Resolve on the promise itself.
						if (InnerAction(this, ct))
						{
							Resolve();
						}
					}
					catch (OperationCanceledException)
					{
						// Cancellation counts as finished and is not passed on.
						Resolve();
					}
					catch (Exception)
					{
						// Resolved before rethrowing so awaiters are released. In ExecuteInvokes
						// the exception leaves the loop, and any handles still queued wait for the
						// next call.
						Resolve();
						throw;
					}
				}
			}

			public void Resolve()
			{ 
				if (!IsResolved)
				{
					// TrySetResult tolerates two resolvers racing past the IsResolved check.
					WaitSource.TrySetResult(true);
				}
			}

			public bool IsResolved
			{
				get
				{
					return WaitSource.Task.IsCompleted;
				}
			}
		}
		[SuppressMessage("Ixtarex.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
		public async Task InvokeAndWait(Action action, CancellationToken waitToken)
		{
			// The wait token also serves as the run token, but only when the call runs inline;
			// queued handles run with the token passed to ExecuteInvokes.
			await Invoke(action, waitToken).WaitForExecution(waitToken);
		}
		public async Task InvokeAndWait(Action<CancellationToken> action, CancellationToken waitToken)
		{
			await Invoke(action, waitToken).WaitForExecution(waitToken);
		}
		public async Task InvokeAndWait(Func<CancellationToken, Task> task, CancellationToken waitToken)
		{
			await Invoke((promise, token) => HandleTask(task, promise, token), waitToken).WaitForExecution(waitToken);
		}

		/// <summary>
		/// Invokes an action on the application's main thread and waits for it to be executed.
		/// </summary>
		/// <param name="func">Function to invoke on the application's main thread.</param>
		public async Task InvokeAndWait(Func<IPromise, CancellationToken, bool> func, CancellationToken ct, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			await Invoke(func, ct, file, member, line).WaitForExecution(ct);
		}

		public IAwaiter Invoke(Action action, CancellationToken waitToken)
		{
			// Returning true resolves the handle as soon as the action finishes.
			return Invoke((h, execToken) =>
			{
				action();
				return true;
			}, waitToken);
		}

		/// <summary>
		/// Invokes an action on the application's main thread.
		/// </summary>
		/// <param name="action">Function to invoke on the application's main thread.</param>
		public IAwaiter Invoke(Action<CancellationToken> action, CancellationToken waitToken)
		{
			return Invoke((h, execToken) =>
			{
				action(execToken);
				return true;
			}, waitToken);
		}
		public IAwaiter Invoke(Func<CancellationToken, Task> task, CancellationToken waitToken)
		{
			// HandleTask returns false, so the handle resolves when the task completes rather than
			// when it starts.
			return Invoke((promise, execToken) => HandleTask(task, promise, execToken), waitToken);
		}

		/// <summary>
		/// Invokes an action on the application's main thread.
		/// </summary>
		/// <param name="func">Function to invoke on the application's main thread.</param>
		public IAwaiter Invoke(Func<IPromise, CancellationToken, bool> func, CancellationToken ct, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			return RegisterInvoke(func, ct, file, member, line);
		}

		private Handle RegisterInvoke(Func<IPromise, CancellationToken, bool> func, CancellationToken ct, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			if (func == null)
			{
				throw new ArgumentNullException("NotificationComponent > RegisterInvoke : Task cannot be null.");
			}
			
			var result = new Handle(func, file, member, line);

			// Inline execution on the target thread means the handle is usually already resolved
			// when it is returned.
			if (InvokeRequired)
			{
				ActionsToInvoke.Enqueue(result);
			}
			else
			{
				result.Run(ct);
			}
			return result;
		}

		/// <summary>
		/// Executes the queued actions through InvokeRequestedOnMainThread
		/// </summary>
		public void ExecuteInvokes(CancellationToken ct)
		{
			if (CanExecuteInvokes)
			{
				// TryDequeue keeps taking handles until the queue is empty, including any enqueued
				// while the loop runs.
				while (ActionsToInvoke.TryDequeue(out Handle handle))
				{
					handle.Run(ct);
				}
			}
			else
			{
				throw new InvalidOperationException("InvokeTasks can only be executed on the main thread.");
			}
		}

		/// <summary>
		/// Concurrent because any thread may enqueue while the target thread dequeues.
		/// </summary>
		private ConcurrentQueue<Handle> ActionsToInvoke = new ConcurrentQueue<Handle>();

		public ThreadInvoker(Thread targetThread)
		{
			TargetThread = targetThread;
		}

		#region Helpers

		public Thread TargetThread { get; protected set; }

		private bool HandleTask(Func<CancellationToken, Task> task, IPromise promise, CancellationToken token)
		{
			try
			{
				// The continuation resolves the promise whether the task succeeds, faults or is
				// cancelled.
				task(token).ContinueWith(x => promise.Resolve()).FireAndForgetTask();
			}
			catch(Exception) 
			{
				// A delegate that throws before returning a task resolves at once. Both paths
				// return false because resolution is already arranged here.
				promise.Resolve();
				return false;
			}
			return false;
		}

		public bool InvokeRequired
		{
			get
			{
				return Thread.CurrentThread != TargetThread;
			}
		}

		public bool CanExecuteInvokes
		{
			get
			{
				return Thread.CurrentThread == TargetThread;
			}
		}
		#endregion Helpers
	}
}
