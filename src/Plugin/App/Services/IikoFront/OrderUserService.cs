/*
 * Links an iiko front order with a SailPlay loyalty user in both directions. Reading goes from the
 * order's client (the delivery order's own client, or the first customer id resolved through the
 * operation service) to its main phone and card, then to SailPlay user data that is cached
 * briefly. Writing goes from SailPlay data to an iiko client that is found or created, has its
 * name and email synced, and is attached to the order or to every child of a split order; the
 * check-in flags are then stored on the order and SailPlay check-in is started. Public methods
 * take an optional operation service and fall back to the one resolved from the scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Autofac;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Services.IikoFront;

/// <summary>
/// Сервисы для работы с клиентом в заказе
/// </summary>
public sealed class OrderUserService : IOrderUserService
{
    /// <summary>
    /// Логгер для записи логов
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Сервис для кэширования данных об авторизации в сейлплей
    /// </summary>
    private readonly IAppCache _appCache;

    /// <summary>
    /// Сервис для работы с сейлплей
    /// </summary>
    private readonly ISailPlayUserService _userSailPlayService;
    
    /// <summary>
    /// Сервис для работы с коменнтариями заказов
    /// </summary>
    private readonly IOrderProductCommentService _orderProductCommentService;

    /// <summary>
    /// Сервис безопасного хранения данных заказа в iiko
    /// </summary>
    private readonly ISafeExternalDataService _safeExternalDataService;
    
    /// <summary>
    /// Сервис получения данных заказа
    /// </summary>
    private readonly IOrderSplitService _orderService;

    /// <summary>
    /// Kept so that IOperationService can be resolved again on each access through OperationService
    /// instead of being captured once.
    /// </summary>
    private readonly ILifetimeScope _scope;
    /// <summary>
    /// Passed to every iiko call that searches for, creates, edits or attaches clients.
    /// </summary>
    private readonly ICredentials _credentials;

    /// <summary>
    /// Конструктор класса
    /// </summary>
    public OrderUserService(ILifetimeScope lifetimeScope)
    {
        // Every dependency except IOperationService is resolved once here and kept for the
        // service's lifetime.
        _logger = lifetimeScope.Resolve<ILogger>();
        _appCache = lifetimeScope.Resolve<IAppCache>();
        _safeExternalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
        _userSailPlayService = lifetimeScope.Resolve<ISailPlayUserService>();
        _orderProductCommentService = lifetimeScope.Resolve<IOrderProductCommentService>();
        _orderService = lifetimeScope.Resolve<IOrderSplitService>();
        _credentials = lifetimeScope.Resolve<ICredentials>();
        _scope = lifetimeScope;
    }

    /// <summary>
    /// Сервис операций внутри iiko
    /// </summary>
    private IOperationService OperationService => _scope.Resolve<IOperationService>();

    /// <summary>
    /// Получает телефон клиента заказа
    /// </summary>
    public string GetUserPhone(IOrder order)
    {
        // The order is reloaded by id, so the phone reflects the current order state rather than
        // the passed object.
        order = OperationService.TryGetOrderById(order.Id);
        if (order is IDeliveryOrder deliveryOrder)
        {
            // Logged at Fatal level when the client has phones but none is main and all are
            // non-empty; example: a single phone {IsMain=false, "123"} is logged, and the method
            // returns null.
            if ((deliveryOrder.Client?.Phones?.Any() ?? false) && deliveryOrder.Client.Phones.All(x => !x.IsMain && !string.IsNullOrEmpty(x.Value)))
            {
                _logger.Fatal("Засечен случай когда у клиента доставки есть телефоны и ни одного главного: {@Phones}", deliveryOrder.Client?.Phones);
            }

            // Only the main phone is returned; the result is null when the client or its phones
            // are null or no phone is main.
            return deliveryOrder.Client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value;
        }
        
        // Only the first customer id counts; the default Guid means the order has no customer.
        var userId = order.CustomerIds.FirstOrDefault();
        if (userId == default)
        {
            return null;
        }

        var client = OperationService.GetClientById(userId);
        // A missing client or a null phone list both give null.
        if (client?.Phones == null)
        {
            return null;
        }

        if (client.Phones.Any() && client.Phones.All(x => !x.IsMain && !string.IsNullOrEmpty(x.Value)))
        {
            _logger.Fatal("Засечен случай когда у клиента зала есть телефоны и ни одного главного: {@Phones}", client.Phones);
        }

        return client.Phones.FirstOrDefault(item => item.IsMain)?.Value;
    }

    /// <summary>
    /// Получает данные карты клиента
    /// </summary>
    public string GetUserCard(IOrder order)
    {
        // A delivery order's card is read from the passed object without a reload, unlike
        // GetUserPhone, which reloads first.
        if (order is IDeliveryOrder deliveryOrder)
        {
            return deliveryOrder.Client?.CardNumber;
        }

        order = OperationService.TryGetOrderById(order.Id);
        var userId = order.CustomerIds.FirstOrDefault();
        if (userId == default)
        {
            return null;
        }

        return OperationService.GetClientById(userId).CardNumber;
    }

    /// <summary>
    /// Получает данные клиента
    /// </summary>
    public UserData GetUserData(IOrder order, bool forceRefreshCache = false)
    {
        try
        {
            // Phone and card are read on every call, outside the cache, so the key always follows
            // the order's current client.
            var phone = GetUserPhone(order);
            var card = GetUserCard(order);

            // The check-in type is decided from the order's stored data together with the phone
            // and card; only Card and Phone lead to a SailPlay request.
            var checkInType = OrderCheckInTypeExtensions.GetCheckinType(order, phone, card, _safeExternalDataService, _logger);
            // The key depends only on phone and card, so orders whose clients have the same phone
            // and card share one cached entry.
            var cacheKey = $"OrderUserService {phone} {card}";
            return _appCache.GetOrAdd<UserData>(cacheKey, entry =>
            {
                // Expiration is first set to now, so a null result is in effect not kept; only a
                // found user is kept for 120 seconds.
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                if (checkInType == Enums.CheckInType.Card)
                {
                    var userData = _userSailPlayService.GetUserData(card, 10, 1);
                    if (userData != null)
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }
                    return userData;
                }
                if (checkInType == Enums.CheckInType.Phone)
                {
                    var userData = _userSailPlayService.GetUserDataByPhone(phone, 10, 1);
                    if (userData != null)
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }
                    return userData;
                }
                return null;
            });
        }
        catch (Exception e)
        {
            // Any failure, including a SailPlay error, is logged at Information level and turned
            // into null, so callers see it the same way as "no user".
            _logger?.Information(e, e.Message);
            return null;
        }
    }

    /// <summary>
    /// Добавляет клиента к заказу
    /// </summary>
    public void AddUser(IOrder order, UserData userData, Enums.CheckInType checkInType, IOperationService operationService, bool checkInByHand)
    {
        // Flow: find or create the iiko client, sync name and email, add the commented product,
        // attach the guest, store the check-in flags, then start SailPlay check-in.
        _logger.Debug("Сработал метод {FuncName} для заказа {Num}:{Id}", nameof(AddUser), order.Number, order.Id);
        try
        {
            // Falls back to the scope's operation service when the caller passes none.
            if (operationService == null)
            {
                operationService = OperationService;
            }
            // Пользователь в iiko
            var iikoClient = GetIIkoClient(userData, operationService);

            // Заказ в iiko
            order = operationService.TryGetOrderById(order.Id);

            // The name used when first name is empty is "Без имени"; a middle name is appended
            // only after a first name. Example: "Anna" + "P" gives "Anna P", while empty + "P"
            // gives the default.
            var name = "Без имени";
            if (!string.IsNullOrEmpty(userData.FirstName))
            {
                name = userData.FirstName;

                if (!string.IsNullOrEmpty(userData.MiddleName))
                {
                    name = $"{userData.FirstName} {userData.MiddleName}";
                }
            }

            // Пользователь не найден в iiko
            if (iikoClient == null)
            {
                // Была ошибка -> создадим пользователя
                iikoClient = operationService.CreateClient(Guid.NewGuid(), name, userData.Phone == null ? null : new List<PhoneDto>{ new PhoneDto{ IsMain = true, PhoneValue = userData.Phone } }, userData.OriginUserId, DateTime.Now, _credentials);
                // The new client gets a fresh Guid, a single main phone only when SailPlay has
                // one, and OriginUserId as its card number.
                _logger.Debug("Клиент не был найден в iiko, был создан новый клиент {@Client} по данным: имя:{Name}, телефон:{Phone}, карта:{Card}", iikoClient, name, userData.Phone, userData.OriginUserId);
            }
            else
            {
                _logger.Debug("Был найден клиент: {@Client}", iikoClient);
                // -----ПРОВЕРКА НА ИМЯ------
                if (!iikoClient.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // The names are compared ignoring case; after a rename the client is fetched
                    // again so that the email check sees the updated object.
                    operationService.ChangeClientName(name, iikoClient, _credentials);

                    iikoClient = GetIIkoClient(userData, operationService);
                    _logger.Debug("Имя клиента было изменено: {@Client}", iikoClient);
                }
            }


            //-----ПРОВЕРКА НА ПОЧТУ------
            if (!string.IsNullOrEmpty(userData.Email) && iikoClient.Emails.All(x => !x.Value.Equals(userData.Email)))
            {
                // The email is changed only when it is absent from the client's emails (compared
                // case-sensitively); the list is replaced by this one main email. A failure is
                // logged and swallowed, and the client is refetched so that attaching still goes
                // on.
                try
                {
                    // A whitespace-only email passes the outer check but is skipped here.
                    if (!string.IsNullOrWhiteSpace(userData.Email))
                    {
                        operationService.ChangeClientEmails(new List<EmailDto>{new EmailDto{ IsMain = true, EmailValue = userData.Email}}, iikoClient, _credentials);
                        iikoClient = GetIIkoClient(userData, operationService);
                        _logger.Debug("Почта клиента была изменена: {@Client}", iikoClient);
                    }
                }
                catch (Exception e)
                {
                    _logger?.WithoutSentry().Error("Failed to add guest email: {ErrorMessage}", e);
                    iikoClient = GetIIkoClient(userData, operationService);
                }
            }
            
            // The commented product is added before the guest is attached.
            _orderProductCommentService.AddCommentedProductToOrder(operationService, order, userData);

            AddGuestToOrder(order, iikoClient, operationService);
            // The flags are written through the safe external data service onto the order reloaded
            // at the start of this method.
            order.SetCheckInByHand(checkInByHand, _safeExternalDataService, _logger);
            order.SetCheckInType(checkInType, _safeExternalDataService, _logger);
            // Only Card and Phone start SailPlay check-in; card check-in is keyed by OriginUserId,
            // phone check-in by the phone.
            if (checkInType == Enums.CheckInType.Card)
            {
                // Активируем чекИн
                _userSailPlayService.StartCheckInByCard(userData.OriginUserId);
            }
            else if (checkInType == Enums.CheckInType.Phone)
            {
                _userSailPlayService.StartCheckInByPhone(userData.Phone);
            }
        }
        catch (Exception)
        {
            // An error message is shown through the operation service and the exception is
            // rethrown to the caller.
            operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
            throw;
        }
    }

    /// <summary>
    /// Метод для добавления гостя к заказу
    /// </summary>
    private void AddGuestToOrder(IOrder order, IClient client, IOperationService operationService = null)
    {
        try
        {
            if (operationService == null)
            {
                operationService = OperationService;
            }

            // The parent id comes from the order's stored external data; the default value means
            // the order was not split, so no SailPlay order is looked up.
            var parentId = order.GetParentId(_safeExternalDataService);
            var sailPlayOrder = parentId == default ? null : _orderService.GetSailPlayOrder(order);
            // A plain order, or a split order without children, gets the client attached directly.
            if (sailPlayOrder == null || !sailPlayOrder.ChildOrderIds.Any())
            {
                SafeAddClientToOrder(operationService, order, client, _credentials);
                return;
            }

            // The guest is recorded on the split order object before the children are updated.
            sailPlayOrder.CheckInGuest = client.Id;
            // Each child order is fetched, gets the client, and has its parent id written again;
            // in this branch the passed order itself is not attached.
            foreach (var childOrderId in sailPlayOrder?.ChildOrderIds)
            {
                _logger.Debug("Добавление гостя было вызвано для заказов {@ChildOrders}", sailPlayOrder?.ChildOrderIds);
                // Добавляем гостя к заказу
                var childOrder = operationService.GetOrderById(childOrderId);
                SafeAddClientToOrder(operationService, childOrder, client, _credentials);
                childOrder.SetParentId(sailPlayOrder.ParentOrderId, _safeExternalDataService);
            }

            _logger.Debug(
                "Гость [Name: {Name}, Main phone: {Phone}, Card: {Card}] был успешно физически добавлен в заказ {Num}:{Id}",
                client?.Name, client?.Phones?.FirstOrDefault(x => x.IsMain)?.Value, client?.CardNumber, order.Number, order.Id);
        }
        catch (Exception e)
        {
            // Logged without Sentry and rethrown, so AddUser's handler also runs.
            _logger?.WithoutSentry()?.Error(e, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Убирает клиента из заказа
    /// </summary>
    public void DeleteUser(IOrder order, IOperationService operationService)
    {
        // Reading uses the scope's operation service while the removal uses the passed one; only
        // the first customer is removed.
        order = OperationService.TryGetOrderById(order.Id);
        var userId = order.CustomerIds.FirstOrDefault();
        if (userId == default)
        {
            return;
        }
        var user = OperationService.TryGetClientById(userId);
        // The order is reloaded once more right before removal.
        order = OperationService.TryGetOrderById(order.Id);
        operationService.RemoveOrderClient(order, user, _credentials);
    }

    /// <summary>
    /// Returns true when the reloaded order's first customer id is not the default Guid.
    /// </summary>
    public bool OrderHasClient(IOrder order, IOperationService operationService = null)
    {
        if (operationService == null)
        {
            operationService = OperationService;
        }
        order = operationService.TryGetOrderById(order.Id);
        var userId = order.CustomerIds.FirstOrDefault();
        if (userId == default)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Безопасное добавление гостя в заказ
    /// </summary>
    private void SafeAddClientToOrder(IOperationService operationService, IOrder order, IClient client, ICredentials credentials)
    {
        try
        {
            // The order is reloaded through the given service before attaching.
            order = operationService.GetOrderById(order.Id);
            AddClientToOrder(operationService, order, client, credentials);
        }
        catch (EntityAlreadyInUseException)
        {
            // When the order is locked by another edit, the attach is retried inside
            // TryEditCurrentOrder, reloading the order through that edit's own operation service.
            OperationService.TryEditCurrentOrder(args =>
                                                 {
                                                     order = args.os.TryGetOrderById(order.Id);
                                                     AddClientToOrder(args.os, order, client, credentials);
                                                     order = args.os.TryGetOrderById(order.Id);
                                                 });
        }
    }

    /// <summary>
    /// Добавление гостя в заказ
    /// </summary>
    private void AddClientToOrder(IOperationService operationService, IOrder order, IClient client, ICredentials credentials)
    {
        // A false result is only logged as a warning and does not throw.
        if (operationService.AddClientToOrder(order, client, credentials))
        {
            _logger.Information("В заказ {Num}:{Id} был добавлен гость: {@Client}", order.Number, order.Id, client);
        }
        else
        {
            _logger.Warning("В заказ {Num}:{Id} не удалось добавить гостя: {@Client}", order.Number, order.Id, client);
        }
    }

    /// <summary>
    /// Метод получения клиента из заказа выбранного зала ИЛИ из закза работающего в режиме экспресса(Из делевери)
    /// </summary>
    public IClient GetOrderClient(IOrder order, IOperationService operationService = null)
    {
        // A delivery client is returned straight from the passed object without going to the
        // operation service.
        if (order is IDeliveryOrder deliveryOrder)
        {
            return deliveryOrder.Client;
        }

        if (operationService == null)
        {
            operationService = OperationService;
        }
        // A missing order, a null customer list or a default first id each give null.
        order = operationService.TryGetOrderById(order.Id);
        if (order == null)
        {
            return null;
        }

        if (order.CustomerIds == null)
        {
            return null;
        }
        var userId = order.CustomerIds.FirstOrDefault();
        if (userId == default)
        {
            return null;
        }

        return operationService.TryGetClientById(userId);
    }

    /// <summary>
    /// Получает клиента iiko из sailplayUserData
    /// </summary>
    private IClient GetIIkoClient(UserData userData, IOperationService operationService)
    {
        // Without OriginUserId the client is looked up by phone; otherwise an exact card-number
        // search is run and its first match is taken, or null when there is none.
        if (string.IsNullOrWhiteSpace(userData.OriginUserId))
        {
            return operationService.TryGetClientByPhone(userData.Phone, _credentials);
        }

        return operationService
               .SearchClients(userData.OriginUserId, _credentials, Resto.Front.Api.Data.Search.SearchType.ExactMatch, Resto.Front.Api.Data.Search.ClientFields.CardNumber)
               .FirstOrDefault();
    }
}
