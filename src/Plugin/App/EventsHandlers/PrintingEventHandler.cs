/*
 * Adds SailPlay loyalty handling around bills and cheques for non-delivery orders, driven by four
 * notification streams subscribed in the constructor. Before a bill, it removes the commented
 * product and recalculates the discount. On bill cancellation, it puts that product back and
 * deletes the discount. While a bill prints, it adds a block above the footer with points,
 * discount and totals, or a self check-in QR code. Every handler reads the shared _config on entry
 * and returns at once when the plugin is disabled. Failures are logged and swallowed, so iikoFront
 * never sees an exception from this class.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Autofac;
using Clients.SailPlay.Extensions;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Awesome.Worker.Extensions;
using TerminalService.Sdk.Interfaces;
using Plugin.App.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Helpers;
using LazyCache;
using TerminalService.Sdk.Helpers;

namespace Plugin.App.EventsHandlers
{
	/// <summary>
	/// Хендлер события печати чека
	/// </summary>
	[Precreation]
	public class PrintingEventHandler : IEventsHandler
	{
		private readonly IPayloadClient _payloadClient;
		private readonly IOperationService _operationService;
		private readonly IOrderProductCommentService _orderProductCommentService;
		private readonly IOrderDiscountService _orderDiscountService;
		private readonly IDeviceService _deviceService;
		private readonly IGeneralConstantsService _generalConstantsService;
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		private readonly ISafeExternalDataService _safeExternalDataService;
		private readonly IOrderUserService _orderUserService;
		private readonly IOrderPaymentService _orderPaymentService;
		private readonly IAppCache _appCache;
		private readonly ILogger _logger;
		private readonly ILifetimeScope _scope;

		/// <summary>
		/// Holds the notification and config subscriptions so that Dispose ends all of them
		/// together.
		/// </summary>
		private readonly CompositeDisposable _disposable = new CompositeDisposable();
		/// <summary>
		/// Replaced by the Changed subscription, so each handler uses whatever config is current
		/// when its event fires.
		/// </summary>
		private SailPlayPluginConfig _config;

		/// <summary>
		/// Конструктор класса
		/// </summary>
		public PrintingEventHandler(ILifetimeScope lifetimeScope)
		{
			_payloadClient = lifetimeScope.Resolve<IPayloadClient>();
			_orderUserService = lifetimeScope.Resolve<IOrderUserService>();
			_orderProductCommentService = lifetimeScope.Resolve<IOrderProductCommentService>();
			_safeExternalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
			_configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
			_deviceService = lifetimeScope.Resolve<IDeviceService>();
			_generalConstantsService = lifetimeScope.Resolve<IGeneralConstantsService>();
			_orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
			_operationService = lifetimeScope.Resolve<IOperationService>();
			_orderPaymentService = lifetimeScope.Resolve<IOrderPaymentService>();
			_appCache = lifetimeScope.Resolve<IAppCache>();
			_logger = lifetimeScope.Resolve<ILogger>();
			_scope = lifetimeScope;
			var notificationService = lifetimeScope.Resolve<INotificationService>();
			// All four subscriptions go into _disposable and stay live until Dispose.
			notificationService.BeforeOrderBill.Subscribe(BeforeOrderBill).DisposeWith(_disposable);
			notificationService.BillChequePrinting.Subscribe(BillChequePrinting).DisposeWith(_disposable);
			notificationService.OrderBillCancelled.Subscribe(OrderBillCancelled).DisposeWith(_disposable);
			notificationService.BeforeDoCheque.Subscribe(CheckSailPlayLoyalty).DisposeWith(_disposable);

			// The initial value is read from the service; later values arrive only through
			// Changed.
			_config = _configurationService.Get();
			_configurationService.Changed.Subscribe(item =>
			{
				_config = item;
			}).DisposeWith(_disposable);
		}

		/// <summary>
		/// Сервис для лояльности SailPlay
		/// </summary>
		public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

		/// <summary>
		/// Логирование данных заказа перед печатью чека
		/// </summary>
		private void CheckSailPlayLoyalty((IOrder Order, System.Collections.Generic.IReadOnlyCollection<Resto.Front.Api.Data.Payments.IPaymentItem> Payments, IOperationService OperationService, Resto.Front.Api.UI.IViewManager ViewManager) args)
		{
			// Only logs the order state before the cheque. A failure in any lookup is logged at
			// Information level and does not stop the cheque.
			try
			{
				if (_config.PluginDisabled)
				{
					return;
				}

				_logger.Debug("Order {Number}:{Id}, payment types: {@Payments}, discount: {Discount}, guest: {Guest}",
					args.Order.Number,
					args.Order.Id,
					args.Order.Payments,
					_orderDiscountService.GetOrderDiscount(args.Order),
					_orderUserService.GetOrderClient(args.Order, args.OperationService));
			}
			catch (Exception ex)
			{
				_logger?.Information(ex, ex.Message);
			}
		}

		/// <summary>
		/// Отмена пречека
		/// </summary>
		private void OrderBillCancelled((IOrder Order, Resto.Front.Api.Data.Security.IUser User) args)
		{
			try
			{
				if (_config.PluginDisabled)
				{
					return;
				}

				// When the order has user data, the commented product is added back, undoing its
				// removal in BeforeOrderBill.
				var userData = _orderUserService.GetUserData(args.Order, false);
				if (userData != null)
				{
					_orderProductCommentService.AddCommentedProductToOrder(_operationService, args.Order, userData);
				}

				// A separate try keeps a failed discount removal from hiding the comment-product
				// step above, and the reverse.
				try
				{
					// The discount is removed through the operation service supplied by the edit
					// session, not through the field.
					_operationService.TryEditCurrentOrder(x =>
					{
						_orderDiscountService.DeleteDiscount(args.Order, x.OperationService);
					});
				}
				catch (Exception ex)
				{
					_logger?.Information(ex, ex.Message);
				}
			}
			catch (Exception ex)
			{
				_logger?.Information(ex, ex.Message);
			}
		}

		/// <summary>
		/// Перед началом оплаты заказа
		/// </summary>
		private void BeforeOrderBill((IOrder Order, Resto.Front.Api.Data.Security.IUser User, IOperationService OperationService, Resto.Front.Api.UI.IViewManager ViewManager) args)
		{
			try
			{
				if (_config.PluginDisabled)
				{
					return;
				}

				// A null order skips the discount update and logs the skip.
				if (args.Order == null)
				{
					_logger.Debug("Операция обновления скидок пропущена, т.к. происходит оплата заказа");
					return;
				}

				if (args.Order is IDeliveryOrder)
				{
					return;
				}

				_logger.Debug("Заказ {Number}:{Id} начал переводиться в пречек", args.Order.Number, args.Order.Id);
				// IsCurrent receives the app cache, where ScreenChangedHandler stores the type
				// name of each new screen. On the pay screen, the order is only marked as closing
				// and discounts are left as they are.
				if (IikoScreenHelper.IsCurrent<Resto.Front.Api.Data.Screens.IOrderPayScreen>(_appCache))
				{
					args.Order.SetAsClosing(_safeExternalDataService);
					_logger.Debug("Заказ {Number}:{Id}. Операция обновления скидок пропущена, т.к. происходит оплата заказа", args.Order.Number, args.Order.Id);
					return;
				}

				// The commented product is removed first, then the discount is applied from the
				// cart that the loyalty calculation returns for the order.
				_orderProductCommentService.DeleteCommentedProductFromOrder(args.Order, args.OperationService);
				_orderDiscountService.UpdateDiscount(args.Order, LoyaltyService.GetCalc(args.Order).Cart, args.OperationService);
			}
			catch (Exception ex)
			{
				_logger?.Information(ex, ex.Message);
			}
		}

		/// <summary>
		/// Печать пречека
		/// </summary>
		private BillCheque BillChequePrinting(Guid orderId)
		{
			try
			{
				if (_config.PluginDisabled)
				{
					// An empty BillCheque adds nothing to the printed bill.
					return new BillCheque();
				}

				var order = _operationService.GetOrderById(orderId);
				if (order is IDeliveryOrder)
				{
					return new BillCheque();
				}

				_logger.Information("Printing bill for order {Number}:{Id}", order.Number, orderId);
				var infoCheque = new XElement("left");

				// The calculation waits at most 3 seconds, passed as 3000 ms. calcData may be
				// null, so later reads use null checks.
				var calcData = LoyaltyService.GetCalc(order, calculatationTimeoutInMilliseconds: (int)TimeSpan.FromSeconds(3).TotalMilliseconds);

				// Points already taken as payment come first. Only when these are zero are the
				// provisional points used instead.
				var currentUsedPoints = _orderPaymentService.GetPointsCount(order);
				if (currentUsedPoints == decimal.Zero)
				{
					currentUsedPoints = LoyaltyService.GetProvisionalPoints(order);
				}

				var discount = _orderDiscountService.GetSailPlayDiscount(order, calcData?.Cart);
				// Prepaid money counts only when the order was prepaid. For example, ResultSum
				// 1000, 200 points and 300 prepaid give a resulted sum of 500.
				var prepaidSum = order.WasPrepaid ? order.ProcessedPaymentsSum : decimal.Zero;
				var resultedSum = order.ResultSum - currentUsedPoints - prepaidSum;
				// With a customer attached (first id not the default Guid), only the points to be
				// earned are printed, and only when they are above zero. Without a customer, the
				// QR block is added if self check-in is enabled.
				if (order.CustomerIds.FirstOrDefault() != default)
				{
					if (calcData != null && calcData.Cart?.TotalPoints > 0)
					{
						infoCheque.Add(new XElement("pair", new XAttribute("left", "Будет накоплено бонусов:"), new XAttribute("right", calcData.Cart.TotalPoints)));
					}
				}
				else if (_config.SelfCheckInEnabled)
				{
					try
					{
						// The terminal number is left-padded with zeros to four characters, so
						// terminal 7 gives "0007". The key is this part followed by the order
						// number part.
						var terminalNumberPart = TerminalInfoHelper.GetTerminalNumber(_appCache, _logger).ToString().PadLeft(4, '0');
						var orderNumPart = OrderNumSailPlayHelper.GetSailPlayNumber(order.Number.ToString());
						var sailplayOrderId = $"{terminalNumberPart}{orderNumPart}";

						// The payload is stored under the printed key, so a scanned or typed code
						// can find this order's data.
						var setPayloadModel = new SetPayloadModel { Expiration = 1200 };

						var orderPayload = new OrderPayload
						{
							StoreDepartmentId = _config.FirstSailPlayAccount.StoreDepartmentId,
							TerminalId = _deviceService.TryGetDeviceGuid(),
							ComponentKey = _generalConstantsService.ComponentKey,
							OrderId = order.Id,
							OrderIdSailPlay = OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number),
							OrderInfo = LoyaltyService.GetCalcParameters(order),
						};

						setPayloadModel.Payload = orderPayload;
						// The call is not awaited, so the bill goes on printing without waiting
						// for the payload to be stored.
						_payloadClient.SetInfoAsync(sailplayOrderId, setPayloadModel, timeout: 10);

						AddSelfCheckinQR(sailplayOrderId, infoCheque);

					}
					catch (Exception ex)
					{
						// A QR failure is logged at Error level, and the bonus lines below are
						// still printed.
						_logger.Error(ex, "При добавлении QR селф-чекина в пречек произошла ошибка: {ErMsg}", ex.Message);
					}
				}

				// The bonus block prints only when points are spent or a SailPlay discount exists.
				// Within it, the prepayment line appears only when prepaidSum is above zero.
				if (currentUsedPoints > decimal.Zero || discount > decimal.Zero)
				{
					infoCheque.Add(new XElement("pair", new XAttribute("left", "Будет списано бонусов:"), new XAttribute("right", $"{currentUsedPoints}")));
					infoCheque.Add(new XElement("pair", new XAttribute("left", "Скидка SailPlay:"), new XAttribute("right", $"{discount}")));
					if (prepaidSum > decimal.Zero)
					{
						infoCheque.Add(new XElement("pair", new XAttribute("left", "Предоплата:"), new XAttribute("right", $"{prepaidSum}")));
					}
					infoCheque.Add(new XElement("pair", new XAttribute("left", "ИТОГО с учетом программы лояльности:"), new XAttribute("right", $"{resultedSum}")));
				}
				else
				{
					_logger.Information("No bonuses were printed for order {Id} bill", orderId);
				}

				// The "np" element is appended in every case that reaches this point, including
				// when no bonus lines were added.
				infoCheque.Add(new XElement("np"));

				return new BillCheque
				{
					BeforeFooter = infoCheque,
				};
			}
			catch (Exception ex)
			{
				// On any failure, an empty BillCheque is returned, so the bill prints without the
				// loyalty block.
				_logger?.Information(ex, ex.Message);
				return new BillCheque();
			}
		}

		/// <summary>
		/// With a template containing "{checkin_code}", the QR encodes the template with the
		/// placeholder replaced by the key; for example, "abc{checkin_code}" and key "00071234"
		/// give "abc00071234". Otherwise, the QR holds the bare key. The manual code is shown with
		/// '#' after the first four characters ("0007#1234"), which needs a key of at least four
		/// characters.
		/// </summary>
		private void AddSelfCheckinQR(string payloadKey, XElement infoCheque)
		{
			const string PayloadPlaceholder = "{checkin_code}";

			var content = _config.SelfCheckinQrTemplate?.Contains(PayloadPlaceholder) == true
				? _config.SelfCheckinQrTemplate.Replace(PayloadPlaceholder, payloadKey)
				: payloadKey;

			infoCheque.Add(new XElement("line"));
			infoCheque.Add(new XElement("center", "Для получения бонусов отсканируйте QR-код"));
			infoCheque.Add(new XElement("qrcode", new XAttribute("size", "normal"), new XAttribute("correction", "medium"), content));
			infoCheque.Add(new XElement("center", "Или введите код вручную"));
			infoCheque.Add(new XElement("center", payloadKey.Insert(4, "#")));
			infoCheque.Add(new XElement("center", "ВАЖНО: Используйте код до оплаты заказа."));
			infoCheque.Add(new XElement("line"));
		}

		/// <summary>
		/// Ends every notification and config subscription held in _disposable.
		/// </summary>
		public void Dispose()
		{
			_disposable?.Dispose();
		}
	}
}
