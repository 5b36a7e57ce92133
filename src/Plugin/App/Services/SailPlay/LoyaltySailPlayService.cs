/*
 * Works out and applies loyalty bonus-point payments and discounts for front orders, and sends and
 * deletes the finished purchases in the loyalty program. AddProvisionalPoints stores the points a
 * cashier asks for, clamped to the calc maximum, in the order's external data. GetCalc builds
 * request parameters through GetCalcParameters, calls the purchase client's calc and caches the
 * result for two minutes. AddOrUpdatePayments then reads the stored points, replaces the points
 * payment, recomputes the discount and, for delivery orders, trims the other payments. An order
 * with a parent id is a child of a split, and its requests describe the whole split, using data
 * from the split service. SendOrder posts the purchase once it is complete, and DeleteOrder
 * removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Autofac;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using RestSharp;
using Serilog;
using ILifetimeScope = Autofac.ILifetimeScope;
using ICredentials = Resto.Front.Api.Data.Security.ICredentials;
using OrderStatus = Resto.Front.Api.Data.Orders.OrderStatus;
using PreferenceItem = Plugin.App.Models.SailPlay.PreferenceItem;
using Polly;
using InvalidOperationException = System.InvalidOperationException;
using Plugin.Sdk.DTOs.Sentry;
using Plugin.App.Extensions.SailPlay;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    ///     Сервис для расчета лояльности и обработки данных
    /// </summary>
    public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
    {
        /// <summary>
        /// A constant key under which UpdateAvailablePoints writes the latest calc maximum into the
        /// external data of the order it is given.
        /// </summary>
        private const string AvailablePointsKey = "MaxAvailablePointsForUser";
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly ICredentials _credentials;
        private readonly IPromocodeClient _promocodeClient;
        private readonly IOrderPaymentService _paymentService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IPurchaseClient _purchaseClient;
        private readonly ISailPlayAttributesService _attributesService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        /// <summary>
        /// The scope itself is kept so that AddOrUpdatePayments can resolve a separate
        /// IOperationService for logging the applied discounts.
        /// </summary>
        private readonly ILifetimeScope _scope;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderSplitService _orderSplitService;
        /// <summary>
        /// AddOrUpdatePayments reads this remote configuration to decide whether an order is
        /// processed at all.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        ///     Конструктор
        /// </summary>
        public LoyaltySailPlayService(ILifetimeScope lifetimeScope)
        {
            // Each dependency is resolved once here and held for the lifetime of this service
            // instance.
            _logger = lifetimeScope.Resolve<ILogger>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _credentials = lifetimeScope.Resolve<ICredentials>();
            _promocodeClient = lifetimeScope.Resolve<IPromocodeClient>();
            _paymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _purchaseClient = lifetimeScope.Resolve<IPurchaseClient>();
            _attributesService = lifetimeScope.Resolve<ISailPlayAttributesService>();
            _promocodeService = lifetimeScope.Resolve<IOrderPromocodeService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _externalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
            _orderSplitService = lifetimeScope.Resolve<IOrderSplitService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _scope = lifetimeScope;
        }

        /// <summary>
        ///     Добавляет/обновляет платежи и скидки заказа от программы лояльности
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">Сервис операций</param>
        public void AddOrUpdatePayments(IOrder order, IOperationService operationService)
        {
            // The configuration check comes first, so an excluded order gets no calc request and
            // no order edits.
            if (!order.IsUseOrder(_configurationService.Get()))
            {
                _logger.Information("Обновление скидок для заказа {Num}:{Id} пропущено, т.к. в конфиге отключена обработка заказа.", order.Number, order.Id);
                return;
            }
            else
            {
                _logger.Information("Сработало обновление скидок для заказа {Num}:{Id}.", order.Number, order.Id);
            }

            // GetCalc returns null when the order can no longer be found, or when the calc failed
            // and nothing usable is cached. That case is raised as a TimeoutException, so nothing
            // is edited.
            var calc = GetCalc(order) ?? throw new TimeoutException();
            // The discount before the update is captured only so LogHelper can report the old and
            // new values.
            var oldDiscount = _orderDiscountService.GetSailPlayDiscount(order, calc?.Cart);
            // These are the stored points the cashier asked for, not the calc maximum.
            // AddProvisionalPoints clamps them when it stores them.
            var points = GetProvisionalPoints(order);
            _logger.Information("Sum of points for substitution in receipt: {Points}", points);

            // Order matters. The points payment is replaced first, then the discount is
            // recomputed, and CorrectPayments runs last so it sees both the new points payment and
            // the new discount.
            UpdatePoints(order, points, operationService);
            _orderDiscountService.UpdateDiscount(order, calc?.Cart, operationService);

            LogHelper.LogAppliedDiscounts(_logger, _scope.Resolve<IOperationService>(), _orderDiscountService, _paymentService, order, oldDiscount, points);
            // Only delivery orders have their other payments fitted to the amount left after
            // points.
            if (order is IDeliveryOrder)
            {
                CorrectPayments(order, operationService);
            }
        }

        /// <summary>
        ///     Возвращает доступные бонусы у клиента для заказа в соответствии с определенными правилами
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="forceRequestTimeout">Переопределяет значение таймаута запроса в калькуляцию</param>
        public decimal GetPointsMax(IOrder order, int? forceRequestTimeout = null) =>
            GetCalc(order,
               forceRequestTimeout: forceRequestTimeout)?.Cart?.TotalDiscountPointsMaxForUser ?? 0;
        
        /// <summary>
        ///     Проверяет на то, не вышло ли запрошенное количество бонусов за рамки заданных правил 
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="points">Запрошенное число бонусов</param>
        private decimal CheckMaxPoints(IOrder order, decimal points)
        {
            // The calc is asked with the requested amount. Example: a request of 500 against a
            // maximum of 300 returns 300. When no calc data comes back, the result is 0, so any
            // request is cut to 0.
            var calc = GetCalc(order, points);

            if (calc == null)
            {
                return 0;
            }

            var max = calc.Cart?.TotalDiscountPointsMaxForUser ?? 0;
            return points > max ? max : points;
        }

        /// <summary>
        ///     Добавляет талон для зарегистрированного клиента в ПЛ
        /// </summary>
        /// <param name="points">Запрошенные ко списанию бонусы</param>
        /// <param name="order">Заказ</param>
        public void AddProvisionalPoints(decimal points,
            IOrder order)
        {
            // The key contains the order's full sum. A stored amount therefore stops being found
            // once the sum changes, and GetProvisionalPoints then reads 0.
            var cacheKey = GetProvisionalPointsCacheKey(order);

            _logger.Debug("Начал работу метод добавления намерения списать баллы в заказ {Num}:{Id}, запрос списать: {Points}", order.Number, order.Id, points);
            // A child of a split does not keep its own amount here. The requested points are
            // shared across all children of the split instead.
            var parentOrderId = order.GetParentId(_externalDataService);
            if (parentOrderId.HasValue)
            {
                _logger.Debug("Метод намерения списать был вызван для дочернего заказа. Родительский: {Id}", parentOrderId);
                AddProvisionalPointsToChilds(points, order);
                return;
            }
            
            // Example: a request of 1000 with TotalDiscountPointsMaxForUser 750 stores 750. When
            // the calc returns nothing, the maximum is 0 and 0 is stored.
            var maximumAmount = GetPointsMax(order);
            points = points > maximumAmount ? maximumAmount : points;

            _externalDataService.SafeSetExternalData(cacheKey,
                points.ToString(), order);

            // The clamped amount is also recorded through SetParentProvisionalPoints, next to the
            // key written above.
            order.SetParentProvisionalPoints(points, _externalDataService);
            // This method does not split the order. The result of the split check is only logged.
            var splitCheckResult = _operationService.NeedToSplitOrderBeforePayment(order);
            // The comparison uses the enum's underlying values, so any result code ordered above
            // NO counts as a split being required.
            if (splitCheckResult.CheckSplitRequiredResult > EspResultCode.NO)
            {
                _logger.Debug("Заказ {Id}:{Number} в дальнейшем будет разделен", order.Number, order.Id);
            }
            else
            {
                _logger.Debug("Заказ {Id}:{Number} не будет разделен", order.Number, order.Id);
            }
        }

        /// <summary>
        /// Clamps the request against a calc made with that amount and refreshes the split data
        /// with the clamped points. It then writes each child's share under that child's own
        /// provisional-points key. The shares come from GetPointToOrders over the calc cart.
        /// </summary>
        private void AddProvisionalPointsToChilds(decimal points, IOrder order)
        {
            var maxPoints = CheckMaxPoints(order, points);
            if (points > maxPoints)
            {
                _logger.Fatal("Было запрошено списание больше чем максимально доступно");
                points = maxPoints;
            }

            _orderSplitService.GetSailPlayOrder(order, points);
            var childOrders = order.GetChildOrders(_operationService, _externalDataService);
            var pointsToOrders = childOrders.GetPointToOrders(GetCalc(order, points)?.Cart);
            
            foreach (var subOrder in childOrders)
            {
                // FirstOrDefault on key-value pairs returns a default pair when nothing matches,
                // so a child without a share gets 0 stored.
                var childOrderPoints = pointsToOrders.FirstOrDefault(x => x.Key == subOrder.Id).Value;
                var cacheKey = GetProvisionalPointsCacheKey(subOrder);
                _externalDataService.SafeSetExternalData(cacheKey, childOrderPoints.ToString(), subOrder);
            }
        }
        /// <summary>
        /// Fits the non-points payments to ResultSum minus the points payment. The first non-points
        /// payment is set to that remainder, and every later non-points payment is deleted.
        /// Example: ResultSum 1000 and points 300 give a target of 700. Cash 500 plus card 500
        /// exceeds 700, so cash becomes 700 and card is deleted.
        /// </summary>
        private void CorrectPayments(IOrder order, IOperationService operationService)
        {
            // The order is read again because the earlier steps of AddOrUpdatePayments submitted
            // edits, so the instance passed in may be out of date.
            order = operationService.GetOrderById(order.Id);
            var pointsPaymentId = _paymentService.GetPointPaymentType().Id;
            var pointsSum = order.Payments.FirstOrDefault(item => item.Type.Id == pointsPaymentId)?.Sum ?? 0;
            var discountSum = _orderDiscountService.GetOrderDiscount(order);
            var targetSum = order.ResultSum - pointsSum;
            // There is nothing to correct when there is no discount and no points payment, since a
            // points sum of 0 makes the target equal ResultSum.
            if (discountSum == 0 && (order.ResultSum == targetSum))
            {
                return;
            }

            // This also returns when the other payments already fit within the target. Example: a
            // target of 700 with one cash payment of 700 changes nothing.
            if (order.Payments.Where(x => x.Type.Id != pointsPaymentId).Sum(x => x.Sum) <= targetSum)
            {
                return;
            }

            _logger.Information("В заказе {Id}:{Number} сумма платежей {OldValue} превышает сумму к оплате после установки скидок {NewValue}", order.Id, order.Number,
                order.Payments.Sum(x => x.Sum), targetSum);

            // The order is read once more just before the edit session opens, so the payments
            // iterated below belong to the order being edited.
            order = operationService.GetOrderById(order.Id);
            var session = operationService.CreateEditSession();

            foreach (var payment in order.Payments)
            {
                if (payment.Type.Id == pointsPaymentId)
                {
                    continue;
                }

                // Only the first non-points payment takes the remainder, because targetSum is set
                // to 0 after it. Every later one falls into the delete branch.
                if (targetSum > 0)
                {
                    if (targetSum != payment.Sum)
                    {
                        // An external payment's sum is left unchanged and only a warning is
                        // logged. targetSum is still reset below, so the later payments are
                        // deleted anyway.
                        if (payment.IsExternal)
                        {
                            _logger.WithoutSentry().Warning("Для заказа {Id}:{Number} не удалось поменять сумму платежа {Payment}, т.к. он external",
                                order.Id, order.Number, payment.Type.Name);
                        }
                        else
                        {
                            _logger.Information("Для заказа {Id}:{Number} будет изменена сумма оплаты {Payment} с {OldValue} на {NewValue}",
                                order.Id, order.Number, payment.Type.Name, payment.Sum, targetSum);
                            session.ChangePaymentItemSum(targetSum, null, null, payment, order);
                        }
                    }
                    else
                    {
                        _logger.Information("Для заказа {Id}:{Number} сумма оплаты {Payment} соответствует остатку к сумме оплаты с учетом бонусов {OldValue}",
                            order.Id, order.Number, payment.Type.Name, payment.Sum);
                    }

                    // The reset happens whether or not the sum was changed, so exactly one payment
                    // keeps a positive amount from the target.
                    targetSum = 0;
                }
                else
                {
                    _logger.Information("Для заказа {Id}:{Number} будет удален тип оплаты {Payment} на сумму {OldValue}",
                        order.Id, order.Number, payment.Type.Name, payment.Sum);

                    // External and regular payments need different delete calls on the session.
                    if (payment.IsExternal)
                    {
                        session.DeleteExternalPaymentItem(payment, order);
                    }
                    else
                    {
                        session.DeletePaymentItem(payment, order);
                    }
                }
            }

            // A failed submit is logged and not rethrown, so AddOrUpdatePayments finishes even if
            // the payments still exceed the total.
            try
            {
                operationService.SubmitChanges(session, _credentials);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error("Для заказа {Id}:{Number} не удалось применить изменения типов оплат, ошибка: {ErrorMessage}",
                    order.Id, order.Number, e.Message);
            }
        }

        /// <summary>
        ///     Возвращает намерение списания бонусов для заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        public decimal GetProvisionalPoints(IOrder order)
        {
            // The cache object also serves as the lock. Reading stored points therefore does not
            // interleave with ClearProvisionalPoints or ClearCalcCache on the same instance.
            lock (_appCache)
            {
                var cacheKey = GetProvisionalPointsCacheKey(order);
                var data = _externalDataService.SafeGetExternalData(cacheKey, order);
                
                // Missing or unparsable data gives 0. Both this parse and the ToString used when
                // storing follow the current culture.
                return decimal.TryParse(data, out var value) ? value : 0;
            }
        }

        /// <summary>
        ///     Очищает намерение списать бонусы
        /// </summary>
        /// <param name="order">Заказ</param>
        public void ClearProvisionalPoints(IOrder order)
        {
            lock (_appCache)
            {
                // Clearing writes "0" instead of removing the entry, so GetProvisionalPoints
                // returns 0 either way.
                _externalDataService.SafeSetExternalData(GetProvisionalPointsCacheKey(order),
                    0.ToString(), order);
            }
        }
        #region SailPlay API methods

        /// <summary>
        ///     Возвращает возможные акции для пользователя
        /// </summary>
        public List<PreferenceItem> GetPreference(
            KeyValuePair<UserIdParam, object> userIdParam
        )
        {
            // Returns null unless both the HTTP status is OK and the response status is Ok.
            var responce = _promocodeClient.GetPromocodesForUser(userIdParam);

            if ((responce?.StatusCode.Equals(HttpStatusCode.OK) == true) &&
                (responce != null))
            {
                if (responce.Data.Status.Equals(ResponceStatus.Ok))
                {
                    // Flattens the marketing actions of every promocode into one list. An action
                    // listed under several promocodes appears once per promocode.
                    var marketingActionList = responce.Data.Promocodes
                        .Where(q => q.PossibleMarketingAction.Any())
                        .SelectMany(s => s.PossibleMarketingAction).ToList();

                    // For each promocode, this makes one item per entry of the flat list that the
                    // promocode contains, tagged with that promocode's number. How many items a
                    // shared action yields depends on how the action type compares for equality in
                    // Contains.
                    var preferenceModels = responce.Data.Promocodes
                        .SelectMany(s => marketingActionList
                            .Where(q => s.PossibleMarketingAction.Contains(q))
                            .Select(p => new PreferenceItem
                            {
                                Name = p.Name, Alias = p.Alias, Description = p.Description, Id = p.Id,
                                PromoCode = s.Number
                            })
                        )
                        .ToList();

                    _logger.Information($"GetPreference from {userIdParam.Key} {userIdParam.Value}:\r\n{preferenceModels.ToJson(formatting: Formatting.Indented)}");
                    
                    return preferenceModels;
                }
            }


            return null;
        }

        /// <summary>
        /// Сбрасывает кэш калькуляций
        /// </summary>
        public void ClearCalcCache(IOrder order)
        {
            // Only the key built without explicit points is removed, that is, the one that uses
            // the stored points. Entries cached for explicit amounts remain until their two
            // minutes expire.
            lock (_appCache)
            {
                _appCache?.Remove(GetCalcCacheKey(order));
            }
            _logger.Information("Calc query info for order №{Number} was intentionally cleared from cache", order.Number);
        }
        
        /// <summary>
        ///     Параметры для калькуляции
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="requestedPointsAmount">Экстренно запрошенное количество бонусов для заказа (отличается от того, что содержится в заказе)</param>
        public Dictionary<CalcParam, object> GetCalcParameters(IOrder order, decimal? requestedPointsAmount = null)
        {
            var parentOrderId = order.GetParentId(_externalDataService);
            var calcParameters = new Dictionary<CalcParam, object>();
            // These are the discount sums per order item already applied by the loyalty program,
            // passed into the cart so the calc sees current item prices.
            var discountsByOrderItems = _orderDiscountService.GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId;
            decimal discountPoints;
            
            // For a split child, the request describes the whole split: the aggregated products,
            // the promocodes of every child and the split attributes.
            if (parentOrderId.HasValue)
            {
                var splitOrderData = _orderSplitService.GetSailPlayOrder(order, requestedPointsAmount);
                if (splitOrderData == null)
                {
                    // When split data is unavailable, callers get an empty dictionary with no
                    // user, cart or points.
                    return calcParameters;
                }

                // Only orders whose ids are listed in the split data are used, so a child that is
                // no longer among the current orders is left out.
                var childOrders = _operationService.GetOrders().Where(o => splitOrderData.ChildOrderIds.Contains(o.Id)).ToList();
                calcParameters.Add(CalcParam.Purchase, splitOrderData.Products);
                calcParameters.Add(CalcParam.Codes, childOrders.SelectMany(o => _promocodeService.GetPromocodes(o)).ToArray());
                calcParameters.Add(CalcParam.Attributes, _attributesService.GetSplitOrderAttributes(childOrders, splitOrderData));
            }
            else
            {
                calcParameters.Add(CalcParam.Purchase, order.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), discountsByOrderItems));
                calcParameters.Add(CalcParam.Codes, _promocodeService.GetPromocodes(order).ToArray());
                calcParameters.Add(CalcParam.Attributes, _attributesService.GetOrderAttributes(order, requestedPointsAmount));
            }


            calcParameters.Add(CalcParam.UseBonuses, 1);

            // An explicit amount takes priority. Otherwise the stored amount is used, or the
            // split's DiscountPoints for a child.
            discountPoints = requestedPointsAmount ?? GetCalcPoints(order);

            if (discountPoints >= 0)
            {
                // The cast truncates toward zero. Example: 150.9 points are requested as 150.
                calcParameters.Add(CalcParam.RequestedBonusesAmount, (int) discountPoints);
            }
            else
            {
                // A negative amount is sent as 0 and logged as fatal.
                _logger.Fatal("Значение бонусов было минусовым");
                calcParameters.Add(CalcParam.RequestedBonusesAmount, 0);
            }

            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);
            // A card check-in adds the card and a phone check-in adds the phone. Any other
            // check-in type adds no user identifier.
            var checkinType = order.GetCheckinType(phone, card, _externalDataService, _logger);
            switch (checkinType)
            {
                case CheckInType.Card:
                    calcParameters.Add(CalcParam.Card, card);
                    break;
                case CheckInType.Phone:
                    calcParameters.Add(CalcParam.Phone, phone);
                    break;
            }
            
            return calcParameters;
        }

        /// <summary>
        ///     Возвращает данные калькуляции для заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="points">Запрошенное к списанию количество бонусов (может быть разным для отдельного запроса)</param>
        /// <param name="forceRequestTimeout">Принудительный таймаут для запроса, если null - будет использован дефолтный</param>
        public CalcData GetCalc(IOrder order, decimal? points = null, int? forceRequestTimeout = null)
        {
            // The order is read again by id, and null is returned when it no longer exists.
            order = _operationService.TryGetOrderById(order.Id);
            
            if (order == null)
            {
                return null;
            }

            var key = GetCalcCacheKey(order, points);
            
            // With a forced timeout the cache is bypassed. A request is always sent, a successful
            // result overwrites the cached entry, and a failed one falls back to whatever is
            // already cached under the same key.
            if (forceRequestTimeout != null)
            {
                var calcParameters = GetCalcParameters(order, points);
                var calcResponce = _purchaseClient.Calc(parameters: calcParameters, forceRequestTimeout: forceRequestTimeout);
                var calc = calcResponce.Data;

                // These updates run even when the calc failed. A null cart still reaches
                // SetExpectedDiscount, while UpdateAvailablePoints skips writing when no maximum
                // came back.
                order.SetExpectedDiscount(calc?.Cart, _orderDiscountService, _externalDataService);
                order.UpdateTimeoutAttribute(calcResponce, _externalDataService);
                UpdateAvailablePoints(order, calc);

                if (calc != null && (calc.Status == ResponceStatus.Ok))
                {
                    _appCache.Add(key, calc, TimeSpan.FromMinutes(2));
                    LogCalcData(order, calc, key);
                    return calc;
                }

                _logger.Debug("Calc request for order {OrderNumber}:{OrderId} did not complete within timeout {Timeout}.{ErrCode}", 
                    order.Number, order.Id, forceRequestTimeout, calc?.StatusCode != null ? $" Код ошибки из калка: {calc.StatusCode}" : string.Empty);
                
                calc = _appCache.Get<CalcData>(key);

                if (calc != null)
                {
                    _logger.Information("Calc data for order {OrderNumber}:{OrderId} was taken from cache with key {CacheKey}", order.Number, order.Id, key);
                }
                else
                {
                    _logger.Information("Calc data for order {OrderNumber}:{OrderId} was not found in cache by key {CacheKey}, returning empty result", order.Number, order.Id, key);
                }

                return calc;
            }

            // The normal path uses LazyCache's GetOrAdd, so the request runs only when there is no
            // entry for this key.
            return _appCache.GetOrAdd(key, entry =>
            {
                var calcParameters = GetCalcParameters(order, points);
                var calcResponce = _purchaseClient.Calc(parameters: calcParameters);
                var calc = calcResponce.Data;

                order.SetExpectedDiscount(calc?.Cart, _orderDiscountService, _externalDataService);
                order.UpdateTimeoutAttribute(calcResponce, _externalDataService);
                UpdateAvailablePoints(order, calc);

                if (calc != null && (calc.Status == ResponceStatus.Ok))
                {
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(2);
                    LogCalcData(order, calc, key);
                    return calc;
                }

                _logger.Debug("Calc request for order {OrderNumber}:{OrderId} did not complete.{ErrCode}", order.Number, order.Id, calc?.StatusCode != null 
                    ? $" Код ошибки из калка: {calc.StatusCode}" : string.Empty);
                // A failed result expires immediately, so the null is not kept and the next call
                // sends a new request.
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                return null;
            });
        }

        /// <summary>
        ///     Удаляет закрытый заказ из ПЛ
        /// </summary>
        /// <param name="order">заказ</param>
        public DeletedPurchaseResponceContent DeleteOrder(IOrder order)
        {
            // The purchase is identified by a number derived from the order id and number through
            // GetOrderNum. SendOrder uses the same number for orders that are not split.
            var response = _purchaseClient.DeletePurchase(order.Id.GetOrderNum(order.Number));
            return response?.Data;
        }

        /// <summary>
        ///     Отправляет заказ в ПЛ
        /// </summary>
        /// <param name="order">заказ</param>
        public PurchaseResponceContent SendOrder(IOrder order)
        {
            var parameters = new Dictionary<CreatePurchaseParam, object>();
            KeyValuePair<UserIdParam, object> userIdParam;
            var phone = default(string);
            var card = default(string);
            var discountsByOrderItems = _orderDiscountService.GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId;
            CheckInType checkinType;
            var parentOrderId = order.GetParentId(_externalDataService);

            // For an order that is not split, everything comes from the order itself, read again
            // by id, including the points paid with its points payment.
            if (!parentOrderId.HasValue)
            {
                order = _operationService.TryGetOrderById(order.Id);
                parameters.Add(CreatePurchaseParam.BonusesDiscount, (int) _paymentService.GetPointsCount(order));
                parameters.Add(CreatePurchaseParam.Number, order.Id.GetOrderNum(order.Number));
                parameters.Add(CreatePurchaseParam.Codes, _promocodeService.GetPromocodes(order).ToArray());
                parameters.Add(CreatePurchaseParam.Cart, order.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), discountsByOrderItems));
                parameters.Add(CreatePurchaseParam.Attributes, _attributesService.GetOrderAttributes(order));
                phone = _orderUserService.GetUserPhone(order);
                card = _orderUserService.GetUserCard(order);
                checkinType = order.GetCheckinType(phone, card, _externalDataService, _logger);
            }
            else
            {
                // For a split child, nothing is sent until the split data exists and every child
                // order is closed. Otherwise null is returned.
                var splitOrderData = _orderSplitService.GetSailPlayOrder(order, null);
                if (splitOrderData == null)
                {
                    return null;
                }

                var childOrders =  _operationService.GetOrders().Where(o => splitOrderData.ChildOrderIds.Contains(o.Id)).ToList();
                if (childOrders.Any(o => o.Status != OrderStatus.Closed))
                {
                    return null;
                }

                // Each child's points are truncated before summing. Example: 10.5 and 10.5 give
                // 20, not 21.
                parameters.Add(CreatePurchaseParam.BonusesDiscount, childOrders.Sum(o => (int) _paymentService.GetPointsCount(o)));
                parameters.Add(CreatePurchaseParam.Number, splitOrderData.Number);
                parameters.Add(CreatePurchaseParam.Codes, childOrders.SelectMany(o => _promocodeService.GetPromocodes(o)).ToArray());
                parameters.Add(CreatePurchaseParam.Cart, splitOrderData.Products);
                parameters.Add(CreatePurchaseParam.Attributes, _attributesService.GetSplitOrderAttributes(childOrders, splitOrderData));
                // The customer is taken from the first child of the split.
                phone = _orderUserService.GetUserPhone(childOrders.FirstOrDefault());
                card = _orderUserService.GetUserCard(childOrders.FirstOrDefault());
                checkinType = order.GetCheckinType(phone, card, _externalDataService, _logger);
            }
            
            parameters.Add(CreatePurchaseParam.Email, 1);

            if (checkinType == CheckInType.Card)
            {
                userIdParam = new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card);
            }
            else if (checkinType == CheckInType.Phone)
            {
                userIdParam = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            }
            else
            {
                // Without a card or phone check-in, the user parameter is a default pair with a
                // null value.
                userIdParam = default;
            }

            var responce = _purchaseClient.CreatePurchase(parameters, userIdParam);
            //Только когда удачно
            if (responce == null || responce.Data == null)
            {
                return null;
            }

            // The check-in is cancelled only after a purchase came back, so a failed send leaves
            // it in place.
            if (checkinType == CheckInType.Card)
            {
                _sailPlayUserService.CancelCheckInByCard(card);
            }
            else if (checkinType == CheckInType.Phone)
            {
                _sailPlayUserService.CancelCheckInByPhone(phone);
            }

            return responce.Data;
        }

        /// <summary>
        /// A split child uses the split's DiscountPoints, or 0 when the split data is unavailable.
        /// Any other order uses its stored points.
        /// </summary>
        private decimal GetCalcPoints(IOrder order)
        {
            var parentOrderId = order.GetParentId(_externalDataService);

            return parentOrderId.HasValue
                ? _orderSplitService.GetSailPlayOrder(order)?.DiscountPoints ?? 0
                : GetProvisionalPoints(order);
        }

        /// <summary>
        /// When the cart or its positions are missing, the logged values are null rather than 0.
        /// </summary>
        private void LogCalcData(IOrder order, CalcData calc, string key)
        {
            _logger.Information("Calc data for order {OrderNumber}:{OrderId} was added to cache with key {CacheKey}. Contained:\n" +
                "total_points = {TotalPoints}, total_discount_points_max_for_user = {TotalPointsForUser}\n" +
                "sum of cart: price = {OldPrice}, new_price = {NewPrice}, discount_points = {Discount}", 
                                order.Number, order.Id, key, calc.Cart?.TotalPoints, 
                calc.Cart?.TotalDiscountPointsMaxForUser,
                calc.Cart?.Positions?.Sum(i => i.Price),
                calc.Cart?.Positions?.Sum(i => i.NewPrice),
                calc.Cart?.Positions?.Sum(i => i.DiscountPoints));
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// Removes any existing points payment and then adds one for the new amount when it is
        /// above 0. If the removal fails, the method returns before adding anything.
        /// </summary>
        private void UpdatePoints(IOrder order, decimal points, IOperationService operationService)
        {
            if (_paymentService.GetPointsCount(order) > 0)
            {
                var pointsType = _paymentService.GetPointPaymentType();
                try
                {
                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);
                        // First throws if the payment cannot be found even though the count is
                        // positive. The general catch below logs that case.
                        var payment = order.Payments.First(item => item.Type.Id == pointsType.Id);
                        operationService.DeletePaymentItem(payment, order, _credentials);
                    });
                }
                catch (ConstraintViolationException exception)
                {
                    // Constraint violations are logged without sending them to Sentry, unlike
                    // other failures.
                    _logger.WithoutSentry().Error(exception, "Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, exception.Message);
                    return;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, exception.Message);
                    return;
                }
            }

            if (points > 0)
            {
                try
                {
                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);
                        var session = operationService.CreateEditSession();
                        var pointsPaymentType = _paymentService.GetPointPaymentType();
                        // The points payment is added as an external item with a fresh random
                        // CustomData value, and its sum is set in the same session before
                        // submitting.
                        var externalPaymentItemStub = session.AddPaymentItem(points,
                            new ExternalPaymentItemAdditionalData {CustomData = Guid.NewGuid().ToString()}, pointsPaymentType, order);
                        session.ChangePaymentItemSum(points, 0, points, externalPaymentItemStub, order);
                        try
                        {
                            operationService.SubmitChanges(session, _credentials);
                            _logger.Information("A bonus type has been added to the order in the amount of: {Points}", points);
                        }
                        catch (InvalidOperationException e)
                        {
                            _logger.Information("A bonus type has not been added to the order: {ErMsg}", e.Message);
                        }
                    });
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Failed to add bonus points: {ErrorMessage}", exception.Message);
                }
            }
        }

        /// <summary>
        /// Polly's Retry(3) allows the first attempt plus up to three retries, four runs in all,
        /// and only for EntityModifiedException. After the last retry the exception goes to the
        /// caller's catch.
        /// </summary>
        private void RetryIfEntityModified(Action actionToExecute, int retryCount = 3)
        {
            Policy.Handle<EntityModifiedException>()
                .Retry(retryCount, onRetry: (exception, retryAttempt) =>
                {
                    _logger.Information("Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}", retryAttempt, exception.Message);
                })
                .Execute(actionToExecute);
        }

        private string GetProvisionalPointsCacheKey(IOrder order)
        {
            // Delivery orders use the delivery client's id. Other orders use their first customer
            // id, and that part of the key is empty when there is none.
            order = _operationService.GetOrderById(order.Id);
            if (order is IDeliveryOrder deliveryOrder)
            {
                return $"Provisional points {deliveryOrder.Id} {deliveryOrder.Client?.Id} {deliveryOrder.FullSum}";
            }

            return $"Provisional points {order.Id} {order.CustomerIds?.FirstOrDefault()} {order.FullSum}";
        }

        /// <summary>
        /// The parent id is used when present, so all children of a split share one key root.
        /// Phone, card, full sum, points and promocodes are all part of the key, and a change in
        /// any of them means a new calc request. When points are null the stored amount is used, so
        /// changing it also changes the key.
        /// </summary>
        private string GetCalcCacheKey(IOrder order, decimal? points = null)
        {
            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);
            return $"{nameof(GetCalc)} {order.GetParentId(_externalDataService) ?? order.Id} {phone} {card} {order.FullSum} {points ?? GetCalcPoints(order)} ({string.Join(",", _promocodeService.GetPromocodes(order).ToArray())})";
        }
        
        /// <summary>
        /// Writes only when the calc returned a maximum, so a failed calc leaves the last stored
        /// value unchanged.
        /// </summary>
        private void UpdateAvailablePoints(IOrder order, CalcData calcData)
        {
            if (calcData?.Cart?.TotalDiscountPointsMaxForUser != null)
            {
                _externalDataService.SafeSetExternalData(AvailablePointsKey, calcData.Cart.TotalDiscountPointsMaxForUser.ToString(), order);
            }
        }

        #endregion
    }
}
