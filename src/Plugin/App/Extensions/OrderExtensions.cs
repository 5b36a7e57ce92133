using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для <see cref="IOrder"/>.
    /// </summary>
    public static class OrderExtensions
    {
        /// <summary>
        /// Записывает флаг, что заказ был закрыт
        /// </summary>
        public static void SetAsClosing(this IOrder order, ISafeExternalDataService externalDataService)
        {
            // Stores "True". IsClosing compares against exactly this text.
            externalDataService.SafeSetExternalData("IsClosing", true.ToString(), order);
        }

        /// <summary>
        /// Получить данные о том, что заказ был закрыт
        /// </summary>
        public static bool IsClosing(this IOrder order, ISafeExternalDataService externalDataService)
        {
            var data = externalDataService.SafeGetExternalData("IsClosing", order);
            
            // This is an exact, case-sensitive comparison. A missing value or any other text reads
            // as false, and nothing here clears the flag.
            return data == true.ToString();
        }

        /// <summary>
        /// Получает списки всех баллов в привязке к ордерам из <see cref="CartData"/>
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="parentCartData"></param>
        public static Dictionary<Guid, decimal> GetPointToOrders(
            this List<IOrder> orders,
            CartData parentCartData
            )
        {
            // One entry per order. Dictionary.Add throws if two orders in the list share an Id.
            var mainOrderPoints = new Dictionary<Guid, decimal>();
            foreach (var order in orders)
            {
                mainOrderPoints.Add(order.Id, GetPointsCount(order, parentCartData.Positions));
            }

            return mainOrderPoints;
        }

        /// <summary>
        /// Получает с корзины количество накинутых баллов в привязке к ордеру
        /// </summary>
        /// <param name="order"></param>
        /// <param name="cartItems"></param>
        /// <returns></returns>
        private static decimal GetPointsCount(IOrder order, ReadOnlyCollection<PurchaseCartPosition> cartItems)
        {
            // Items that are not product items add nothing, so an order without them yields 0.
            var points = 0m;
            foreach (var item in order.Items)
            {
                // Поиск скидок происходит по сути родительской корзины, так как они применяются на нее.
                points += CollectDiscountsForRootItem(item, cartItems);
            }

            return points;
        }

        /// <summary>
        /// Получить скидки и бонусы для товара.
        /// </summary>
        private static decimal CollectDiscountsForRootItem(
            IOrderRootItem item,
            ReadOnlyCollection<PurchaseCartPosition> positions)
            {
                var points = 0m;
                if (item is IOrderProductItem productItem)
                {
                    points += CheckPointsInSailPlayCart(
                        positions,
                        productItem.GetSailPlayId());

                    // Получить значения SailPlay для модификаторов не представляется возможным, так как они НЕ специфичны для самого заказа.
                    // Точнее при получении значения через Id, оно ВСЕГДА равняется 0(0 - не установлено значение)
                    foreach (var modifier in productItem.AssignedModifiers)
                    {
                        // Each modifier's cart number comes from the modifier together with its
                        // parent product item Id, not from the modifier alone.
                        points += CheckPointsInSailPlayCart(
                            positions,
                            modifier.GetSailPlayId(productItem.Id));
                    }
                }

                return points;
            }

        /// <summary>
        /// Получает баллы из записи корзины SailPlay
        /// </summary>
        /// <param name="positions"></param>
        /// <param name="sailPlayId"></param>
        private static decimal CheckPointsInSailPlayCart(ReadOnlyCollection<PurchaseCartPosition> positions, int sailPlayId)
        {
            // Only the first position with a matching Num counts. If no position matches, the item
            // contributes 0 points.
            var discountInSailPlayCart = positions
                .FirstOrDefault(x => x.Num == sailPlayId)
                ?.DiscountPoints ?? 0;

            return discountInSailPlayCart;
        }

        /// <summary>
        /// Необходимо ли отправлять сделку из доставки с учетом источника
        /// </summary>
        /// <param name="orderHandlingRule"></param>
        /// <param name="deliveryOrder"></param>
        /// <returns></returns>
        private static bool CheckSendDeliveryWithSourceOrder(this OrderHandlingRule orderHandlingRule, IDeliveryOrder deliveryOrder)
        {
            // The origin is matched case-insensitively against the configured source names. A null
            // OriginName never matches.
            return orderHandlingRule.SourcesForSendig
                .Any(item => item.Equals(deliveryOrder.OriginName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Необходимо ли отправлять сделку без указания источника
        /// </summary>
        /// <param name="orderHandlingRule"></param>
        /// <param name="deliveryOrder"></param>
        /// <returns></returns>
        private static bool CheckSendDeliveryWithoutSourceOrder(this OrderHandlingRule orderHandlingRule, IDeliveryOrder deliveryOrder)
        {
            // This rule only covers deliveries whose OriginName is null, empty or whitespace.
            return orderHandlingRule.SendingDeliveryWithoutSource && string.IsNullOrWhiteSpace(deliveryOrder.OriginName);
        }

        /// <summary>
        /// Отправляются ли только заказы в торговом зале
        /// </summary>
        /// <param name="order"></param>
        /// <param name="config"></param>
        public static bool IsUseOrder(this IOrder order, SailPlayPluginConfig config)
        {
            // Delivery orders are also IOrder, so this check must come first. For them
            // SendingHallOrders is ignored, and turning deliveries off overrides both source
            // rules.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (config.OrderHandlingRule.SendingDeliveryOrders == false)
                    return false;

                if (CheckSendDeliveryWithoutSourceOrder(config.OrderHandlingRule, deliveryOrder))
                    return true;

                if (CheckSendDeliveryWithSourceOrder(config.OrderHandlingRule, deliveryOrder))
                    return true;

                return false;
            }

            // Non-delivery orders are decided only by the hall flag.
            return config.OrderHandlingRule.SendingHallOrders;
        }
    }
}
