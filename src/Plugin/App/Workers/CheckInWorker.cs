/*
 * Polls the front every 10 seconds for open orders that carry a scanned card or phone value in
 * external data, and attaches the matching loyalty user. Elapsed selects orders before the Bill
 * status that do not yet contain the comment product and passes them to
 * TryAddCommentByOrderExternalData. That method looks the value up, then either adds the comment
 * product (when the user is already on the order) or adds the user and deletes the scanned value.
 * The configuration is replaced on every Changed event, and a disabled plugin makes each tick
 * return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Awesome.Worker;
using Awesome.Worker.Base;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;

namespace Plugin.App.Workers
{
    [Precreation]
    public class CheckInWorker : BaseWorker
    {
        /// <summary>
        /// Not readonly, because the Changed subscription replaces it and every tick reads it.
        /// </summary>
        private SailPlayPluginConfig _config;
        private readonly ILifetimeScope _lifetimeScope;
        private readonly ICredentials _credentials;
        private readonly IValidateService _validateService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly IOrderProductCommentService _orderProductCommentService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// The scanned value is read and later deleted under this same key.
        /// </summary>
        private readonly string _checkInScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";

        public CheckInWorker(ILifetimeScope scope)
            : base(nameof(CheckInWorker), 10.Seconds(), scope.Resolve<Serilog.ILogger>())
        {
            _lifetimeScope = scope;
            _credentials = scope.Resolve<ICredentials>();
            _sailPlayBasketService = scope.Resolve<ISailPlayBasketService>();
            _validateService = scope.Resolve<IValidateService>();
            _sailPlayUserService = scope.Resolve<ISailPlayUserService>();
            _orderUserService = scope.Resolve<IOrderUserService>();
            _orderProductCommentService = scope.Resolve<IOrderProductCommentService>();
            _configurationService = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _config = _configurationService.Get();
            _configurationService.Changed.Subscribe(item =>
            {
                _config = item;
            });
            Start();
        }

        /// <summary>
        /// Resolved from the lifetime scope on every access instead of being cached at
        /// construction.
        /// </summary>
        private IOperationService OperationService
        {
            get
            {
                return _lifetimeScope.Resolve<IOperationService>();
            }
        }

        public override void Elapsed()
        {
            try
            {
                if (_config.PluginDisabled)
                    return;

                // Status < Bill keeps orders whose status comes before Bill in the enum. Orders
                // with null Items are dropped, and so are orders already holding a product whose
                // Sku equals the comment product article under the current sending settings.
                var orders = OperationService.GetOrders(false, true)
                    .Where(o => o.Status < OrderStatus.Bill)
                    .Where(o => o.Items != null && !o.Items.GetProducts(_sailPlayBasketService.GetSendingSettings()).Any(p => p.Sku == Constants.CommentProductArtickle))
                    .ToList();

                TryAddCommentByOrderExternalData(orders);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Добавление комментариев к блюдам из внешних данных заказа
        /// В случае обнаружения внешних данных необходимо:
        /// 1. Получить данные пользователя используя номер карты или телефон из внешних данных заказа
        /// 2. Проверить у заказа, что пользователь не добавлен или удалить пользователя в ином случае 
        /// 3. Привязать получены данные после удаления к заказу
        /// 4. Удалить внешние данные
        /// </summary>
        /// <param name="orders">Заказы</param>
        private bool TryAddCommentByOrderExternalData(IEnumerable<IOrder> orders)
        {
            bool result = false;
            try
            {
                // The try wraps the whole loop, so an exception on one order skips every remaining
                // order until the next tick.
                foreach (IOrder order in orders)
                {
                    // Re-read by id so the external data and the user comparison see the latest
                    // order, not the snapshot taken in Elapsed.
                    IOrder currentOrder = OperationService.GetOrderById(order.Id);
                    string scannedValue = OperationService.TryGetOrderExternalDataByKey(currentOrder, _checkInScannedValueKey);
                    UserData userData = null;

                    if (!string.IsNullOrEmpty(scannedValue))
                    {
                        CheckInType type;

                        // The card test runs first, so a value valid as both a card and a phone is
                        // treated as a card. A value matching neither stays on the order
                        // untouched.
                        if (CardValidate(scannedValue))
                        {
                            userData = _sailPlayUserService.GetUserData(scannedValue);
                            type = CheckInType.Card;
                        }
                        else if (PhoneValidate(scannedValue))
                        {
                            userData = _sailPlayUserService.GetUserDataByPhone(scannedValue);
                            type = CheckInType.Phone;
                        }
                        else
                            continue;

                        // A null result or a non-Ok status skips the order and keeps its scanned
                        // value, so the lookup repeats on the next tick.
                        if (userData == null || (userData != null && userData.Status != ResponceStatus.Ok))
                            continue;

                        // Compares with == against the user already on the order, leaving out
                        // failed user ids. On a match only the comment product is added and the
                        // external data stays. Otherwise the user is added with the detected
                        // CheckInType.
                        if (userData == _orderUserService.GetUserData(currentOrder, inlcudeFailedUserId: false))
                            _orderProductCommentService.AddCommentedProductToOrder(OperationService, currentOrder, userData);
                        else
                        {
                            _orderUserService.AddUser(currentOrder, userData, type, OperationService, inlcudeFailedUserId: false);
                            // AddUser changes the order, so it is fetched again before its
                            // external data is deleted with the worker's credentials.
                            currentOrder = OperationService.GetOrderById(currentOrder.Id);
                            OperationService.DeleteOrderExternalData(_checkInScannedValueKey, currentOrder,_credentials);
                        }
                        // Becomes true once any order is handled by either branch.
                        result = true;
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
            return result;
        }

        private bool PhoneValidate(string phoneNumber)
        {
            return _validateService.Phone(phoneNumber);
        }

        private bool CardValidate(string cardNumber)
        {
            return _validateService.Card(cardNumber);
        }
    }
}
