/*
 * Runs work on the UI thread, either synchronously with or without a result or asynchronously, and
 * relays event handlers onto that thread.
 */
namespace Dormerio.Contracts
{
   using System;
   using System.Windows.Threading;

   public interface IDispatcherService
   {
      void DispatchToUI(Action action);
      TResult DispatchToUI<TResult>(Func<TResult> action);
      DispatcherOperation DispatchToUIAsync(Delegate method, params object[] args);
      void SubscribeOnUiThread<TU>(object sender, TU args, Action<object, TU> action) where TU : EventArgs;
   }
}
