using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Services
{
	/// <summary>
	/// Показывает модели в окнах WPF (все окна — в одном потоке <see cref="UiThread"/>) и создаёт модели из контейнера.
	/// Навигация WPF не касается; окна создаются только в ShowDialog и ShowNotification.
	/// </summary>
	public sealed class DialogService : IDialogService, IDisposable
	{
		private readonly ILifetimeScope _scope;
		private readonly DialogNotifyService _notifyService;

		/// <summary>Создаёт службу над контейнером плагина; окна передают ввод сканера в <paramref name="notifyService"/>, если это служба SDK.</summary>
		public DialogService(ILifetimeScope scope, IDialogNotifyService notifyService)
		{
			_scope = scope;
			_notifyService = notifyService as DialogNotifyService;
		}

		/// <summary>Открывает окно с моделью и ждёт его закрытия.</summary>
		public void ShowDialog<TViewModel>(ProcessAttachingType attachingType, Process process, params Parameter[] parameters)
			where TViewModel : IRoutableViewModel
		{
			_scope.ResolveOptional<Serilog.ILogger>()?.Information("Открытие окна {ViewModel}", typeof(TViewModel).Name);
			UiThread.Invoke(() => DialogWindow.ShowRouted(
				attachingType, process, _notifyService, _scope.ResolveOptional<ResourceService>(),
				screen => Navigate<TViewModel>(screen, parameters)));
		}

		/// <summary>Создаёт модель с параметром screen и переходит к ней.</summary>
		public TViewModel Navigate<TViewModel>(IScreen screen, params Parameter[] parameters)
			where TViewModel : IRoutableViewModel
		{
			var viewModel = _scope.Resolve<TViewModel>(parameters.Append(new NamedParameter("screen", screen)));
			screen.Router.Navigate.Execute(viewModel).Subscribe();
			return viewModel;
		}

		/// <summary>Создаёт модель и переходит к ней в <paramref name="router"/>.</summary>
		public TViewModel Navigate<TViewModel>(RoutingState router, params Parameter[] parameters)
			where TViewModel : IRoutableViewModel
		{
			var viewModel = _scope.Resolve<TViewModel>(parameters);
			router.Navigate.Execute(viewModel).Subscribe();
			return viewModel;
		}

		/// <summary>Показывает сообщение поверх открытых окон и ждёт, пока его закроют.</summary>
		public void ShowNotification(string title, string message, string buttonText)
		{
			UiThread.Invoke(() => DialogWindow.ShowMessage(title, message, buttonText, _scope.ResolveOptional<ResourceService>()));
		}

		/// <summary>Останавливает поток окон.</summary>
		public void Dispose() => UiThread.Shutdown();
	}
}
