/*
 * Builds a map from a text key for each iiko order line (product number, quantity and price) to
 * its SailPlay item number, and stores it as JSON in the order's public external data when the
 * terminal navigates to the payment screen. The constructor resolves services from the Autofac
 * scope and subscribes to the navigation event. The event handler then calls
 * SaveSailPlayOrderItemDictionary, which walks each non-deleted root item through
 * AddDictionaryEntriesFromOrderItem and AddDictionaryEntry. Keys come from BuildOrderItemKey.
 * Count mismatches between order, cart and dictionary are only logged, and the dictionary is saved
 * anyway.
 */
using Autofac;
using Clients.SailPlay.Models;
using Newtonsoft.Json;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;

namespace Plugin.App.EventsHandlers
{
    /// <summary>
    /// Формирует словарь позиций iiko для SailPlay и сохраняет его в public external data заказа.
    /// </summary>
    [Precreation]
    public sealed class PaymentScreenOrderItemDictionaryHandler : IEventsHandler, IDisposable
    {
        private readonly INotificationService _notificationService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly IExternalDataService _externalDataService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;
        /// <summary>
        /// Holds the navigation subscription so that Dispose can end it; it is created inline, so
        /// it exists before the constructor subscribes.
        /// </summary>
        private readonly CompositeDisposable _subscription = new CompositeDisposable();

        /// <summary>
        /// Инициализирует обработчик сохранения словаря расшифровки позиций заказа.
        /// </summary>
        /// <param name="lifetimeScope">Контекст внедрения зависимостей плагина.</param>
        public PaymentScreenOrderItemDictionaryHandler(ILifetimeScope lifetimeScope)
        {
            _notificationService = lifetimeScope.Resolve<INotificationService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _logger = lifetimeScope.Resolve<ILogger>();

            // The subscription is added to _subscription, so no handler calls arrive after
            // Dispose.
            _notificationService.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen).DisposeWith(_subscription);
        }

        /// <summary>
        /// Обрабатывает переход к экрану оплаты и сохраняет словарь позиций заказа для SailPlay.
        /// </summary>
        /// <param name="operation">Аргументы операции перехода к экрану оплаты.</param>
        private void OnNavigatingToPaymentScreen((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext operationContext) operation)
        {
            // The config is read on every event, so a change to PluginDisabled takes effect at the
            // next navigation without resubscribing.
            if (_configurationService.Get().PluginDisabled)
            {
                return;
            }

            // Any exception in building or saving is logged and swallowed, so a failure here does
            // not propagate out of the event handler.
            try
            {
                SaveSailPlayOrderItemDictionary(operation.order, operation.operationService);
            }
            catch (Exception exception)
            {
                _logger?.Error(exception, exception.Message);
            }
        }

        private void SaveSailPlayOrderItemDictionary(IOrder order, IOperationService operationService)
        {
            _logger.Information("Начато формирование SailPlay->iiko словаря позиций для заказа {OrderNumber}:{OrderId}", order.Number, order.Id);

            // The same empty instance is passed to both GetProducts and GetCart below, so both
            // calls get identical input.
            var emptyExternalData = new Dictionary<Guid, decimal>();
            // Counts products from non-deleted items only. The cart below is built from all of
            // order.Items, and the two counts are compared only for logging.
            var orderItemsCount = order.Items.Where(item => !item.Deleted).GetProducts(_sailPlayBasketService.GetSendingSettings(), emptyExternalData).Count();
            var cartItemsByPosition = order.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), emptyExternalData);
            _logger.Information("Сформирован cart для заказа {OrderNumber}:{OrderId}. Позиции в заказе {OrderPositionsCount}, элементов в cart {CartCount}",
                order.Number, order.Id, orderItemsCount, cartItemsByPosition.Count);

            // A mismatch is reported but does not stop the dictionary from being built and saved.
            if (orderItemsCount != cartItemsByPosition.Count)
            {
                _logger.Error("Несоответствие состава заказа и cart для заказа {OrderNumber}:{OrderId}. Позиции в заказе {OrderPositionsCount}, элементов в cart {CartCount}",
                    order.Number, order.Id, orderItemsCount, cartItemsByPosition.Count);
            }

            var dictionary = new Dictionary<string, int>();
            // Deleted items are skipped, so they contribute no keys.
            foreach (var orderItem in order.Items.Where(item => !item.Deleted))
            {
                AddDictionaryEntriesFromOrderItem(order, orderItem, dictionary);
            }

            var json = JsonConvert.SerializeObject(dictionary);
            // Limits the debug log to the first 1000 characters of the JSON; the full string is
            // still what gets stored.
            var jsonPreview = json.Length > 1000
                ? json.Substring(0, 1000) + "..."
                : json;
            _logger.Debug("JSON словаря для заказа {OrderNumber}:{OrderId}: {JsonPreview}", order.Number, order.Id, jsonPreview);

            // Stored as public external data under the shared key. The operation service from the
            // event is passed through in the cache options.
            _externalDataService.SetOrderExternalData(
                Constants.SailPlayToIikoOrderItemDictionaryKey,
                json,
                order,
                new ExternalDataCacheOptions
                {
                    IsPublic = true,
                    OperationService = operationService
                });

            _logger.Information(
                "Словарь SailPlay->iiko сохранен в public external data. Заказ {OrderNumber}:{OrderId}, ключ {ExternalDataKey}, позиций в заказе {OrderPositionsCount}, элементов в cart {CartCount}, элементов в словаре {DictionaryCount}, длина JSON {JsonLength}",
                order.Number, order.Id, Constants.SailPlayToIikoOrderItemDictionaryKey, orderItemsCount, cartItemsByPosition.Count, dictionary.Count, json.Length);

            // The dictionary can have fewer entries than the cart because later duplicate keys
            // overwrite earlier ones in AddDictionaryEntry.
            if (dictionary.Count != cartItemsByPosition.Count)
            {
                _logger.Error("Несоответствие cart и словаря для заказа {OrderNumber}:{OrderId}. Элементов в cart {CartCount}, элементов в словаре {DictionaryCount}",
                    order.Number, order.Id, cartItemsByPosition.Count, dictionary.Count);
            }
        }

        /// <summary>
        /// Adds one entry per product, component and modifier of a root item. Root item types other
        /// than product, service and compound fall through the switch and add nothing.
        /// </summary>
        private void AddDictionaryEntriesFromOrderItem(IOrder order, IOrderRootItem rootItem, Dictionary<string, int> dictionary)
        {
            switch (rootItem)
            {
                case IOrderProductItem productItem:
                    // Modifier SailPlay ids are derived with the parent product item's Id, while
                    // the product itself uses its own GetSailPlayId overload.
                    AddDictionaryEntry(order, dictionary, productItem.Product?.Number, productItem.Amount, productItem.ResultSum, productItem.GetSailPlayId(), "Product");
                    if (productItem.AssignedModifiers?.Any() == true)
                    {
                        foreach (var modifier in productItem.AssignedModifiers)
                        {
                            AddDictionaryEntry(order, dictionary, modifier.Product?.Number, modifier.Amount, modifier.ResultSum, modifier.GetSailPlayId(productItem.Id), "ProductModifier");
                        }
                    }
                    break;

                case IOrderServiceItem serviceItem:
                    // Services have no amount here, so the quantity in the key is always 1.
                    AddDictionaryEntry(order, dictionary, serviceItem.Service?.Number, 1, serviceItem.ResultSum, serviceItem.GetSailPlayId(), "Service");
                    break;

                case IOrderCompoundItem compoundItem:
                    if (compoundItem.PrimaryComponent != null)
                    {
                        // Components use the compound item's Amount as the quantity but their own
                        // ResultSum as the price. Their ids are derived with the compound item's
                        // Id.
                        AddDictionaryEntry(order, dictionary, compoundItem.PrimaryComponent.Product?.Number, compoundItem.Amount, compoundItem.PrimaryComponent.ResultSum, compoundItem.PrimaryComponent.GetSailPlayId(compoundItem.Id), "CompoundPrimary");
                        if (compoundItem.PrimaryComponent.Modifiers?.Any() == true)
                        {
                            foreach (var modifier in compoundItem.PrimaryComponent.Modifiers)
                            {
                                AddDictionaryEntry(order, dictionary, modifier.Product?.Number, modifier.Amount, modifier.ResultSum, modifier.GetSailPlayId(compoundItem.Id), "CompoundPrimaryModifier");
                            }
                        }
                    }

                    if (compoundItem.SecondaryComponent != null)
                    {
                        AddDictionaryEntry(order, dictionary, compoundItem.SecondaryComponent.Product?.Number, compoundItem.Amount, compoundItem.SecondaryComponent.ResultSum, compoundItem.SecondaryComponent.GetSailPlayId(compoundItem.Id), "CompoundSecondary");
                        if (compoundItem.SecondaryComponent.Modifiers?.Any() == true)
                        {
                            foreach (var modifier in compoundItem.SecondaryComponent.Modifiers)
                            {
                                AddDictionaryEntry(order, dictionary, modifier.Product?.Number, modifier.Amount, modifier.ResultSum, modifier.GetSailPlayId(compoundItem.Id), "CompoundSecondaryModifier");
                            }
                        }
                    }

                    // Common modifiers belong to the compound as a whole and are added after both
                    // components, also keyed with the compound item's Id.
                    if (compoundItem.CommonModifiers?.Any() == true)
                    {
                        foreach (var modifier in compoundItem.CommonModifiers)
                        {
                            AddDictionaryEntry(order, dictionary, modifier.Product?.Number, modifier.Amount, modifier.ResultSum, modifier.GetSailPlayId(compoundItem.Id), "CompoundCommonModifier");
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Keys are not unique per line: two lines with equal product number, quantity and price
        /// produce the same key. The last one written wins, and a warning records both item
        /// numbers.
        /// </summary>
        private void AddDictionaryEntry(IOrder order, Dictionary<string, int> dictionary, string productNumber, decimal quantity, decimal price, int sailPlayItemNumber, string sourceType)
        {
            var key = BuildOrderItemKey(productNumber, quantity, price);
            _logger.Debug(
                "Позиция iiko -> ключ словаря. Заказ {OrderNumber}:{OrderId}, source {SourceType}, item number {ItemNumber}, product number '{ProductNumber}', quantity {Quantity}, price {Price}, key '{ItemKey}'",
                order.Number, order.Id, sourceType, sailPlayItemNumber, productNumber, quantity, price, key);

            if (dictionary.ContainsKey(key))
            {
                _logger.Warning(
                    "Для заказа {OrderNumber}:{OrderId} найден дубликат ключа позиции {ItemKey}. Предыдущее значение {PreviousItemNumber}, новое значение {ItemNumber}",
                    order.Number, order.Id, key, dictionary[key], sailPlayItemNumber);
            }

            // The indexer assignment overwrites instead of throwing, so duplicates never abort the
            // walk.
            dictionary[key] = sailPlayItemNumber;
        }

        /// <summary>
        /// Example: productNumber " 00123 ", quantity 2.5000m and price 150.5m give
        /// "00123|2.5|150.5". A null product number gives an empty first segment, so the key for
        /// quantity 1 and price 0 is "|1|0".
        /// </summary>
        private static string BuildOrderItemKey(string productNumber, decimal quantity, decimal price)
        {
            var normalizedProductNumber = productNumber?.Trim() ?? string.Empty;
            // Quantity keeps up to four decimals and price up to two, with trailing zeros dropped,
            // so 99.999 formats as "100". The invariant culture keeps '.' as the separator
            // whatever the terminal's culture is.
            var normalizedQuantity = quantity.ToString("0.####", CultureInfo.InvariantCulture);
            var normalizedPrice = price.ToString("0.##", CultureInfo.InvariantCulture);
            return $"{normalizedProductNumber}|{normalizedQuantity}|{normalizedPrice}";
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Ends the navigation subscription.
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
