using Newtonsoft.Json;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Enums;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Windows.Controls;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Работа с типом оплаты "Баллы"
    /// </summary>
    [Precreation]
    public sealed class PointProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Get() is called on every Pay call, not cached in this class.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Used in Pay to send an order to SailPlay and, after a QrNotIssued reply, to delete it
        /// there.
        /// </summary>
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        /// <summary>
        /// Read for the parent order id, and written when the order is marked as sent.
        /// </summary>
        private readonly ISafeExternalDataService _externalDataService;
        /// <summary>
        /// Holds the "current-iiko-screen" entry that CanPaySilently compares against.
        /// </summary>
        private readonly IAppCache _appCache;
        /// <summary>
        /// Injected logger. CollectData writes through the static Serilog Log instead.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Ключ типа оплаты
        /// </summary>
        public const string PointSystemKey = "sp_points";

        /// <summary>
        /// Имя системы оплаты "Имя в списке"
        /// </summary>
        public const string PointSystemName = "Points (SailPlay)";

        /// <summary>
        /// Ключ системы оплаты
        /// </summary>
        public string PaymentSystemKey => PointSystemKey;
        /// <summary>
        /// Имя системы оплаты
        /// iiko трактует его как внешний идентификатор системы оплаты.
        /// </summary>
        public string PaymentSystemName => PointSystemName;
        /// <summary>
        /// Работа с типом оплаты "Баллы"
        /// </summary>
        public PointProcessor(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILoyaltySailPlayService loyaltySailPlayService,
            ISafeExternalDataService externalDataService,
            IAppCache appCache,
            ILogger logger)
        {
            // Stored as given with no null checks, so a missing dependency fails only when first
            // used.
            _configurationService = configurationService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _externalDataService = externalDataService;
            _appCache = appCache;
            _logger = logger;
        }

        /// <inheritdoc />
        public override object InitializeLifetimeService() => null;
        /// <summary>
        /// Method is called when payment type is chosen during payment adding process.
        /// Type is chosen by users from the list of payment types filtered by IPaymentProcessor.CanPaySilently
        /// </summary>
        /// <param name="orderId">Internal order number.</param>
        /// <param name="paymentTypeId">Unique guid of payment type.</param>
        /// <param name="cashier">Cashier who adds payment.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionCancelledException">To cancel adding payment</exception>
        /// <exception cref="CommunicationException">To close screen and send exception log to iikoFront if something went wrong.</exception>
        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            // CollectData only guards against manual selection. It collects nothing and returns
            // normally when custom data is present.
            try
            {
                // Null, empty and whitespace-only custom data are all refused, which is what
                // happens when a cashier picks this type from the list by hand.
                if (string.IsNullOrWhiteSpace(context.GetCustomData()))
                {
                    // The message is shown in iikoFront, and the payment item is not added.
                    throw new PaymentActionFailedException("Данный тип оплаты не может быть добавлен вручную.", false);
                }
            }
            catch (PaymentActionFailedException)
            {
                // Rethrown so iikoFront sees the refusal, because the general catch below would
                // otherwise swallow it.
                throw;
            }
            catch (Exception e)
            {
                // Any other error is only logged. CollectData then returns normally and the
                // payment goes ahead.
                Log.Error(e, e.Message);
            }
        }
        /// <summary>
        /// Method is called after payment item is added to the order when payment was completed successfully.
        /// </summary>
        /// <param name="order">Order which payment item was added to.</param>
        /// <param name="paymentItem">Payment item which payment was completed by.</param>
        /// <param name="cashier">Cashier who was modified payment item.</param>
        /// <param name="operationService"></param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager</param>
        /// <param name="context"></param>
        /// <exception cref="CommunicationException">To close screen and send exception log to iikoFront if something went wrong.</exception>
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
        /// Method is called after payment item is changed and before it is saved to order when payment item was modified successfully.
        /// </summary>
        /// <param name="order">Order which payment item was added to.</param>
        /// <param name="paymentItem">Payment item which was modified.</param>
        /// <param name="cashier">Cashier who was modified payment item.</param>
        /// <param name="operationService"></param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager.</param>
        /// <param name="context"></param>
        /// <returns>
        ///     Returns true if agrees to make any changes by yourself then method OnPaymentAdded will not be invoked by iikoFront. 
        ///     As a general rule method OnPreliminaryPaymentEditing must be used to work payment connected with paymentItem.Sum value 
        ///     change and in OnPaymentAdded there must be no payment activity.
        ///     Return false if have nothing to do and OnPaymentAdded will be invoked by iikoFront.
        /// </returns>
        /// <exception cref="CommunicationException">To close screen and send exception log to iikoFront if something went wrong.</exception>
        public bool OnPreliminaryPaymentEditing(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Returning false means nothing is handled here, so iikoFront calls OnPaymentAdded,
            // which does nothing.
            return false;
        }
        /// <summary>
        /// Method is called to emergency cancel payment.
        /// </summary>
        /// <param name="sum">Payment sume that is to be cancelled.</param>
        /// <param name="orderId">Unique id of order where payment was done.</param>
        /// <param name="paymentTypeId">Unique guid of payment type.</param>
        /// <param name="transactionId">Transaction unique identifier created by iikoFront.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who is doing emergency payment cancellation.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionCancelledException">In case cancelling action was cancelled.</exception>
        /// <exception cref="PaymentActionFailedException">In case cancelling action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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
        /// <summary>
        /// Method is called to emergency cancel payment silently. 
        /// In this case you must not open any screens to display something might be improper with the employee charge back process.
        /// It is very important not to confuse staff adding additional costs. 
        /// </summary>
        /// <param name="sum">Payment sume that is to be cancelled.</param>
        /// <param name="orderId">Unique id of order where payment was done.</param>
        /// <param name="paymentTypeId">Unique guid of payment type.</param>
        /// <param name="transactionId">Transaction unique identifier created by iikoFront.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who is doing emergency payment cancellation.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionFailedException">In case cancelling action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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
        /// <summary>
        /// Method is called to return payment on a past order.
        /// </summary>
        /// <param name="sum">Payment sum that is to be returned.</param>
        /// <param name="orderId">Unique id of order where payment was done.</param>
        /// <param name="paymentTypeId">Unique guid of payment type.</param>
        /// <param name="transactionId">Transaction unique identifier created by iikoFront.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who starts payment return process.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionCancelledException">In case payment return action was cancelled.</exception>
        /// <exception cref="PaymentActionFailedException">In case payment return action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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
        /// <summary>
        /// Method is called to tell iikoFront you are able or not to pay silently(with no any de-facto payment processing only with counting).
        /// </summary>
        /// <param name="sum">Payment sum to check.</param>
        /// <param name="orderId">
        /// Unique id of order where payment was done.
        /// Is null when splitting order by persons (not equal amounts) on OrderPayScreen.
        /// </param>
        /// <param name="paymentTypeId">Unique id of payment type.</param>
        /// <param name="context"></param>
        /// <returns>
        ///     True if you are able to pay silently and payment type is allowed to be chosen.<br/>
        ///     False if you are not able to pay silently and other payment types are allowed to be chosen.
        /// </returns>
        /// <exception cref="CommunicationException">To close screen and send exception log to iikoFront if something went wrong.</exception>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Silent payment is refused only on the order pay screen, judged by the cached screen
            // name. The sum and order id, including a null order id during a split by persons,
            // play no part.
            if (IikoScreenHelper.IsCurrent<IOrderPayScreen>(_appCache))
            {
                // On the pay screen other payment types stay selectable, while this one needs the
                // non-silent path.
                return false;
            }
            // On any other screen, and when no screen name is cached, silent payment is allowed.
            return true;
        }
        /// <summary>
        /// Method is called to pay payment item.
        /// </summary>
        /// <param name="sum">Payment item sum.</param>
        /// <param name="order">Order which payment item was added to.</param>
        /// <param name="paymentItem">Payment item which payment was completed by.</param>
        /// <param name="transactionId">Transaction unique identifier created by iikoFront.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who is doing payment.</param>
        /// <param name="operationService"></param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionCancelledException">In case payment action was cancelled.</exception>
        /// <exception cref="PaymentActionFailedException">In case payment action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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
            // Logged before any check, so every Pay call shows up even when it returns early.
            _logger.Information("Отработал Pay для бонусного типа оплаты в заказе {Num}:{Id}", order.Number, order.Id);

            // A child order returns without contacting SailPlay. Only an order with no parent id
            // is sent from here.
            if (order.GetParentId(_externalDataService).HasValue)
            {
                return;
            }
            // An order excluded by the configuration is accepted without a SailPlay call, so the
            // payment item still succeeds.
            if (!order.IsUseOrder(_configurationService.Get()))
            {
                return;
            }
            // The whole order is sent, and the sum of this payment item is not passed. A null
            // result counts as failure.
            PurchaseResponceContent result =_loyaltySailPlayService.SendOrder(order);
            if (result != null && result.Status == ResponceStatus.Ok)
            {
                // The order is marked as sent only after an Ok response, and Pay then completes
                // normally.
                order.AsSent(_externalDataService, _logger);
                return;
            }
            // On QrNotIssued the order is also deleted in SailPlay before the payment is
            // cancelled. Other failures leave it there as is.
            if (result != null && result.StatusCode == ResponceStatusCode.QrNotIssued)
            {
                _loyaltySailPlayService.DeleteOrder(order);
            }
            // Reached on a null result or any status other than Ok, and cancels the payment item
            // in iikoFront.
            throw new PaymentActionCancelledException("Не удалось списать бонусы в SailPlay.", false);
        }
        /// <summary>
        /// Method is called to return payment on a past order when there is no found corresponding old order.
        /// </summary>
        /// <param name="sum">Payment sum that is to be returned.</param>
        /// <param name="orderId">Unique id of order where payment was done (only order close time is known).</param>
        /// <param name="paymentTypeId">Unique guid of payment type.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who starts payment return process.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager</param>
        /// <exception cref="PaymentActionCancelledException">In case payment return action was cancelled.</exception>
        /// <exception cref="PaymentActionFailedException">In case payment return action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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
        /// Method is called to pay payment item silently. 
        /// In this case you must not open any screens to display something might be improper with the employee charge back process.
        /// It is very important not to confuse staff adding additional costs.
        /// </summary>
        /// <param name="sum">Payment item sum.</param>
        /// <param name="order">Order which payment item was added to.</param>
        /// <param name="paymentItem">Payment item which payment was completed by.</param>
        /// <param name="transactionId">Transaction unique identifier created by iikoFront.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who is doing payment.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionFailedException">In case payment action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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

        /// <summary>
        /// Method is called to return payment on a past order silently.
        /// In this case you must not open any screens to display something might be improper with the employee charge back process.
        /// It is very important not to confuse staff adding additional costs.
        /// </summary>
        /// <param name="sum">Payment sum that is to be returned.</param>
        /// <param name="orderId">Unique id of order where payment was done.</param>
        /// <param name="paymentTypeId">Unique guid of payment type.</param>
        /// <param name="transactionId">Transaction unique identifier created by iikoFront.</param>
        /// <param name="pointOfSale">Point of sale object.</param>
        /// <param name="cashier">Cashier who starts payment return process.</param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="context"></param>
        /// <exception cref="PaymentActionFailedException">In case payment return action has failed.</exception>
        /// <exception cref="CommunicationException">
        /// To close screen and send exception log to iikoFront if something went wrong and error message if it was context`s case.
        /// You can notify user that error occurred and he can restart payment process.
        /// </exception>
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
        /// <summary>
        /// Method is called before payment item is deleted from the order
        /// </summary>
        /// <param name="order">Order which payment item was added to.</param>
        /// <param name="paymentItem">Payment item which was deleted.</param>
        /// <param name="cashier">Cashier who was deleted payment item.</param>
        /// <param name="operationService"></param>
        /// <param name="printService">Service that prints fiscal and non-fiscal receipts.</param>
        /// <param name="viewManager">The View Manager.</param>
        /// <param name="context"></param>
        /// <exception cref="CommunicationException">To close screen and send exception log to iikoFront if something went wrong.</exception>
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
    }
}
