using System.Reactive.Concurrency;
using System.Windows.Threading;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ReactiveUI
{
	/// <summary>Главный поток ReactiveUI для окон плагина.</summary>
	internal static class MainThreadScheduler
	{
		/// <summary>Делает поток диспетчера главным потоком ReactiveUI: команды и ToProperty возвращают результаты в нём.</summary>
		public static void Use(Dispatcher dispatcher) => RxApp.MainThreadScheduler = new DispatcherScheduler(dispatcher);
	}
}
