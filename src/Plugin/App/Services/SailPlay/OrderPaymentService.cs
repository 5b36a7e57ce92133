using System;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Сервис плагина для работы со способами оплаты заказа
    /// </summary>
    public sealed class OrderPaymentService : IOrderPaymentService
    {
        #region Свойства рида

        /// <summary>
        /// Сервис операций iikoFront
        /// </summary>
        private readonly IOperationService _operationService;

        /// <summary>
        /// Логгер
        /// </summary>
        private readonly ILogger _logger;

        #endregion


        #region Конструкторы

        /// <summary>
        /// Конструктор
        /// </summary>
        public OrderPaymentService(IOperationService operationService, ILogger logger)
        {
            _operationService = operationService;
            _logger = logger;
        }

        #endregion


        #region Публичные и внутренние методы

        /// <summary>
        /// Получить количество примененных скидок для доступного способа оплаты
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Количество скидок</returns>
        public decimal GetDiscountCount(IOrder order)
        {
            var paymentType = GetDiscountPaymentType();

            if (paymentType == null) return decimal.Zero;

            // Adds up every payment of this type, e.g. payments of 100 and 50 give 150; an order
            // without such payments gives 0.
            return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
        }

        /// <summary>
        /// Получить способ оплаты скидок
        /// </summary>
        /// <returns>Способ оплаты</returns>
        public IPaymentType GetDiscountPaymentType()
        {
            // If several types share the key, the first one returned wins; duplicates are not
            // treated as an error here, unlike the points lookup.
            return _operationService.GetPaymentTypes().FirstOrDefault(item =>
                    _operationService.GetPaymentSystemKey(item) == "sp_discount");
        }

        /// <summary>
        /// Получить способ оплаты по баллам
        /// </summary>
        /// <returns>Способ оплаты</returns>
        public IPaymentType GetPointPaymentType()
        {
            // Плагин ходит в Front API, чтобы получить тип оплаты SailPlay.
            var paymentType = _operationService.GetPaymentTypes().FirstOrDefault(i =>
                i.Name.Equals("SailPlay", StringComparison.OrdinalIgnoreCase));

            // A type named SailPlay in any letter case takes priority; the key lookup runs only
            // when no such name exists.
            if (paymentType == null)
            {
                try
                {
                    // SingleOrDefault throws InvalidOperationException when more than one type has
                    // this key. That case is caught below and yields null.
                    paymentType = _operationService.GetPaymentTypes().SingleOrDefault(item =>
                        _operationService.GetPaymentSystemKey(item) == "sp_points");
                }
                catch (InvalidOperationException exc)
                {
                    paymentType = null;
                    _logger?.WithoutSentry().Error(exc, "Ошибка получения бонусного типа оплаты. По ключу бонусного типа оплаты настроено более одного платежа в iikoOffice");
                }
            }

            return paymentType;
        }

        /// <summary>
        /// Получить количество примененных бонусов для доступного способа оплаты
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Количество бонусов</returns>
        public decimal GetPointsCount(IOrder order)
        {
            var paymentType = GetPointPaymentType();

            // With no points type configured, the order counts as having zero points paid rather
            // than failing.
            if (paymentType == null) return decimal.Zero;

            return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
        }

        #endregion
    }
}
