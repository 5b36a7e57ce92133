/*
 * Every ten seconds, removes products named by the check-in service from open delivery orders and
 * records each removal in the order's external data. Elapsed first reads the remote configuration
 * and stops when the plugin is disabled or when neither delivery-sending option is on. It then
 * picks orders below Closed whose promocode or write-off removal key holds the text "False". For
 * each one it reads the promocode from the order's product, and for every key still "False" it
 * deletes the matching product and sets that key to "True". The keys and product names come from
 * the check-in service, so that service and this worker work on the same external-data state.
 */
using Awesome.Worker.Base;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;
using Plugin.App.Models.Configs;

namespace Plugin.App.Workers
{
    /// <summary>
    /// Воркер для обработки заказов на доставку.
    /// Воркер получает внешние данные незакрытых заказов на доставку и анализирует их по ключу PromocodeProductRemovalStatus.
    /// Если ключ имеет значение "false", то воркер пытается удалить из заказа блюдо с промокодом (используется как флаг навешивания промокода)
    /// и при успехе устанавливает ключу значение "true".
    /// Аналогично обрабатывается продукт "Регистрация списания" по ключу WriteOffProductRemovalStatus.
    /// </summary>
    [Plugin.Sdk.Attributes.Precreation]
    public class DeliveryCheckInWorker : BaseWorker
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IDeliveryOrderCheckinService _deliveryOrderCheckinService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly IOperationService _operationService;

        /// <inheritdoc />
        public DeliveryCheckInWorker(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IDeliveryOrderCheckinService deliveryOrderCheckinService,
            ISafeExternalDataService externalDataService,
            IOperationService operationService,
            Serilog.ILogger logger)
            : base(nameof(DeliveryCheckInWorker), 10.Seconds(), logger)
        {
            _configurationService = configurationService;
            _deliveryOrderCheckinService = deliveryOrderCheckinService;
            _externalDataService = externalDataService;
            _operationService = operationService;
            Start();
        }

        /// <inheritdoc />
        public override void Elapsed()
        {
            if (_configurationService.Get().PluginDisabled) { return; }
            // Work goes on if either delivery-sending option is enabled; the tick is skipped only
            // when both are off.
            if (!_configurationService.Get().OrderHandlingRule.SendingDeliveryOrders && !_configurationService.Get().OrderHandlingRule.SendingDeliveryWithoutSource)
            {
                return;
            }


            // Only an exact match with "False" (the text of false.ToString()) selects an order;
            // any other stored value, such as "True" or a lowercase "false", leaves it out. ToList
            // fixes the selection before any product is deleted.
            var activeDeliveryOrders = _operationService.GetDeliveryOrders()
                .Where(o => o.Status < OrderStatus.Closed)
                .Where(o => _externalDataService.SafeGetExternalData(_deliveryOrderCheckinService.PromocodeProductRemovalStatusKey, o) == false.ToString() ||
                            _externalDataService.SafeGetExternalData(_deliveryOrderCheckinService.WriteOffProductRemovalStatusKey, o) == false.ToString()).ToList();

            foreach (var activeDeliveryOrder in activeDeliveryOrders)
            {
                // Runs for every selected order before either product is deleted, so the promocode
                // is read while the promocode product may still be in the order.
                _deliveryOrderCheckinService.GetPromocodeFromProduct(activeDeliveryOrder);

                // The key is read again for each order instead of reusing the filter result; for
                // an order whose promocode key is "False" and write-off key is "True", only this
                // branch runs.
                if (_externalDataService.SafeGetExternalData(_deliveryOrderCheckinService.PromocodeProductRemovalStatusKey, activeDeliveryOrder) == false.ToString())
                {
                    try
                    {
                        _deliveryOrderCheckinService.DeleteProductFromOrder(_deliveryOrderCheckinService.PromocodeProductName, activeDeliveryOrder);
                        // Set only after the deletion returns without throwing; if it throws, the
                        // key stays "False" and the order is selected again on the next tick.
                        _externalDataService.SafeSetExternalData(_deliveryOrderCheckinService.PromocodeProductRemovalStatusKey, true.ToString(), activeDeliveryOrder);
                    }
                    catch (Exception e)
                    {
                        // The error is logged and the loop continues, so one failed removal does
                        // not stop the write-off removal below or the remaining orders.
                        Logger
                            .WithoutSentry()
                            .Error("Не удалось удалить блюдо из заказа доставки {Num}:{Id}: {ErMsg}",
                                activeDeliveryOrder.Number, activeDeliveryOrder.Id, e.Message);
                    }
                }

                if (_externalDataService.SafeGetExternalData(_deliveryOrderCheckinService.WriteOffProductRemovalStatusKey, activeDeliveryOrder) == false.ToString())
                {
                    try
                    {
                        _deliveryOrderCheckinService.DeleteProductFromOrder(_deliveryOrderCheckinService.WriteOffProductName, activeDeliveryOrder);
                        _externalDataService.SafeSetExternalData(_deliveryOrderCheckinService.WriteOffProductRemovalStatusKey, true.ToString(), activeDeliveryOrder);
                    }
                    catch (Exception e)
                    {
                        Logger
                            .WithoutSentry()
                            .Error("Не удалось удалить блюдо из заказа доставки {Num}:{Id}: {ErMsg}",
                                activeDeliveryOrder.Number, activeDeliveryOrder.Id, e.Message);
                    }
                }
            }
        }
    }
}
