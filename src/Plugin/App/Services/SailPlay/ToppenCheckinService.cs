using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Threading.Tasks;


namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Intercepts scanned barcodes that pass the Toppen check and passes the payload they point to
    /// into the quick check-in flow.
    /// </summary>
    public class ToppenCheckinService : IDisposable, IToppenCheckinService
	{
        private readonly IDisposable _subscription;
        private readonly IQuickCheckinService _quickCheckinService;
        private readonly IValidateService _validateService;
        private readonly INotificationService _notificationService;
        private readonly IPayloadClient _payloadClient;
        private readonly ILogger _logger;

		public ToppenCheckinService(IQuickCheckinService quickCheckinService,
            IValidateService validateService,
            IPayloadClient payloadClient,
			INotificationService notificationService,
			ILogger logger)
		{
            _quickCheckinService = quickCheckinService;
            _payloadClient = payloadClient;
            _notificationService = notificationService;
            _validateService = validateService;
            _logger = logger;

			// The subscription lasts as long as the service does; Dispose releases it.
			_subscription = _notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned);
		}
		/// <summary>
		/// Обработчик события считывания штрихкода
		/// </summary>
		public bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
		{
            _logger.Information("[ToppenCheckin] iiko barcode scanned: {ScanValue}", tuple.ScanValue);
            // Codes that fail validation return false, so iiko handles them as usual.
            if (_validateService.ToppenCheckin(tuple.ScanValue))
            {
                try
                {
                    _logger.Information("[ToppenCheckin] Получаем QuickCheckin пэйлоад по ключу из топпена: {Barcode}", tuple.ScanValue);
                    var quickCheckinPayload = GetQuickCheckinValueFromPayload(tuple.ScanValue);
                    if (!string.IsNullOrEmpty(quickCheckinPayload))
                    {
                        _quickCheckinService.TryHandleAndNavigate(quickCheckinPayload, tuple.Order,
                            tuple.ViewManager, tuple.OperationService, tryNavigateOnly: true);
                    }
                    else
                    {
                        // A missing or empty payload is only logged. The scan still counts as
                        // handled below.
                        _logger.WithoutSentry().Error("[ToppenCheckin] Не удалось получить строку быстрого чекина из пэйлоада");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged, not rethrown, so a bad code is still consumed and never
                    // reaches iiko.
                    _logger.Error(ex, $"При обработке сценария быстрого чекина через код топпена произошла ошибка");
                }
                return true; // чтобы iiko не обрабатывало штрихкод далее
            }
            return false;
			
		}

        /// <summary>
        /// Same flow as OnBarcodeScanned, for callers that pass the arguments directly. These
        /// callers may also supply a screen to navigate within.
        /// </summary>
        public bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager,
            IOperationService operationService = null,
			IScreen screen = null)
		{
			_logger.Information("[ToppenCheckin] iiko barcode scanned: {ScanValue}", scanValue);
			if (_validateService.ToppenCheckin(scanValue))
			{
				try
				{
					_logger.Information("[ToppenCheckin] Получаем QuickCheckin пэйлоад по ключу из топпена: {Barcode}", scanValue);
					var quickCheckinPayload = GetQuickCheckinValueFromPayload(scanValue);
					if (!string.IsNullOrEmpty(quickCheckinPayload))
					{
						_quickCheckinService.TryHandleAndNavigate(quickCheckinPayload, order, viewManager, operationService, screen, true);
					}
					else
					{
						_logger.WithoutSentry().Error("[ToppenCheckin] Не удалось получить строку быстрого чекина из пэйлоада");
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, $"При обработке сценария быстрого чекина через код топпена произошла ошибка");
				}
				return true; // чтобы iiko не обрабатывало штрихкод далее
			}
			return false;

		}

        private string GetQuickCheckinValueFromPayload(string key)
        {
            // Task.Run moves the async call onto the thread pool, so blocking on it here cannot
            // deadlock on the caller's synchronization context.
            var response = Task.Run<GetPayloadResponse>(() => _payloadClient.GetInfoAsync(key, 10)).GetAwaiter().GetResult();
            if (response?.Payload == null) return null;
            JObject payload = response.Payload;
            // An empty JSON object yields null, the same as no payload. Otherwise the result is
            // compact single-line JSON such as {"a":1}.
            if (payload?.HasValues == true)
            {
                return payload.ToString(Newtonsoft.Json.Formatting.None);
            }
            return null;
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}
