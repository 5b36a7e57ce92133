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
	/// Плагин, запущенный на стенде iiko, и окно диалога без WPF: экран SDK (AppRouterScreen) над окном, которое запоминает закрытие.
	/// Исключения команд ReactiveUI без подписчиков собираются в <see cref="Errors"/>, а не роняют процесс.
	/// </summary>
	public sealed class ScreenRun : IDisposable
	{
		public ScreenRun(SailPlayServerFixture server, Action<JObject> configure = null)
		{
			RxApp.DefaultExceptionHandler = System.Reactive.Observer.Create<Exception>(e => { lock (Errors) Errors.Add(e); });
			Plugin = new PluginRun(server, configure);
			Order = Host.CreateOrder();
		}

		public PluginRun Plugin { get; }

		public FrontHost Host => Plugin.Host;

		public HostOrder Order { get; }

		public List<Exception> Errors { get; } = new();

		public T Resolve<T>() => Plugin.Container.Resolve<T>();

		/// <summary>Новый экран окна диалога, как его создаёт IDialogService.ShowDialog.</summary>
		public AppRouterScreen Screen() => new(new DialogView());

		/// <summary>Гость SailPlay в заказе, как его добавляет экран чекина.</summary>
		public void CheckIn(string phoneOrCard, CheckInType type, IOrder order = null)
		{
			var users = Resolve<ISailPlayUserService>();
			var user = type == CheckInType.Phone ? users.GetUserDataByPhone(phoneOrCard) : users.GetUserData(phoneOrCard);
			Resolve<IOrderUserService>().AddUser(order ?? Order, user, type, Host.Operations, true);
		}

		/// <summary>Гость iiko с телефоном гостя SailPlay в заказе (как если бы кассир выбрал его в iiko).</summary>
		public void Attach(string phone) => Host.SetClient(Order, Host.AddClient("Гость", phone));

		public void Dispose() => Plugin.Dispose();

		private sealed class DialogView : IDialogView
		{
			public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

			public void Close() => Closed = true;

			public bool Closed { get; private set; }
		}
	}
}
