using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autofac;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Tests.Clients;
using Plugin.Tests.Jobs;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;

namespace Plugin.Tests.Screens
{
	/// <summary>
	/// Плагин, запущенный на стенде iiko, и окно диалога без WPF: экран SDK (AppRouterScreen) над окном с диспетчером текущего потока.
	/// Исключения команд ReactiveUI без подписчиков собираются в <see cref="Errors"/>, а не роняют процесс.
	/// </summary>
	public sealed class ScreenRun : IDisposable
	{
		/// <summary>Запускает плагин с конфигурацией <paramref name="configure"/> и создаёт заказ.</summary>
		public ScreenRun(SailPlayServerFixture server, Action<JObject> configure = null)
		{
			// Set before the plugin starts so that command errors raised during startup are
			// collected too. The handler is global to RxApp, so each run replaces the previous
			// one. The lock guards the list against handlers running on other threads.
			RxApp.DefaultExceptionHandler = System.Reactive.Observer.Create<Exception>(e => { lock (Errors) Errors.Add(e); });
			Plugin = new PluginRun(server, configure);
			Order = Host.CreateOrder();
		}

		/// <summary>Запущенный плагин.</summary>
		public PluginRun Plugin { get; }

		/// <summary>Стенд iiko Front.</summary>
		public FrontHost Host => Plugin.Host;

		/// <summary>Заказ, для которого открываются экраны.</summary>
		public HostOrder Order { get; }

		/// <summary>Исключения команд без подписчиков (под Mono — MissingMethodException шагов с Dispatcher.Invoke).</summary>
		public List<Exception> Errors { get; } = new();

		/// <summary>Служба из контейнера плагина.</summary>
		public T Resolve<T>() => Plugin.Container.Resolve<T>();

		/// <summary>Новый экран окна диалога, как его создаёт IDialogService.ShowDialog.</summary>
		public AppRouterScreen Screen() => new(new DialogView());

		/// <summary>Гость SailPlay в заказе, как его добавляет экран чекина.</summary>
		public void CheckIn(string phoneOrCard, CheckInType type, IOrder order = null)
		{
			var users = Resolve<ISailPlayUserService>();
			// A phone check-in looks the guest up by phone. Every other type looks the guest up by
			// card number.
			var user = type == CheckInType.Phone ? users.GetUserDataByPhone(phoneOrCard) : users.GetUserData(phoneOrCard);
			// A null order means the run's own order.
			Resolve<IOrderUserService>().AddUser(order ?? Order, user, type, Host.Operations, true);
		}

		/// <summary>Гость iiko с телефоном гостя SailPlay в заказе (как если бы кассир выбрал его в iiko).</summary>
		public void Attach(string phone) => Host.SetClient(Order, Host.AddClient("Гость", phone));

		/// <summary>Останавливает плагин.</summary>
		public void Dispose() => Plugin.Dispose();

		/// <summary>
		/// A dialog view without a window: Close does nothing. Dispatcher is captured from the
		/// thread that builds the view, so screen work stays on the test thread.
		/// </summary>
		private sealed class DialogView : IDialogView
		{
			public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

			public void Close()
			{
			}
		}
	}
}
