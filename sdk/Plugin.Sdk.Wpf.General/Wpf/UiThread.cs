using System;
using System.Threading;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ReactiveUI;

namespace Plugin.Sdk.Wpf
{
	/// <summary>Единственный поток STA, в котором живут все окна плагина; он же — главный поток ReactiveUI.</summary>
	internal static class UiThread
	{
		private static readonly object Sync = new();
		private static Dispatcher _dispatcher;

		/// <summary>Выполняет действие в потоке окон и ждёт его завершения (внутри потока окон — сразу).</summary>
		public static void Invoke(Action action) => GetDispatcher().Invoke(action);

		/// <summary>Останавливает поток окон.</summary>
		public static void Shutdown()
		{
			lock (Sync)
			{
				_dispatcher?.InvokeShutdown();
				_dispatcher = null;
			}
		}

		private static Dispatcher GetDispatcher()
		{
			lock (Sync)
			{
				if (_dispatcher != null)
					return _dispatcher;

				using var started = new ManualResetEventSlim();
				var thread = new Thread(() =>
				{
					_dispatcher = Dispatcher.CurrentDispatcher;
					SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(_dispatcher));
					started.Set();
					Dispatcher.Run();
				})
				{
					IsBackground = true,
					Name = "Окна плагина"
				};
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				started.Wait();

				MainThreadScheduler.Use(_dispatcher);
				return _dispatcher;
			}
		}
	}
}
