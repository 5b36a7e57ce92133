/*
 * Compares the discount and points payment actually present in an order with the requested values,
 * and logs debug details plus warnings on a mismatch. LogAppliedDiscounts first reloads the order
 * by id so the checks see its current state, then hands it to the two private warning methods.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Helpers
{
    /// <summary>
    /// Помогает в разборе логов
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// discount and points are the requested amounts. The passed order is only used for its id.
        /// </summary>
        public static void LogAppliedDiscounts(ILogger logger, IOperationService operationService,
            IOrderDiscountService discountService, IOrderPaymentService paymentService, IOrder order,
            decimal discount, decimal points)
        {

            // Пересоздаем заказ, чтобы не передавать его через весь код.
            order = operationService.GetOrderById(order.Id);

            var orderDiscount = discountService.GetOrderDiscount(order);
            // With no points payment type, Guid.Empty is used, which normally matches no payment,
            // so a positive points value then produces the "not added" warning.
            var pointsPaymentType = paymentService.GetPointPaymentType()?.Id ?? Guid.Empty;

            logger.Debug("Order {OrderNum}:{OrderId} | Bonus payments: {@Payment} | Discount sum: {Discount}",
                order.Number,
                order.Id,
                order.Payments.Where(x => x.Type.Id == pointsPaymentType).Select(x => $"{x.Type.Name} with sum {x.Sum}"),
                orderDiscount);

            LogWarnDiscount(order, logger, orderDiscount, discount);
            LogWarnPoints(order, logger, pointsPaymentType, "points", points);
        }

        private static void LogWarnDiscount(IOrder order, ILogger logger, decimal orderDiscount, decimal sailPlayDiscount)
        {
            // A zero or negative requested discount means there is nothing to check.
            if (sailPlayDiscount <= 0)
                return;

            if (orderDiscount <= 0)
            {
                logger.Warning("Заказ №{Num}. После метода обновления скидки, она фактически не встала в заказ", order.Number);
                return;
            }

            // Может показывать ложное срабатывания, так как производится операция SaveOrder, но данные уже могут немного расходиться
            if (orderDiscount != sailPlayDiscount)
            {
                logger.Warning("Заказ №{Num}. Скидка в заказе, и пришедшая из СП отличаются", order.Number);
                return;
            }
        }

        private static void LogWarnPoints(IOrder order, ILogger logger, Guid paymentTypeId, string paymentName, decimal points)
        {
            // Zero or negative points are not checked.
            if (points <= 0)
                return;

            if (order.Payments.Any(x => x.Type.Id == paymentTypeId))
            {
                // Only the first payment of the type is compared. Two payments of 50 against
                // requested points of 100 therefore warn with 50.
                var paymentSum = order.Payments.First(x => x.Type.Id == paymentTypeId).Sum;

                if (paymentSum == points)
                    return;

                logger.Warning("The actual amount of {DiscountName} [{RealSum}] differs from the requested [{Sum}]",
                    paymentName, paymentSum, points);
            }
            else
            {
                logger.Warning("{DiscountName} payment type was not actually added to the order {Number}:{Id}",
                    paymentName, order.Number, order.Id);
            }
        }
    }
}
