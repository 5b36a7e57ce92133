/*
 * Registers a payment type under the key "sp_discount" with the front-office payment API, which
 * then calls back into this processor for each payment step. CollectData is the only callback with
 * logic: it refuses the payment when the payment data context carries no custom data, so the
 * cashier cannot add it by hand and it can only appear with custom data already attached. The
 * charge, return and cancel callbacks all do nothing. CanPaySilently always returns true and
 * OnPreliminaryPaymentEditing always returns false.
 */
using System;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.App.Processors
{
    [Precreation]
    public sealed class DiscountProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Returning null gives this MarshalByRefObject an unlimited remoting lease, so the proxy
        /// the host holds across the domain boundary does not expire between callbacks.
        /// </summary>
        public override object InitializeLifetimeService() => null;
        /// <summary>
        /// PaymentSystemKey returns this value, so changing it changes the key under which the
        /// payment type is registered.
        /// </summary>
        public const string DiscountSystemKey = "sp_discount";
        public const string DiscountSystemName = "Discount (SailPlay)";
        
        public string PaymentSystemKey => DiscountSystemKey;
        public string PaymentSystemName => DiscountSystemName;

        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                // Empty or whitespace-only custom data means the payment was added manually. The
                // exception message tells the cashier this type cannot be added by hand.
                if (string.IsNullOrWhiteSpace(context.GetCustomData()))
                {
                    throw new PaymentActionFailedException("Данный тип оплаты не может быть добавлен вручную.", false);
                }
            }
            catch (PaymentActionFailedException)
            {
                // Rethrown unchanged so the host still sees the rejection; without this clause the
                // general catch below would swallow it.
                throw;
            }
            catch (Exception er)
            {
                // Any other failure, such as GetCustomData throwing, is only logged. The method
                // then returns normally and the payment is not blocked.
                Serilog.Log.Error(er, er.Message);
            }
        }
        
        /// <summary>
        /// Adding a payment needs no extra work, so this callback is empty.
        /// </summary>
        public void OnPaymentAdded(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Deleting a payment needs no cleanup, so this callback is empty.
        /// </summary>
        public void OnPaymentDeleting(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // The order and payment item are left untouched, and false is returned whatever is
            // passed in.
            return false;
        }

        /// <summary>
        /// Like the other cancel and return callbacks below, this contacts no external service and
        /// ignores the sum and transaction id.
        /// </summary>
        public void EmergencyCancelPayment(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
        }

        public void ReturnPayment(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public bool CanPaySilently(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            IPaymentDataContext context)
        {
            // True for any sum, order or context, so this processor never refuses a silent
            // payment.
            return true;
        }

        /// <summary>
        /// Charging does nothing here: the sum is not sent anywhere and no receipt is printed.
        /// </summary>
        public void Pay(
            decimal sum,
            IOrder order,
            IPaymentItem paymentItem,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager)
        {
        }

        /// <summary>
        /// The silent variant is also empty and matches Pay.
        /// </summary>
        public void PaySilently(
            decimal sum,
            IOrder order,
            IPaymentItem paymentItem,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
        }
    }
}
