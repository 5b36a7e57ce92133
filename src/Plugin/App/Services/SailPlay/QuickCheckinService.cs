/*
 * Runs quick check-in from a scanned code. The constructor subscribes to barcode scans made while
 * an order is edited. Each scan is checked against the plugin's disabled flag, rewritten by the
 * configured scan rule, validated and parsed from JSON. The parsed code then either checks in a
 * guest or applies an anonymous promocode. A guest is looked up by phone or card and attached to
 * the order, and any promocode is checked against that guest's phone before the loyalty view
 * opens. Dispose ends the scan subscription.
 */
namespace Plugin.App.Services.SailPlay
{
	using Clients.SailPlay.Enums;
	using Clients.SailPlay.Models;
	using Enums;
	using Extensions;
	using Interfaces;
	using Models;
	using Models.Configs;
	using Models.SailPlay;
	using Newtonsoft.Json;
	using Plugin.Sdk.Extensions;
	using Plugin.Sdk.Services;
	using Resto.Front.Api;
	using Resto.Front.Api.Data.Orders;
	using Resto.Front.Api.Exceptions;
	using Resto.Front.Api.UI;
	using ReactiveUI;
	using Serilog;
	using System;
	using System.Linq;
	using System.Reactive;
	using Plugin.Sdk.Wpf.Interfaces;

	/// <summary>
	/// Сервис быстрого чекина гостя по отсканированному QR-коду.
	/// </summary>
	public sealed class QuickCheckinService : IQuickCheckinService, IDisposable
	{
		/// <summary>
		/// Подписка
		/// </summary>
		private readonly IDisposable _subscription;

		/// <summary>
		/// Конфигурация плагина.
		/// </summary>
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

		private readonly IViewService _viewService;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly IOrderUserService _orderUserService;
		private readonly IOperationService _operationService;
		private readonly IValidateService _validateService;
		private readonly IOrderPromocodeService _promocodeService;
		private readonly IDialogService _dialogService;
		private readonly INotificationService _notificationService;
		private readonly WindowOptions _windowOptions;

		/// <summary>
		/// Сервис работы с логом
		/// </summary>
		private readonly ILogger _logger;

		/// <summary>
		/// .ctor
		/// </summary>
		public QuickCheckinService(
			RemoteConfigurationService<SailPlayPluginConfig> configurationService,
			IViewService viewService,
			ISailPlayUserService sailPlayUserService,
			IOrderUserService orderUserService,
			IOperationService operationService,
			IValidateService validateService,
			IOrderPromocodeService promocodeService,
			IDialogService dialogService,
			INotificationService notificationService,
			ILogger logger)
		{
			_configurationService = configurationService;
			_notificationService = notificationService;
			_viewService = viewService;
			_sailPlayUserService = sailPlayUserService;
			_orderUserService = orderUserService;
			_operationService = operationService;
			_validateService = validateService;
			_promocodeService = promocodeService;
			_dialogService = dialogService;
			_logger = logger;
			_windowOptions = new WindowOptions {OpenKind = Enums.OpenKind.WithoutActionChoice};
			// OnBarcodeScanned runs for each scan reported during order editing; the subscription
			// is kept so Dispose can end it.
			_subscription = _notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned);
		}

		/// <summary>
		/// Конвертировать данные из штрих кода
		/// </summary>
		public QuickCheckinData ConvertFromBarcode(string scanValue)
		{
			try
			{
				// An optional "s_p:" prefix is cut off, so "s_p:{...}" is parsed as "{...}". A
				// null value throws here and ends in the catch below.
				if (scanValue.StartsWith("s_p:"))
				{
					scanValue = scanValue.Remove(0, "s_p:".Length);
				}

				_logger.Information("QuickCheckin QR scanned: {@QR}", scanValue);

				// Parse errors are logged and give null, which callers treat as an invalid code.
				return JsonConvert.DeserializeObject<QuickCheckinData>(scanValue);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to convert scanned QuickCheckin QR code, ErrorMessage: {ErMsg}", e.Message);
				return null;
			}
		}

		public bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService operationService = null, IScreen screen = null, bool tryNavigateOnly = false)
		{
			// With tryNavigateOnly set, the validation result is ignored. With it unset, a failed
			// validation returns false and shows no message.
			if (!_validateService.QuickCheckin(scanValue) && tryNavigateOnly == false)
				return false;

			return HandleAndNavigate(scanValue, order, viewManager, operationService, screen);
		}

		private bool HandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService operationService = null, IScreen screen = null)
		{
			// Falls back to the injected operation service when the caller passes none.
			operationService ??= _operationService;
			var quickCheckin = ConvertFromBarcode(scanValue);

			if (quickCheckin == null)
			{
				operationService.AddWarningMessage("Отсканирован некорректный qr-код");
				return false;
			}

			// A guest takes precedence over a promocode-only code.
			if (quickCheckin.HasGuest())
			{
				if (!TryAddUser(quickCheckin, operationService, order))
				{
					operationService.AddErrorMessage("Не удалось получить информацию о госте.");
					return false;
				}

				if (quickCheckin.HasPromocode())
				{
					// The guest's normalized phone is passed so the promocode is checked for that
					// guest. Its result is ignored, so the loyalty view opens even if the
					// promocode fails.
					TryApplyPromocode(quickCheckin.Promocode, order, quickCheckin.GuestInfo.PhoneNumberNormalize);
				}

				_viewService.ShowOrNavigateToLoyalty(screen, order, viewManager, operationService, _windowOptions);
				return true;
			}
			else if (quickCheckin.HasPromocode())
			{
				// Navigates only when the promocode was applied. Otherwise TryApplyPromocode has
				// already shown a dialog or logged an error, and false is returned.
				if (TryApplyPromocode(quickCheckin.Promocode, order))
				{
					_viewService.ShowOrNavigateToAnonymousPromocode(screen, order, viewManager, operationService, _windowOptions);
					return true;
				}
			}
			else
			{
				operationService.AddWarningMessage("Отсканирован некорректный qr-код");
			}

			return false;
		}

		private bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager) arg)
		{
			// The config is read on every scan, so disabling the plugin takes effect without
			// resubscribing.
			if (_configurationService.Get().PluginDisabled)
				return false;

			_logger.Information("[QC] iiko barcode scanned: {ScanValue}", arg.ScanValue);

			try
			{
				// The scan rule rewrites the raw value before validation. The tuple is a copy, so
				// only this handler sees the change.
				arg.ScanValue = arg.ScanValue.UseScanRule(_configurationService.Get());

				if (TryHandleAndNavigate(arg.ScanValue, arg.Order, arg.ViewManager, arg.OperationService, tryNavigateOnly:false))
					return true;
			}
			catch (Exception e)
			{
				// Any failure is logged with the order number and the scan is reported as not
				// handled.
				_logger.Error(e, "При обработке сценария быстрого чекина для заказа №{Number} произошла ошибка: {Message}", arg.Order.Number, e.Message);
			}
			
			return false;
		}

		private bool TryAddUser(QuickCheckinData quickCheckin, IOperationService operationService, IOrder order)
		{
			UserData userInfo;
			CheckInType type;

			// A non-empty phone wins over the card code; the lookup uses the normalized phone.
			if (!string.IsNullOrEmpty(quickCheckin.GuestInfo.PhoneNumber))
			{
				userInfo = _sailPlayUserService.GetUserDataByPhone(quickCheckin.GuestInfo.PhoneNumberNormalize);
				type = CheckInType.Phone;
			}
			else
			{
				userInfo = _sailPlayUserService.GetUserData(quickCheckin.GuestInfo.CodeNumber);
				type = CheckInType.Card;
			}

			// Only a non-null response with status Ok attaches the guest. A null or failed
			// response is logged as a warning and gives false.
			if (userInfo != null && userInfo.Status == ResponceStatus.Ok)
			{
				_orderUserService.AddUser(order, userInfo, type, operationService);
				return true;
			}
			_logger.WithoutSentry().Warning("[QuickCheckin] Не удалось получить информацию о клиенте: {@UserData}", userInfo);
			return false;
		}

		private bool TryApplyPromocode(string promocode, IOrder order, string phone = null)
		{
			try
			{
				// The promocode is checked before it is added; only status Ok leads to adding it.
				var result = _promocodeService.CheckPromocode(promocode, phone);

				if (result == PromocodeStatus.Ok)
				{
					try
					{
						// Reloads the order by its id before adding the promocode. An
						// EntityAlreadyInUseException from this block is swallowed, and the code
						// still counts as applied.
						order = _operationService.GetOrderById(order.Id);
						_promocodeService.AddPromocode(order, promocode);
					}
					catch (EntityAlreadyInUseException)
					{
					}
					return true;
				}
				else if (result == PromocodeStatus.NotFound)
				{
					_dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был найден.", "ОК");
				}
				else if (result == PromocodeStatus.NotAvailable)
				{
					_dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не доступен.", "ОК");
				}
				else
				{
					// Any other status gets a generic dialog, and the method falls through to
					// false.
					_dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был добавлен.", "ОК");
				}
			}
			catch (Exception e)
			{
				// Exceptions from checking or adding are logged only; no dialog is shown and false
				// is returned.
				_logger.Error(e, e.Message);
			}

			return false;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			_subscription?.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
