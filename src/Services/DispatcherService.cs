/*
 * Runs delegates on the dispatcher passed to RegisterDispatcher. A delegate runs inline when the
 * caller is already on that thread or no dispatcher is registered; otherwise it goes through a
 * blocking Invoke. One variant queues work without waiting.
 */
using Dormerio.Contracts;
using System;
using System.Windows.Threading;

namespace Dormerio.Services
{
	public class DispatcherService : IDispatcherService
	{
		private Dispatcher Dispatcher { get; set; }

		public void RegisterDispatcher(Dispatcher dispatcher)
		{
			Dispatcher = dispatcher;
		}

		public void DispatchToUI(Action action)
		{
			if (action == null)
			{
				return;
			}
			// With no dispatcher the null-conditional yields null, and ?? true runs the action on
			// the current thread.
			if (Dispatcher?.CheckAccess() ?? true)
			{
				action();
			}
			else
			{
				Dispatcher.Invoke(action);
			}
		}

		/*
		 *	Allows pass parameters to certain event
		 */
		public void SubscribeOnUiThread<TU>(object sender, TU args, Action<object, TU> action) where TU : EventArgs
		{
			// Off the dispatcher thread, Invoke hands sender and args to the action there and
			// blocks until it returns; unlike DispatchToUI(Action), a null action is not filtered
			// out.
			if (Dispatcher?.CheckAccess() ?? true)
			{
				action(sender, args);
			}
			else
			{
				Dispatcher.Invoke(action, sender, args);
			}
		}

		/// <summary>
		/// Returns the function's value from whichever thread ran it.
		/// </summary>
		public TResult DispatchToUI<TResult>(Func<TResult> action)
		{
			if (Dispatcher?.CheckAccess() ?? true)
			{
				return action();
			}
			return Dispatcher.Invoke(action);
		}
		public DispatcherOperation DispatchToUIAsync(Delegate method, params object[] args)
		{
			// BeginInvoke queues the call and returns at once; with no registered dispatcher the
			// result is null.
			return Dispatcher?.BeginInvoke(method, args);
		}
	}
}
