/*
 * Follows iikoFront screen changes and the move to the payment screen. On every screen change, the
 * current screen's type name is written to the app cache before the disabled check, so other
 * handlers can read it even while the plugin is off. Opening the order edit screen removes the
 * SailPlay discount. Navigating to payment may open the loyalty window or the action-choice
 * dialog. It then recalculates loyalty payments, retrying on timeouts with the user's consent.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.Remoting;
using Autofac;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Helpers;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.Search;
using Resto.Front.Api.UI;
using Serilog;
using Awesome.Worker.Abstractions;
using Awesome.Worker.Extensions;
using Clients.Payload.Enums;
using Clients.SailPlay.Interfaces;
using LazyCache;

namespace Plugin.App.EventsHandlers
{
	/// <summary>
	/// Хендлер события показа экрана
	/// </summary>
	[Precreation]
	public sealed class ScreenChangedHandler : IEventsHandler
	{
		private readonly IOperationService _operations;
		private readonly INotificationService _notificationService;
		private readonly IOrderDiscountService _orderDiscountService;
		private readonly IViewService _viewService;
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		private readonly ILogger _logger;
		private readonly IAppCache _appCache;
		private readonly IOrderUserService _orderUserService;
		private readonly ILifetimeScope _scope;

		/// <summary>
		/// Holds both notification subscriptions until Dispose.
		/// </summary>
		private readonly CompositeDisposable _subscription = new CompositeDisposable();

		/// <summary>
		/// Конструктор класса
		/// </summary>
		public ScreenChangedHandler(ILifetimeScope lifetimeScope)
		{
			_operations = lifetimeScope.Resolve<IOperationService>();
			_viewService = lifetimeScope.Resolve<IViewService>();
			_notificationService = lifetimeScope.Resolve<INotificationService>();
			_orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
			_configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
			_logger = lifetimeScope.Resolve<ILogger>();
			_appCache = lifetimeScope.Resolve<IAppCache>();
			_orderUserService = lifetimeScope.Resolve<IOrderUserService>();
			_scope = lifetimeScope;

			// Both subscriptions are stored in _subscription so that Dispose ends them.
			_notificationService.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen).DisposeWith(_subscription);
			_notificationService.ScreenChanged.Subscribe(OnScreenChanged).DisposeWith(_subscription);
		}

		private ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

		private void OnScreenChanged(IScreen screen)
		{
			var screenName = screen.GetType().Name;
			// This write happens before the PluginDisabled check, so the cached screen name stays
			// current even when the plugin is disabled.
			_appCache.Add(Constants.IikoCurrentScreenKey, screenName);

			_logger.Debug("Current Screen: {0}", screenName);

			if (_configurationService.Get().PluginDisabled)
			{
				return;
			}

			// Entering the order edit screen removes the discount inside a current-order edit
			// session.
			if (screen is IOrderEditScreen)
			{
				_operations.TryEditCurrentOrder(OnOpenOrderEditScreen);
			}
		}
		private void OnOpenOrderEditScreen((IOrder Order, IOperationService OperationService, Resto.Front.Api.UI.IViewManager ViewManager) args)
		{
			_orderDiscountService.DeleteDiscount(args.Order, args.OperationService);
		}

		/// <summary>
		/// Loyalty is shown only for non-delivery orders with a positive sum that are not in Bill
		/// status, and only when AutoShowLoyalty is on. A zero sum, for example, returns false.
		/// </summary>
		private bool IsShowLoyalty(IOrder order)
		{
			if (order is IDeliveryOrder)
			{
				return false;
			}

			if (order.ResultSum <= decimal.Zero)
			{
				return false;
			}

			return _configurationService.Get().AutoShowLoyalty && order.Status != OrderStatus.Bill;
		}

		private void OnNavigatingToPaymentScreen((IOrder Order, Resto.Front.Api.Data.Organization.IPointOfSale PointOfSale, IOperationService OperationService, Resto.Front.Api.UI.IViewManager ViewManager, INavigatingToPaymentScreenOperationContext OperationContext) arg)
		{
			if (_configurationService.Get().PluginDisabled)
			{
				return;
			}

			try
			{
				_logger.Information("Старт обработки NavigatingToPaymentScreen для заказа {OrderNumber}:{OrderId}. Сумма {ResultSum}, статус {Status}", arg.Order.Number, arg.Order.Id, arg.Order.ResultSum, arg.Order.Status);

				if (arg.Order is IDeliveryOrder)
				{
					_logger.Information("Для заказа доставки {Num}:{Id} отработало событие перехода на экран оплаты", arg.Order.Number, arg.Order.Id);
				}
				else
				{
					_logger.Information("Для заказа {Num}:{Id} отработало событие перехода на экран оплаты", arg.Order.Number, arg.Order.Id);

					if (IsShowLoyalty(arg.Order))
					{
						// The action choice is skipped only when the config allows it and the
						// order already has a client.
						var skipActionChoice = _configurationService.Get().SkipActionChoice && _orderUserService.OrderHasClient(arg.Order, arg.OperationService);

						if (skipActionChoice)
						{
							_viewService.ShowOrNavigateToLoyalty(
							null,
							arg.Order,
							viewManager: arg.ViewManager,
							operationService: arg.OperationService,
							options: new WindowOptions { OpenKind = OpenKind.WithoutActionChoice });
						}
						else
						{
							_viewService.ShowActionChoiceDialog(arg.ViewManager, arg.OperationService, arg.Order);
						}
					}
				}

				// A TimeoutException, including one wrapped as an inner exception, is retried up
				// to 25 times, 10 ms apart. The inner catch asks the user whether to retry: Yes
				// rethrows so Polly runs the call again, and No swallows the timeout. After the
				// 25th retry fails, the timeout reaches the outer catch and is logged.
				Policy
					.HandleInner<TimeoutException>()
					.WaitAndRetry(25, attempt => TimeSpan.FromMilliseconds(10))
					.Execute(() =>
					{
						try
						{
							LoyaltyService.AddOrUpdatePayments(arg.Order, arg.OperationService);
						}
						catch (TimeoutException)
						{
							if (arg.ViewManager.ShowYesNoPopup(
								"Ошибка SAilPlay",
								"При расчете скидки SailPlay произошла ошибка.\nПовторить расчет?"))
							{
								throw;
							}
						}
					});

				_logger.Information("Завершена обработка NavigatingToPaymentScreen для заказа {OrderNumber}:{OrderId}", arg.Order.Number, arg.Order.Id);
			}
			catch (OperationCanceledException)
			{
				// Cancellation is the only exception rethrown to the caller; every other exception
				// is logged and swallowed.
				_logger.Warning("Обработка NavigatingToPaymentScreen отменена для заказа {OrderNumber}:{OrderId}", arg.Order.Number, arg.Order.Id);
				throw;
			}
			catch (RemotingException ex)
			{
				// Remoting failures are logged at Error level, the same as other exceptions.
				_logger?.Error(ex, ex.Message);
			}
			catch (Exception ex)
			{
				_logger?.Error(ex, ex.Message);
			}
		}

		/// <summary>
		/// Disposing ends both notification subscriptions.
		/// </summary>
		public void Dispose()
		{
			_subscription?.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
