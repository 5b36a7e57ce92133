/*
 * Tracks whether an order's deal was sent, meaning check-in and checkout were done, as a boolean
 * flag in the order's external data. The flag's key is built from the order id. IsSent treats any
 * order with a parent id as already sent, while ShouldSendSplitOrder considers only such orders
 * and returns true until their own flag reads true. MarkAsSentWithSplit either flags one order or,
 * for an order with a parent id, also flags each child listed in its split data. Exceptions in the
 * reading and marking methods are logged and not rethrown.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для отправки сделок в сп (выполнен чек ин+чекаут, или он был пропущен).
    /// </summary>
    public static class OrderSentExtensions
    {
        /// <summary>
        /// Был ли выполнен чекин и чекаут.
        /// </summary>
        public static bool IsSent(this IOrder order, ISafeExternalDataService externalDataService, ILogger logger)
        {
            // Any exception while reading is logged and reported as not sent.
            try
            {
                var valueParent = order.GetParentId(externalDataService);
                // An order with a parent id counts as sent without its own flag being checked.
                if (valueParent.HasValue)
                {
                    return true;
                }

                var value = externalDataService.SafeGetExternalData(GetSentKey(order.Id), order);
                // bool.TryParse is case-insensitive, so it reads the "True" written by
                // true.ToString(). Missing or other text falls through to false.
                if (bool.TryParse(value, out var result))
                {
                    return result;
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Записывает метку, что был выполнен чекин+чекаут.
        /// </summary>
        public static void AsSent(this IOrder order, ISafeExternalDataService externalDataService, ILogger logger)
        {
            // A failure is only logged at Information level and not rethrown, so the caller is not
            // told the mark was lost.
            try
            {
                externalDataService.SafeSetExternalData(GetSentKey(order.Id), true.ToString(), order);
                logger.Information("Заказ {Num}:{Order} помечен как отправленный", order.Number, order.Id);
            }
            catch (Exception ex)
            {
                logger.Information(
                    "Failed to mark order [{OrderNumber}] as sent, the information will be written to the cache. {ErType}: {ErMsg}",
                    order?.Number, ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Записывает метку, что был выполнен чекин+чекаут.
        /// </summary>
        public static void MarkAsSentWithSplit(this IOrder order, ISafeExternalDataService externalDataService, ILogger logger, IOrderSplitService orderService, IOperationService operationService, bool isSplitOrder = false)
        {
            try
            {
                // Without the split flag, only this order's own key is set.
                if (!isSplitOrder)
                {
                    externalDataService.SafeSetExternalData(GetSentKey(order.Id), true.ToString(), order);
                    logger.Information("Заказ {Num}:{Order} помечен как отправленный", order.Number, order.Id);
                    return;
                }

                // Если isSplitOrder true то метод вызывается из блока, где проверяется - является ли заказ сплит-ордером для обновления статусов всех дочерних.
                var valueParent = order.GetParentId(externalDataService);
                // With isSplitOrder true but no parent id, nothing is written at all.
                if (valueParent.HasValue)
                {
                    externalDataService.SafeSetExternalData(GetSentKey(order.Id), true.ToString(), order);
                    var splitData = orderService.GetSailPlayOrder(order);

                    // Children are matched by id against operationService.GetOrders(false), so a
                    // child id missing from that list is skipped without notice.
                    var childrenOrders = operationService
                        .GetOrders(false)
                        .Where(entity => splitData.ChildOrderIds.Contains(entity.Id))
                        .ToList();
                    foreach (var childOrder in childrenOrders)
                    {
                        // Each child is flagged under a key built from its own id, not the
                        // parent's.
                        externalDataService.SafeSetExternalData(GetSentKey(childOrder.Id), true.ToString(), childOrder);
                        logger.Information("Дочерний заказ {Num}:{Order} помечен как отправленный", childOrder.Number, childOrder.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Information(
                    "Failed to mark order [{OrderNumber}] as sent, the information will be written to the cache. {ErType}: {ErMsg}",
                    order?.Number, ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Проверяет должен ли быть чекаут по сплитованному чеку
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="externalDataService"></param>
        /// <returns></returns>
        public static bool ShouldSendSplitOrder(this IOrder entity, ISafeExternalDataService externalDataService)
        {
            var parentValue = entity.GetParentId(externalDataService);
            // Only orders with a parent id are candidates for a split checkout.
            if (!parentValue.HasValue)
            {
                return false;
            }

            var sentKey = GetSentKey(entity.Id);

            var sentValue = externalDataService.SafeGetExternalData(sentKey, entity);
            // Returns true when the flag is missing, unparseable or false, so only a stored true,
            // in any case, stops sending. Example: empty text fails TryParse and gives true.
            return bool.TryParse(sentValue, out var booleanValue) == false || booleanValue == false;
        }

        /// <summary>
        /// Ключ был ли отправлен заказ в СП.
        /// </summary>
        private static string GetSentKey(Guid orderId)
        {
            // The key embeds the order's own Guid, so every order, child orders included, has a
            // distinct flag.
            return $"CheckSent-{orderId}";
        }
    }
}
