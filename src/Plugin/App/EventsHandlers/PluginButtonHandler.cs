/*
 * Registers an order-edit loyalty button and two plugins-menu entries, and keeps the loyalty
 * button in step with the configuration's disabled flag. The loyalty button opens either the
 * loyalty dialog directly or the action-choice dialog first. The configurator entry requires admin
 * permission. The ExternalData test entry pins the most recently opened order on its first press.
 * Each press then writes one new public key and deletes every key written so far, with the test
 * state guarded by a lock. Menu and configuration subscriptions share one composite, while the
 * loyalty button has its own handle so it can be removed and re-added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class PluginButtonHandler : IEventsHandler
    {
        private readonly IOperationService _operations;
        private readonly IViewService _viewService;
        private readonly IDialogService _dialogService;
        private readonly IExternalDataService _externalDataService;
        private readonly ILogger _logger;
        private readonly ILifetimeScope _scope;
        private readonly IOrderUserService _orderUserService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Holds the configuration subscription and both plugins-menu buttons; Dispose releases
        /// them together.
        /// </summary>
        private readonly CompositeDisposable _subscription = new CompositeDisposable();
        /// <summary>
        /// Serializes test presses so the pinned order id, the counter and the key list always
        /// change together.
        /// </summary>
        private readonly object _externalDataTestLock = new object();
        /// <summary>
        /// Every public key the test has written so far. It grows by one per press and is cleared
        /// only when the pinned order can no longer be found.
        /// </summary>
        private readonly List<string> _testPublicKeys = new List<string>();

        /// <summary>
        /// Order pinned by the first successful test press; null before that and after a reset.
        /// </summary>
        private Guid? _testOrderId;
        private int _testPublicKeyCounter;
        /// <summary>
        /// Handle for the order-edit loyalty button; null while the button is not registered. The
        /// configuration handler checks this null to avoid adding the button twice.
        /// </summary>
        private IDisposable _loyaltyBtnSubscription;

        public PluginButtonHandler(ILifetimeScope lifetimeScope)
        {
            _operations = lifetimeScope.Resolve<IOperationService>();
            _viewService = lifetimeScope.Resolve<IViewService>();
            _dialogService = lifetimeScope.Resolve<IDialogService>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _logger = lifetimeScope.Resolve<ILogger>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _scope = lifetimeScope;

            // The initial registration follows the configuration as read at construction; later
            // changes go through the subscription below.
            if (!_configurationService.Get().PluginDisabled)
            {
                _loyaltyBtnSubscription = _operations.AddButtonToOrderEditScreen(
                    "Лояльность",
                    OnLoyaltyButton);
            }

            // Null configurations are skipped. A value is acted on only after one second with no
            // newer change, so a quick burst toggles the button at most once. Disabling removes
            // the button only if it is registered, and enabling adds it only if it is absent, so
            // repeated identical values do nothing.
            _configurationService.Changed.WhereNotNull().Throttle(1.Seconds()).Subscribe(conf =>
            {
                if (conf.PluginDisabled && _loyaltyBtnSubscription != null)
                {
                    _loyaltyBtnSubscription?.Dispose();
                    _loyaltyBtnSubscription = null;
                }
                else if (!conf.PluginDisabled && _loyaltyBtnSubscription == null)
                {
                    if (_loyaltyBtnSubscription == null)
                    {
                        _loyaltyBtnSubscription = _operations.AddButtonToOrderEditScreen(
                            "Лояльность",
                            OnLoyaltyButton);
                    }
                }
            }).DisposeWith(_subscription);
            _operations.AddButtonToPluginsMenu("Конфигурация SailPlay", OpenSailPlayConfigurator).DisposeWith(_subscription);
            _operations.AddButtonToPluginsMenu("Тест ExternalData", TestExternalData).DisposeWith(_subscription);
        }
        public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        private void OnLoyaltyButton((IOrder order, IOperationService operationService, IViewManager viewManager) arg)
        {
            // Cancellation raised while a dialog is open is swallowed silently; any other
            // exception is logged.
            try
            {
                // Delivery orders get no dialog at all.
                if (arg.order is IDeliveryOrder)
                {
                    return;
                }

                //Если в настройках включен пропуск начального окна и клиент уже был добавлен, то сразу открываем окно лояльности
                if (_configurationService.Get().SkipActionChoice &&
                    _orderUserService.GetOrderClient(arg.order) != null)
                {
                    _viewService.ShowLoyaltyDialog(arg.viewManager, arg.operationService, arg.order, new WindowOptions { OpenKind = Enums.OpenKind.WithoutActionChoice });
                }
                else
                {
                    _viewService.ShowActionChoiceDialog(arg.viewManager, arg.operationService, arg.order);
                }
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }
        private void OpenSailPlayConfigurator((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
        {
            try
            {
                // Access depends on the view manager's admin check; non-admins get a notification
                // instead of the configurator.
                if (arg.viewManager.CheckAdminPermission())
                {
                    _viewService.ShowSailPlayConfigurator(arg.viewManager);
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка", "Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.", "Назад");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private void TestExternalData((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
        {
            try
            {
                lock (_externalDataTestLock)
                {
                    if (_testOrderId == null)
                    {
                        // The order is pinned only once, so later presses keep using it even after
                        // newer orders are opened. The pick is the order with the latest OpenTime
                        // among those returned here.
                        var orders = _operations.GetOrders(false, false);
                        var lastOrder = orders.OrderByDescending(o => o.OpenTime).FirstOrDefault();

                        if (lastOrder == null)
                        {
                            _dialogService.ShowNotification("Тест ExternalData", "Не найдено ни одного заказа.", "Ок");
                            return;
                        }

                        _testOrderId = lastOrder.Id;
                    }

                    // If the pinned order has disappeared, the whole test state is reset so that
                    // the next press pins a fresh order and starts numbering keys from 1 again.
                    var order = _operations.TryGetOrderById(_testOrderId.Value);

                    if (order == null)
                    {
                        _logger.Warning("[ExternalDataDebug] Зафиксированный заказ {OrderId} не найден. Состояние теста сброшено.", _testOrderId.Value);
                        _testOrderId = null;
                        _testPublicKeyCounter = 0;
                        _testPublicKeys.Clear();
                        _dialogService.ShowNotification("Тест ExternalData", "Зафиксированный заказ не найден. Тест сброшен.", "Ок");
                        return;
                    }

                    // The counter is incremented before the key is built, so the first press
                    // writes debug.external.public1 and the second writes debug.external.public2.
                    _testPublicKeyCounter++;
                    var publicKey = $"debug.external.public{_testPublicKeyCounter}";
                    _testPublicKeys.Add(publicKey);
                    var currentValue = $"public-{_testPublicKeyCounter}-{DateTime.UtcNow:O}";

                    var publicCacheOptions = new ExternalDataCacheOptions
                    {
                        IsPublic = true
                    };

                    _externalDataService.SetOrderExternalData(publicKey, currentValue, order, publicCacheOptions);

                    // The list already contains the key just set, so each press deletes that key
                    // along with all earlier ones. For example, press 3 writes key 3 and then
                    // deletes keys 1, 2 and 3.
                    foreach (var key in _testPublicKeys)
                    {
                        _externalDataService.DeleteOrderExternalData(key, order);
                    }

                    _logger.Information(
                        "[ExternalDataDebug] Нажатие #{PressNum}. Order [{Number}:{Id}], установлен ключ {CurrentKey}, удалены ключи: {Keys}",
                        _testPublicKeyCounter,
                        order.Number,
                        order.Id,
                        publicKey,
                        string.Join(", ", _testPublicKeys));

                    _dialogService.ShowNotification(
                        "Тест ExternalData",
                        $"Нажатие #{_testPublicKeyCounter}\nOrder [{order.Number}:{order.Id}]\nУстановлен: {publicKey}\nУдалены: {string.Join(", ", _testPublicKeys)}",
                        "Ок");
                }
            }
            catch (Exception e)
            {
                // Errors are both logged and shown to the user; the lock has already been released
                // because the exception left the lock block.
                _logger.Error(e, "[ExternalDataDebug] Ошибка теста ExternalData");
                _dialogService.ShowNotification("Тест ExternalData", $"Ошибка: {e.Message}", "Ок");
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
            // The loyalty button is disposed separately because it is not part of the composite.
            _loyaltyBtnSubscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
