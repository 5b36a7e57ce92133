using System;
using System.Linq;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Enums;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Serilog;
using Autofac;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Orders;
using System.Runtime.Remoting;
using System.Reactive;

namespace Plugin.App.Services.IikoFront
{
    /// <summary>
    /// Сервис регистрации заказов доставки от агрегаторов 
    /// </summary>
    public class DeliveryOrderCheckinService : IDeliveryOrderCheckinService
    {
        #region Private fields

        private readonly IOperationService _operationService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly ICredentials _credentials;
        private readonly ILifetimeScope _scope;
        private readonly ILogger _logger;

        #endregion

        public string WriteOffProductRemovalStatusKey => "DeletedWriteOffProduct";
        public string PromocodeProductRemovalStatusKey => "DeletedPromocodeProduct";
        public string WriteOffProductName => "Списать баллы";
        public string PromocodeProductName => "promo:";

        public DeliveryOrderCheckinService(IOperationService operationService, ISafeExternalDataService externalDataService, ISailPlayUserService sailPlayUserService,
            IOrderPromocodeService orderPromocodeService, ICredentials credentials, ILifetimeScope scope, ILogger logger)
        {
            _operationService = operationService;
            _externalDataService = externalDataService;
            _sailPlayUserService = sailPlayUserService;
            _promocodeService = orderPromocodeService;
            _credentials = credentials;
            _scope = scope;
            _logger = logger;
        }

        /// <summary>
        /// Resolved from the lifetime scope on every access rather than taken in the constructor,
        /// so each use asks the container again.
        /// </summary>
        private ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        /// <summary>
        /// Удаление определённого блюда из заказа
        /// </summary>
        /// <param name="productName">Часть имени блюда, по которому производится поиск</param>
        /// <param name="order">Заказ доставки</param>

        public void DeleteProductFromOrder(string productName, IDeliveryOrder order)
        {
            // В данном случае, плагин получает заказ не из уже имеющегося состояния,
            // а посылает запрос на сервер и получает самый свежий заказ решая проблему изменений
            // заказа каждым обработчиком события последовательно.
            order = _operationService.GetDeliveryOrderById(order.Id);

            // Only the first product whose name contains productName is examined. The match is a
            // case-sensitive substring match.
            var orderItem = order.Items.OfType<IOrderProductItem>()
                .FirstOrDefault((x) => x.Product?.Name.Contains(productName) ?? false);

            //блюдо посчитанно со скидкой (еще удалено) ИЛИ в заказе его нет
            if (orderItem is null || orderItem.Deleted)
                return;

            // An item still in Added status can be deleted directly. Any other status needs the
            // printed-item removal below, with a removal type.
            if (orderItem.Status == OrderItemStatus.Added)
            {
                // блюдо без скидки (неупечатанное)
                _operationService.DeleteOrderItem(order, orderItem, _credentials);
                _logger.Information("Для заказа доставки {Num}:{Id} было успешно удалено блюдо {Product}",
                order.Number, order.Id, orderItem.Product.Name);
                return;
            }

            //блюдо со скидкой PC
            var items = order.Items.OfType<IOrderRootItem>().Where(item => (item as IOrderProductItem)?.Product?.Name.Contains(productName) ?? false).ToList();
            //Удаление с причиной
            var removalType = _operationService.GetActiveRemovalTypes().Last(rt => rt.WriteoffType.Equals(WriteoffType.None));
            _operationService.DeletePrintedOrderItems("Удаление блюда для комментария",
                WriteoffOptions.Auto(removalType, null), order, items, _credentials);
            _logger.Information("Для заказа доставки {Num}:{Id} было успешно удалено блюдо {Product}",
               order.Number, order.Id, orderItem.Product.Name);
        }

        /// <summary>
        /// Применяет бонусы и/или промокод из продукта в заказ доставки, если список отсутствует - проверка не производится
        /// </summary>
        /// <param name="order">Заказ доставки</param>
        public void TryApplyLoyaltyToDelivery(IDeliveryOrder order)
        {
            // Set when either the promocode or the write-off was applied, so the payments are
            // updated only once, after both.
            bool shouldBeAdded = false;

            #region Workaround
            //Данный костыль позволяет использовать промокоды, если это настроил администратор, 
            //хоть это и не является полноценным решением.

            string promocode = GetPromocodeFromProduct(order);

            if (!string.IsNullOrEmpty(promocode))
            {
                // SafeGetExternalData returns a string and it is compared with false.ToString(),
                // which is "False". Any other value, including no stored value, means the
                // promocode still has to be applied. ApplyDeliveryPromocode writes "False", so
                // later calls skip it.
                var codeIsApplied = _externalDataService.SafeGetExternalData(PromocodeProductRemovalStatusKey, order) != false.ToString();

                if (codeIsApplied)
                {
                    _logger.Information("В заказе доставки {Num}:{Id} был обнаружен прокод через продукт: {Promo}",
                        order.Number, order.Id, promocode);
                    shouldBeAdded = true;
                    ApplyDeliveryPromocode(order, promocode);
                }
            }

            if (HasWriteoffProduct(order))
            {
                // Same flag rule as the promocode: anything other than "False" means the write-off
                // still has to be applied. ApplyDeliveryWriteOff writes "False" once it has done
                // so.
                var writeOffApplied = _externalDataService.SafeGetExternalData(WriteOffProductRemovalStatusKey, order) != false.ToString();

                if (writeOffApplied)
                {
                    _logger.Information("В заказе доставки {Num}:{Id} было запрошено списание через продукт",
                        order.Number, order.Id);
                    shouldBeAdded = true;
                    ApplyDeliveryWriteOff(order);
                }
            }

            if (shouldBeAdded)
            {
                try
                {
                    // Errors here are logged and not rethrown, so a failed payment update does not
                    // undo the promocode or write-off already applied above.
                    LoyaltyService.AddOrUpdatePayments(order, _operationService);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Не удалось обновить бонусы в заказе доставки {Num}:{Id}, ошибка: {ErMsg}",
                        order.Number, order.Id, e.Message);
                }
            }
            #endregion
        }

        /// <summary>
        /// Применяет списание бонусов к заказу доставки
        /// </summary>
        /// <param name="order">Заказ доставки</param>
        private void ApplyDeliveryWriteOff(IDeliveryOrder order)
        {
            // The client's main phone takes precedence over the card number. With neither, the
            // method returns without setting the flag, so the write-off stays pending.
            string phone = order.Client.Phones?.FirstOrDefault((x) => x.IsMain)?.Value;
            string cardNum = order.Client.CardNumber;

            if (!string.IsNullOrEmpty(phone))
            {
                _sailPlayUserService.GetUserDataByPhone(phone);
            }
            else if (!string.IsNullOrEmpty(cardNum))
            {
                _sailPlayUserService.GetUserData(cardNum);
            }
            else return;

            // В данном случае, плагин получает заказ не из уже имеющегося состояния,
            // а посылает запрос на сервер и получает самый свежий заказ решая проблему изменений
            // заказа каждым обработчиком события последовательно.
            order = _operationService.GetDeliveryOrderById(order.Id);
 
            // Рассчитывает возможные решения к списанию
            decimal pointsToWriteOff = LoyaltyService.GetPointsMax(order);
 
            // Списывает предварительно, путём добавления платежа в заказ
            LoyaltyService.AddProvisionalPoints(pointsToWriteOff, order);
 
            _logger.Information("Для заказа доставки {Num}:{Id} было применено {Points} баллов к списанию",
                order.Number, order.Id, pointsToWriteOff);
 
            // Written only after the points were added. If anything above throws, the flag stays
            // unset, the exception reaches the caller, and the next call tries the write-off
            // again.
            _externalDataService.SafeSetExternalData(WriteOffProductRemovalStatusKey, false.ToString(), order, false);

        }

        private void ApplyDeliveryPromocode(IDeliveryOrder order, string promocode)
        {
            try
            {
                PromocodeStatus status = _promocodeService.CheckPromocode(promocode);

                if (status == PromocodeStatus.Ok)
                {
                    _promocodeService.AddPromocode(order, promocode);
                    UnmarkDeliveryAsPromocodeProblem(order);
                    _logger.Information("Для заказа доставки {Num}:{Id} был применён промокод: {Promocode}",
                        order.Number, order.Id, promocode);
                }
                else if (status == PromocodeStatus.NotFound)
                {
                    MarkDeliveryAsProblem($"Промокод {promocode} не был найден.", order);
                }
                else if (status == PromocodeStatus.NotAvailable)
                {
                    MarkDeliveryAsProblem($"Промокод {promocode} не доступен.", order);
                }
                else
                {
                    MarkDeliveryAsProblem($"Промокод {promocode} не удалось добавить.", order);
                }

                // The flag is written for every status, including NotFound and NotAvailable. A
                // rejected code is therefore not checked again on later calls, and the problem
                // mark stays on the order.
                _externalDataService.SafeSetExternalData(PromocodeProductRemovalStatusKey, false.ToString(), order, false);
            }
            catch (RemotingException)
            {
                //ignore
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, e.Message);
            }
        }

        /// <summary>
        /// Удаляет отметку проблемности заказа доставки 
        /// </summary>
        /// <remarks>Промокод корректный может применяться на доставке, поэтому необходимо убирать проблемность при корректном вводе</remarks>
        /// <param name="order">Заказ доставки</param>
        private void UnmarkDeliveryAsPromocodeProblem(IDeliveryOrder order)
        {
            order = _operationService.GetDeliveryOrderById(order.Id);

            // Only problems whose comment contains "Промокод" are cleared. That matches the texts
            // written by MarkDeliveryAsProblem; problem marks with other reasons are left
            // untouched.
            bool isProblemWithPromocode = order.ProblemComment?.Contains("Промокод") ?? false;

            if (isProblemWithPromocode)
            {
                var session = _operationService.CreateEditSession();
                session.ChangeDeliveryProblemStatus(false, (IDeliveryOrderStub)order);
                session.ChangeDeliveryProblemComment(string.Empty, (IDeliveryOrderStub)order);
                _operationService.SubmitChanges(session, _credentials);
                _logger.Information("С заказа доставки {Num}:{Id} снят статус проблемного т.к. был применён корректный промокод", 
                    order.Number, order.Id);
            }
        }

        /// <summary>
        /// Помечает заказ доставки проблемным
        /// </summary>
        /// <param name="comment">Причина проблемы</param>
        /// <param name="order">Заказ доставки</param>
        private void MarkDeliveryAsProblem(string comment, IDeliveryOrder order)
        {
            // The order is fetched fresh so the edit session works on its current state.
            order = _operationService.GetDeliveryOrderById(order.Id);

            var session = _operationService.CreateEditSession();
            session.ChangeDeliveryProblemStatus(true, (IDeliveryOrderStub)order);
            session.ChangeDeliveryProblemComment(comment, (IDeliveryOrderStub)order);
            _operationService.SubmitChanges(session, _credentials);
        }

        /// <summary>
        /// Проверяет содержит ли заказ блюдо списания бонусов
        /// </summary>
        /// <param name="order">Заказ доставки</param>
        /// <returns>True если заказ содержит блюдо списания бонусов</returns>
        public bool HasWriteoffProduct(IDeliveryOrder order)
        {
            foreach (var item in order.Items)
            {
                if (item is IOrderProductItem productItem && productItem.Product.Name.Contains(WriteOffProductName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Получает промокод из названия блюда заказа, если он есть 
        /// </summary>
        /// <param name="order">Заказ доставки</param>
        public string GetPromocodeFromProduct(IDeliveryOrder order)
        {
            foreach (var item in order.Items)
            {
                if (item is IOrderProductItem productItem && productItem.Product.Name.Contains(PromocodeProductName))
                {
                    // Every occurrence of the marker is removed and the rest is trimmed, e.g.
                    // "promo: SUMMER10" gives "SUMMER10".
                    return productItem.Product.Name.Replace(PromocodeProductName, "").Trim();
                }
            }
            return null;
        }
    }
}
