/*
 * Builds the attribute sets sent with loyalty orders: host restaurant and terminal names, open and
 * close times, cashier and waiter, a payment-method label, whether points are written off,
 * external discount totals and flags read from the order's external data. GetOrderAttributes
 * chooses by status, so orders below Closed get the smaller open set and all others the fuller
 * closed set. GetSplitOrderAttributes merges several orders into one set marked as split. The
 * private helpers below are shared by all three paths, and the loyalty service is fetched from the
 * plugin container each time it is used rather than injected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    public sealed class SailPlayAttributesService : ISailPlayAttributesService
    {
        /// <summary>
        /// Copied into PluginVersion of closed and split attribute sets only; the open-order sets
        /// leave PluginVersion unset.
        /// </summary>
        private const string PluginVersion = "0.9.2.1";

        private readonly ILogger _logger;
        private readonly IOrderPaymentService _paymentService;
        private readonly IOrderDiscountService _discountService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly IOperationService _operationService;

        public SailPlayAttributesService(ILogger logger, IOrderPaymentService paymentService, IOrderDiscountService discountService, ISafeExternalDataService externalDataService, IOperationService operationService)
        {
            _logger = logger;
            _paymentService = paymentService;
            _discountService = discountService;
            _operationService = operationService;
            _externalDataService = externalDataService;
        }

        /// <summary>
        /// Resolved from the container on every read; within this class only GetWriteOff reads it,
        /// and only for an open order with no points payment.
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();
		
        /// <summary>
        /// Only the open path receives requestedPointsAmount; a closed order ignores it.
        /// </summary>
        public OrderAttributes GetOrderAttributes(IOrder order, decimal? requestedPointsAmount = null) => order.Status < OrderStatus.Closed
            ? GetOpenOrderAttributes(order, requestedPointsAmount)
            : GetClosedOrderAttributes(order);

        /// <summary>
        /// Host restaurant, terminal group, terminal, version and IsOrderSplit are filled before
        /// the empty check, so an empty collection still yields a set with those fields.
        /// </summary>
        public OrderAttributes GetSplitOrderAttributes(ICollection<IOrder> orders, SailPlayOrder sailPlayOrder)
        {
            var attributes = new OrderAttributes
            {
                RestaurantName = _operationService.GetHostRestaurant().Name,
                TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
                TerminalName = _operationService.GetHostTerminal().Name,
                PluginVersion = PluginVersion,
                DeliveryType = "Common",
                Source = null,
                IsOrderSplit = true,
            };

            if (orders.Count <= 0)
                return attributes;

            _ = orders.Select(o => GetOrderAttributes(o)).ToList();
            // Payments of all orders are pooled, so two orders paid by cash and card give
            // "combined" even though each order alone has one kind.
            attributes.PaymentMethod = PaymentMethod(orders.SelectMany(o => o.Payments));
            attributes.OpenDateTime = orders.Min(o => o.OpenTime);
            // Cashier and waiter come from the first order in enumeration order; if that order has
            // none, the result is null even when a later order has one.
            attributes.CashierId = orders.Select(o => o.Cashier?.Id).FirstOrDefault();
            attributes.CashierName = orders.Select(o => o.Cashier?.Name).FirstOrDefault();
            attributes.WaiterId = orders.Select(o => o.Waiter?.Id).FirstOrDefault();
            attributes.WaiterName = orders.Select(o => o.Waiter?.Name).FirstOrDefault();
            // Statuses sort ascending, so the lowest status among the orders is reported; one open
            // order among closed ones makes the whole split look open.
            attributes.OrderStatus = Enum.GetName(typeof(OrderStatus), orders.Select(o => o.Status).OrderBy(q => q).FirstOrDefault());
            // Each order's number is formatted by the helper and joined with ", ", for example two
            // orders give "A, B".
            attributes.ChildOrders = String.Join(", ", orders.Select(o => OrderNumSailPlayHelper.GetOrderNum(o.Id, o.Number)));
            // Check-in is judged from the first order only.
            attributes.CheckInByHand = GetCheckInByHand(orders.FirstOrDefault());
            var pointsCount = orders.Sum(o => _paymentService.GetPointsCount(o));
			
			if (orders.Any(o => o.Status < OrderStatus.Closed))
			{
				// While any order is open and no points payment exists yet, the planned discount
				// points decide; for example pointsCount 0 and DiscountPoints 50 gives true, while
				// DiscountPoints 0 gives false.
				attributes.WriteOff = pointsCount == decimal.Zero ? sailPlayOrder.DiscountPoints > decimal.Zero : pointsCount > decimal.Zero;
			}
			else
			{
				attributes.WriteOff = pointsCount > decimal.Zero;
			}
			
			// Timeouts are read in order and the last one that has a value wins; with none, the
			// result is null.
			attributes.Timeout = orders.Select(o => o.GetTimeoutAttribute(_externalDataService)).LastOrDefault(attr => attr.HasValue);
			
            // Discount and close-time fields are filled only when every order is closed; otherwise
            // they stay unset.
            if (orders.All(x => x.Status >= OrderStatus.Closed))
            {
                // Summing nullable decimals skips nulls and gives 0 when all are null, so a zero
                // total is turned back into null below.
                var externalDiscount = orders.Sum(GetExternalDiscount);
                var externalDiscountPayment = orders.Sum(GetExternalDiscountPayment);
				// The summed discount of all orders is compared with the expected value read from
				// the first order's external data only.
				attributes.ExpectedDiscountMissing = orders.Sum(o => _discountService.GetOrderDiscount(o)) != orders.FirstOrDefault().GetExceptedDiscount(_externalDataService);
                attributes.ExternalDiscount = externalDiscount == decimal.Zero ? null : externalDiscount;
                attributes.ExternalDiscountPayment = externalDiscountPayment == decimal.Zero ? null : externalDiscountPayment;
                attributes.NotDiscount = orders.Sum(o => _discountService.GetOrderDiscount(o)) == decimal.Zero;
                attributes.CloseDateTime = orders.Max(o => o.CloseTime);
            }

            return attributes;
        }

        private OrderAttributes GetClosedOrderAttributes(IOrder order) => order is IDeliveryOrder deliveryOrder
            ? new OrderAttributes
            {
                PaymentMethod = PaymentMethod(deliveryOrder.Payments),
                DeliveryType = deliveryOrder.OrderType?.OrderServiceType.ToString() ?? "Delivery",
                OpenDateTime = deliveryOrder.OpenTime,
                CloseDateTime = deliveryOrder.CloseTime,
                CashierId = deliveryOrder.Cashier?.Id,
                CashierName = deliveryOrder.Cashier?.Name,
                WaiterId = deliveryOrder.Waiter?.Id,
                WaiterName = deliveryOrder.Waiter?.Name,
                Source = GetSourceValue(deliveryOrder),
                WriteOff = GetWriteOff(order),
                NotDiscount = _discountService.GetOrderDiscount(deliveryOrder) == decimal.Zero,
                ExternalDiscount = GetExternalDiscount(order),
                ExternalDiscountPayment = GetExternalDiscountPayment(order),
                PluginVersion = PluginVersion,
                OrderStatus = Enum.GetName(typeof(OrderStatus), deliveryOrder.Status),
                RestaurantName = _operationService.GetHostRestaurant().Name,
                TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
                TerminalName = _operationService.GetHostTerminal().Name,
                CheckInByHand = GetCheckInByHand(order),
                Timeout = order.GetTimeoutAttribute(_externalDataService),
                ExpectedDiscountMissing = order.GetExceptedDiscountMissingAttribute(_discountService, _externalDataService),
            }
            : new OrderAttributes
            {
                PaymentMethod = PaymentMethod(order.Payments),
                DeliveryType = "Common",
                OpenDateTime = order.OpenTime,
                CloseDateTime = order.CloseTime,
                CashierId = order.Cashier?.Id,
                CashierName = order.Cashier?.Name,
                WaiterId = order.Waiter?.Id,
                WaiterName = order.Waiter?.Name,
                Source = null,
                WriteOff = GetWriteOff(order),
                NotDiscount = _discountService.GetOrderDiscount(order) == decimal.Zero,
                ExternalDiscount = GetExternalDiscount(order),
                ExternalDiscountPayment = GetExternalDiscountPayment(order),
                PluginVersion = PluginVersion,
                OrderStatus = Enum.GetName(typeof(OrderStatus), order.Status),
                RestaurantName = _operationService.GetHostRestaurant().Name,
                TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
                TerminalName = _operationService.GetHostTerminal().Name,
                CheckInByHand = GetCheckInByHand(order),
                Timeout = order.GetTimeoutAttribute(_externalDataService),
                ExpectedDiscountMissing = order.GetExceptedDiscountMissingAttribute(_discountService, _externalDataService),
            };

        /// <summary>
        /// Neither branch sets host names, version, close time or discount fields, and the delivery
        /// branch also leaves PaymentMethod unset. In WriteOff a null requestedPointsAmount
        /// compares unequal to 0, so only an explicit 0 forces false; null defers to GetWriteOff.
        /// </summary>
        private OrderAttributes GetOpenOrderAttributes(IOrder order, decimal? requestedPointsAmount = null) => order is IDeliveryOrder deliveryOrder
            ? new OrderAttributes
            {
                DeliveryType = deliveryOrder.OrderType?.OrderServiceType.ToString() ?? "Delivery",
                OpenDateTime = deliveryOrder.OpenTime,
                CashierId = deliveryOrder.Cashier?.Id,
                CashierName = deliveryOrder.Cashier?.Name,
                WaiterId = deliveryOrder.Waiter?.Id,
                WaiterName = deliveryOrder.Waiter?.Name,
                Source = GetSourceValue(deliveryOrder),
                WriteOff = requestedPointsAmount != 0 && GetWriteOff(order),
                OrderStatus = Enum.GetName(typeof(OrderStatus), deliveryOrder.Status),
                CheckInByHand = GetCheckInByHand(order),
                Timeout = order.GetTimeoutAttribute(_externalDataService),
            }
            : new OrderAttributes
            {
                PaymentMethod = PaymentMethod(order.Payments),
                DeliveryType = "Common",
                OpenDateTime = order.OpenTime,
                CashierId = order.Cashier?.Id,
                CashierName = order.Cashier?.Name,
                WaiterId = order.Waiter?.Id,
                WaiterName = order.Waiter?.Name,
                Source = null,
                WriteOff = requestedPointsAmount != 0 && GetWriteOff(order),
                OrderStatus = Enum.GetName(typeof(OrderStatus), order.Status),
                CheckInByHand = GetCheckInByHand(order),
                Timeout = order.GetTimeoutAttribute(_externalDataService),
            };

        /// <summary>
        /// Points already paid decide first; an open order with none falls back to the loyalty
        /// service's provisional points. Example: open order, 0 paid, 20 provisional gives true; a
        /// closed order with 0 paid gives false without asking the service.
        /// </summary>
        private bool GetWriteOff(IOrder order)
        {
            var pointsCount = _paymentService.GetPointsCount(order);
            if (order.Status < OrderStatus.Closed && pointsCount <= decimal.Zero)
            {
                pointsCount = LoyaltyService.GetProvisionalPoints(order);
            }

            return pointsCount > decimal.Zero;
        }

        /// <summary>
        /// A value stored in the order's external data wins. Otherwise the first customer id is
        /// looked up: a default id or a client that cannot be found gives null, a found client
        /// gives true. This path never yields false.
        /// </summary>
        private bool? GetCheckInByHand(IOrder order)
        {
            var checkInByHand = order.GetCheckInByHand(_externalDataService);
            if (checkInByHand.HasValue)
                return checkInByHand;

            var customerId = order.CustomerIds.FirstOrDefault();
            if (customerId == default)
                return null;

            try
            {
                _ = _operationService.GetClientById(customerId);
            }
            catch (EntityNotFoundException)
            {
                return null;
            }

            return true;
        }

        /// <summary>
        /// Any status other than Closed gives null. Items whose additional data is either of the
        /// two payment-data types are summed, and a zero total also becomes null.
        /// </summary>
        private decimal? GetExternalDiscountPayment(IOrder order)
        {
            if (order.Status != OrderStatus.Closed)
                return null;

            var total = 0m;
            foreach (var item in order.Payments)
            {
                if (item.AdditionalData is IikoCard51PaymentItemAdditionalData)
                {
                    total += item.Sum;
                }

                if (item.AdditionalData is WriteoffPaymentItemAdditionalData)
                {
                    total += item.Sum;
                }
            }
			
			if (total == decimal.Zero)
				return null;

            return total;
        }

        /// <summary>
        /// Sums the applied discounts whose type name differs from the service's own DiscountName,
        /// so only discounts from other sources count. A null AppliedDiscounts list fails the
        /// pattern and gives null, as does a total of exactly 0.
        /// </summary>
        private decimal? GetExternalDiscount(IOrder order) => 
			order.Status != OrderStatus.Closed
            ? null
            : order.AppliedDiscounts?.Where(x => !Equals(x.Discount?.DiscountType?.Name, _discountService.DiscountName)).Sum(x => x.DiscountSum) is decimal discount && discount != 0
            ? discount
            : (decimal?)null;

        /// <summary>
        /// Only delivery orders carry an origin; any exception while reading it is logged and null
        /// is returned.
        /// </summary>
        private string GetSourceValue(IOrder order)
        {
            try
            {
                return order is IDeliveryOrder deliveryOrder ? deliveryOrder?.OriginName : null;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while attempting to determine the value of the Premium attribute: {ErrorMessage}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// The points payment type is removed by id, then the distinct payment kinds of the rest
        /// decide the label. Example: cash plus points gives "cash", cash plus card gives
        /// "combined", and points only gives "none". Any exception is logged and also gives "none".
        /// </summary>
        private string PaymentMethod(IEnumerable<IPaymentItem> payments)
        {
            try
            {
                var pointsPaymentType = _paymentService.GetPointPaymentType();
                var paymentsWithoutPoints = payments.AsQueryable();
                // When no points payment type is configured, every payment is kept.
                if (pointsPaymentType != null)
                    paymentsWithoutPoints = paymentsWithoutPoints.Where(item => item.Type.Id != pointsPaymentType.Id);

                var kinds = paymentsWithoutPoints.Select(item => item.Type.Kind).Distinct().ToList();
                var kindsCount = kinds.Count;
                if (kindsCount == 1)
                {
                    var kind = kinds.First();
                    return kind switch
                    {
                        PaymentTypeKind.Unknown => "unknown",
                        PaymentTypeKind.Cash => "cash",
                        PaymentTypeKind.Card => "card_offline",
                        PaymentTypeKind.Credit => "credit",
                        PaymentTypeKind.Writeoff => "writeoff",
                        PaymentTypeKind.Voucher => "voucher",
                        PaymentTypeKind.External => "external",
                        PaymentTypeKind.SmartSale => "smart_sale",
                        PaymentTypeKind.Sberbank => "sberbank",
                        PaymentTypeKind.Trpos => "trpos",
                        _ => "unknown",
                    };
                }
                else if (kindsCount > 1)
                {
                    return "combined";
                }
                else
                {
                    return "none";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return "none";
            }
        }
    }
}
