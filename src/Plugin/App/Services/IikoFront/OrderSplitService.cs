/*
 * Handles an order being split across cash registers. It removes loyalty point payments from the
 * resulting child orders and stores on each child, in external data, the parent's id, number,
 * provisional points and the ids of all the children. It then puts the parent's provisional points
 * onto the first child. GetSailPlayOrder later reads these values back to build one combined
 * SailPlay order from all the children, and caches it by parent id, total sum and points. Both
 * handlers are subscribed in the constructor; cancelling a bill on a child order only shows a
 * warning dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using Autofac;
using Awesome.Worker;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Wpf.Interfaces;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Helpers;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Serilog;
using Plugin.Sdk.Wpf;
using Resto.Front.Api.Extensions;
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services.IikoFront
{
    /// <summary>
    /// Сервис обработки разделения заказа по кассам и сбора общего заказа SailPlay из дочерних заказов
    /// </summary>
    public class OrderSplitService : IOrderSplitService
    {
        #region Private fields
        private readonly ISafeExternalDataService _externalDataService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly IOperationService _operationService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly IOrderPaymentService _paymentService;
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        private readonly IAppCache _appCache;
        /// <summary>
        /// Holds both event subscriptions made in the constructor.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        #endregion

        /// <summary>
        /// Resolved from the container on every access rather than injected.
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

        public OrderSplitService(ISafeExternalDataService safeExternalDataService,
            ISailPlayBasketService sailPlayBasketService, IOperationService operationService, IOrderDiscountService orderDiscountService,
            IOrderPaymentService paymentService, INotificationService notificationService, ILogger logger, IDialogService dialogService,
            IAppCache appCache)
        {
            _externalDataService = safeExternalDataService;
            _sailPlayBasketService = sailPlayBasketService;
            _operationService = operationService;
            _orderDiscountService = orderDiscountService;
            _paymentService = paymentService;
            _logger = logger;
            _dialogService = dialogService;
            _appCache = appCache;

            notificationService.OrderSplittedByCashRegisters.Subscribe(OrderSplitHandler).DisposeWith(_disposable);
            notificationService.OrderBillCancelled.Subscribe(args => OrderBillCancelledHandler(args)).DisposeWith(_disposable);
        }

        private void OrderBillCancelledHandler((IOrder order, IUser user) args)
        {
            // Если заказ не является дочерним - выходим
            if (args.order.GetParentId(_externalDataService) == null)
                return;

            // Only child orders reach this point; the dialog is informational, and nothing in the
            // order is changed here.
            _dialogService.ShowNotification(
               "Предупреждение",
               "Внесение изменений в заказ может повлиять на корректность передаваемых данных в SailPlay. Это может исказить расчет скидок и баллов.",
               "Продолжить");
        }

        private void OrderSplitHandler((IOrder parentOrder, Guid[] subOrdersIds, IUser user) args)
        {
            try
            {
                var subOrders = new List<IOrder>();

                // Orders are fetched in the same order as the event's ids, so First() further down
                // is the order behind the first id.
                foreach (var id in args.subOrdersIds)
                {
                    subOrders.Add(_operationService.TryGetOrderById(id));
                }

                //Удаляем бонусы у дочерних заказов
                subOrders.ForEach(order =>
                {
                    // Children without a points payment are skipped; the debugger break fires only
                    // when a debugger is attached.
                    if (_paymentService.GetPointsCount(order) <= 0)
                        return;
                    if (Debugger.IsAttached)
                        Debugger.Break();
                    try
                    {
                        // Re-reads the order so the payment is looked up on its current state; the
                        // reassignment only changes the lambda's local, and the list still holds
                        // the earlier snapshot.
                        order = _operationService.GetOrderById(order.Id);

                        var pointsType = _paymentService.GetPointPaymentType();
                        // First throws if no payment of the points type exists; that lands in the
                        // catch below, is logged, and the loop moves on to the next child.
                        var pointsPayment = order.Payments.First(item => item.Type.Id == pointsType.Id);
                        _operationService.DeletePaymentItem(pointsPayment, order, PluginContext.Container.Resolve<ICredentials>());
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, ex.Message);
                    }
                });
                // создаем связь дочерних с родительским и заполняем значения с родительского
                SetParentValuesToChildOrders(subOrders, args.parentOrder);
                // Runs after the linking step, so the first child already carries the parent's
                // provisional points; the whole amount goes to that one child, or 0 if none was
                // stored.
                LoyaltyService.AddProvisionalPoints(subOrders.First().GetParentProvisionalPoints(_externalDataService) ?? 0m, subOrders.First());

                _logger?.Information("[{Method}] Order [{Num}/{Id}] is split to {OrderCount} orders:\r\n{@AbstractOrder}",
                    nameof(OrderSplitHandler), args.parentOrder.Number, args.parentOrder.Id, args.subOrdersIds.Length, subOrders.Select(x => x.Id));
            }
            catch (Exception e)
            {
                // Any failure here is only logged, and children linked before it stay linked.
                _logger?.Error(e, "{0}", e.Message);
            }
        }

        private void SetParentValuesToChildOrders(List<IOrder> subOrders, IOrder parentOrder)
        {
            foreach (var subOrder in subOrders)
            {
                subOrder.SetParentId(parentOrder.Id, _externalDataService);
                subOrder.SetParentNumber(parentOrder.Number, _externalDataService);
                // Each child gets the full id list, itself included, so any one child can find its
                // siblings.
                subOrder.SetChildIds(subOrders.Select(x => x.Id).ToArray(), _externalDataService);

                try
                {
                    // A failure here is logged for that child and does not stop the remaining
                    // children from being linked.
                    subOrder.SetParentProvisionalPoints(parentOrder.GetParentProvisionalPoints(_externalDataService) ?? 0m, _externalDataService);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Не удалось перенести предварительные баллы в заказ {Number}: {ErMsg}", subOrder.Number, ex.Message);
                }
            }
        }

        private decimal GetSummaryProvisionalPoints(List<IOrder> orders, decimal? requestedPointsAmount = null)
        {
            // An explicit amount overrides everything: 500 is returned even if the children hold
            // other amounts.
            if (requestedPointsAmount != null)
                return requestedPointsAmount.Value;

            decimal sum = 0m;

            foreach (var order in orders)
            {
                decimal loyaltyPointsAmount = _paymentService.GetPointsCount(order);

                // A child with a points payment counts that payment, otherwise its provisional
                // points. For example, children with payment 0 and provisional 200, and with
                // payment 150, give 200 + 150 = 350.
                sum += loyaltyPointsAmount == 0m ? LoyaltyService.GetProvisionalPoints(order) : loyaltyPointsAmount;
            }

            return sum;
        }

        /// <summary>
        /// Создание заказа SailPlay для разделенного счета
        /// </summary>
        public SailPlayOrder GetSailPlayOrder(IOrder order, decimal? requestedPointsAmount = null)
        {
            var parentId = order.GetParentId(_externalDataService);

            // Orders that were never split have no parent id and get null.
            if (parentId == null)
                return null;

            var stopwatch = Stopwatch.StartNew();

            var subOrders = order.GetChildOrders(_operationService, _externalDataService);

            decimal sum = subOrders.Sum(x => x.FullSum);

            decimal summaryPoints = GetSummaryProvisionalPoints(subOrders, requestedPointsAmount);

            // The key changes whenever the children's total or points change, so an edit after the
            // split builds a fresh order instead of reusing the cached one.
            string cacheKey = $"SailPlayOrder-{parentId.Value}-{sum}-{summaryPoints}";

            // The factory runs only on a cache miss; on a hit, the children loaded above serve
            // only to form the key.
            return _appCache.GetOrAdd(cacheKey,
                cacheEntry =>
                {
                    try
                    {
                        var products = new Dictionary<int, Clients.SailPlay.Models.Product>();
                        foreach (var subOrder in subOrders)
                        {
                            var discountSumByOrderItemId = _orderDiscountService.GetAppliedSailPlayDiscount(subOrder)?.DiscountSumByOrderItemId;

                            var productsCart = subOrder.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), discountSumByOrderItemId);

                            foreach (var item in productsCart)
                            {
                                // Add throws if two children yield the same key, which sends the
                                // build into the catch below.
                                products.Add(item.Key, item.Value);
                            }
                        }

                        // Falls back to 0 when no parent number was stored.
                        var parentNumber = order.GetParentNumber(_externalDataService) ?? 0;

                        SailPlayOrder sailPlayOrder = new SailPlayOrder
                        {
                            ParentOrderId = subOrders.First().GetParentId(_externalDataService).Value,
                            ChildOrderIds = subOrders.Select(x => x.Id).ToArray(),
                            Products = products,
                            CheckInGuest = order.CustomerIds.FirstOrDefault(),
                            DiscountPoints = summaryPoints,
                            Number = OrderNumSailPlayHelper.GetOrderNum(order.GetParentId(_externalDataService).Value, parentNumber),
                            Attributes = new OrderAttributes()
                            {
                                ChildOrders = string.Join(",", subOrders.Select(o => $"{o.Number}:{o.Id}")),
                                IsOrderSplit = true,
                            },
                        };

                        // A successful result stays cached as long as it is read again within ten
                        // minutes.
                        cacheEntry.SlidingExpiration = 10.Minutes();

                        // The elapsed time includes loading the children before the cache lookup,
                        // and it is only logged on a miss.
                        _logger.Debug($"Вся операция сбора абстрактного родителя: {stopwatch.ElapsedMilliseconds} ms");
                        stopwatch.Stop();

                        _logger.Debug("В кэш по ключу {Key} сохранен абстрактный заказ родитель: {@Order}", 
                            cacheKey, sailPlayOrder);

                        return sailPlayOrder;
                    }
                    catch (Exception e)
                    {
                        _logger.Fatal(e, "Не удалось получить общий заказ из дочерних: {Msg}", e.Message);

                        // Expiring the entry at once keeps the empty fallback order from being
                        // served to later calls with the same key.
                        cacheEntry.AbsoluteExpiration = DateTimeOffset.Now;
                        return new SailPlayOrder();
                    }
                });
        }
    }
}
