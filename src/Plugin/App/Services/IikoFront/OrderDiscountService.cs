/*
 * Keeps a SailPlay flexible-sum discount on a Resto.Front order equal to the sum of a SailPlay
 * cart's position discounts. UpdateDiscount is the entry point. It skips orders at Bill or later
 * unless forced, checks the discount type, and compares the applied SailPlay sum with the cart
 * sum. Only when they differ does it call UpdateDiscountInOrder, which removes the old discount,
 * adds a new one and spreads it over the order's products, compound parts, service items and
 * modifiers by matching each to a cart position number. Because each write changes the order, the
 * order is re-read by id before every write.
 */
using Clients.SailPlay.Models;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Plugin.App.Services.IikoFront
{
    /// <inheritdoc />
    public sealed class OrderDiscountService : IOrderDiscountService
    {
        /// <summary>
        /// Used for discount-type lookups, cashier warnings and bill cancelling, and used in
        /// UpdateDiscount when the caller passes a null operation service.
        /// </summary>
        private readonly IOperationService _operationService;
        /// <summary>
        /// Passed to each order-changing call in this class.
        /// </summary>
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <inheritdoc />
        public string DiscountName => "SailPlayDiscountV8";

        /// <inheritdoc cref="IOrderDiscountService" />
        public OrderDiscountService(
            IOperationService operationService,
            ICredentials credentials,
            ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <summary>
        /// Получить SailPlay скидку
        /// </summary>
        /// <returns>SailPlay скидка</returns>
        public IDiscountType GetDiscountType()
        {
            // Matches the type by DiscountName, ignoring case, and takes the first match if names
            // repeat. If GetDiscountTypes returns null, the ?. makes the result null and the
            // not-found branch runs.
            var discountType = _operationService.GetDiscountTypes()?
                .FirstOrDefault(x => x.Name.Equals(DiscountName, StringComparison.OrdinalIgnoreCase));
            if (discountType is null)
            {
                _operationService.AddWarningMessage("Не удалось найти SailPlay скидку.");
                _logger.WithoutSentry().Error("Скидка {DiscountName} не найдена", DiscountName);
                return null;
            }

            // All four flags are required because the discount is added as a flexible sum and then
            // split selectively per item. Any failing flag warns the cashier and returns null,
            // which makes UpdateDiscount stop.
            if (!discountType.Deleted && discountType.IsActive && discountType.CanApplySelectively && discountType.DiscountByFlexibleSum)
            {
                return discountType;
            }

            _operationService.AddWarningMessage($"Не удалось применить скидку {discountType.Name}, скидка настроена некорректно");
            _logger.WithoutSentry().Error("Скидка {DiscountName}:{DiscountId} настроена неправильно", discountType.Name, discountType.Id);
            return null;
        }

        /// <summary>
        /// Пересчет скидки участника из корзины
        /// </summary>
        /// <param name="order">IikoFront заказ</param>
        /// <param name="cart">Корзина с последними данными</param>
        /// <returns>Скидка</returns>
        public decimal GetSailPlayDiscount(IOrder order, CartData cart)
        {
            // A null cart or a null position list counts as no discount. The order is used only
            // for logging and is not null-checked.
            if (cart is null)
            {
                return decimal.Zero;
            }

            // Проверяем позиции пуст или нет
            if (cart.Positions == null)
            {
                return decimal.Zero;
            }

            // Суммируем скидки позиций корзины
            var positionDiscountAmount = cart.Positions.Sum(i => i.Discount);

            _logger.Information(
                "Estimated discount amount for order {Number}:{Id} for substitution in receipt: {Discount}",
                order.Number,
                order.Id,
                positionDiscountAmount);

            return positionDiscountAmount;
        }

        /// <summary>
        /// Получить размер скидки по заказу
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Размер скидки</returns>
        public decimal GetOrderDiscount(IOrder order)
        {
            var discount = GetAppliedSailPlayDiscount(order);
            // Zero when no SailPlay discount is applied. So an order without one and a cart whose
            // discounts sum to zero compare as equal in UpdateDiscount.
            return discount?.DiscountSum ?? decimal.Zero;
        }

        /// <summary>
        /// Получить примененную SailPlay скидку по заказу
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>SailPlay скидка</returns>
        public IAppliedDiscountItem GetAppliedSailPlayDiscount(IOrder order)
        {
            // Matches on the discount type's name, ignoring case. Null AppliedDiscounts, Discount
            // or DiscountType give null here instead of throwing.
            return order.AppliedDiscounts?
                .FirstOrDefault(x => DiscountName.Equals(x.Discount?.DiscountType?.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Удалить SailPlay скидку
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">IikoFront OperationService</param>
        public void DeleteDiscount(IOrder order, IOperationService operationService)
        {
            try
            {
                // The check uses the passed order instance; if it has no SailPlay discount,
                // nothing is deleted.
                var discountItem = GetAppliedSailPlayDiscount(order)?.Discount;
                if (discountItem is null)
                {
                    return;
                }

                // Re-reads the order so the deletion runs against its current state rather than
                // the snapshot the caller passed in.
                order = operationService.GetOrderById(order.Id);
                operationService.DeleteDiscount(discountItem, order, _credentials);
            }
            catch (Exception error)
            {
                // Errors are only logged, so callers must check the order again afterwards, as
                // UpdateDiscountInOrder does.
                _logger.WithoutSentry().Error(
                    error, "Не удалось удалить скидки из заказа {Num}:{Id}: {ErMsg}", order.Number, order.Id, error.Message);
            }
        }

        /// <summary>
        /// Обновить скидку
        /// </summary>
        /// <param name="order">IikoFront заказ</param>
        /// <param name="cartData">Данные корзины SailPlay</param>
        /// <param name="operationService">IikoFront OperationService</param>
        /// <param name="forceUpdateForBill">Принудительное обновление скидки в заказ со статусом BILL (пречек)</param>
        public void UpdateDiscount(IOrder order, CartData cartData, IOperationService operationService, bool forceUpdateForBill = false)
        {
            operationService ??= _operationService;

            // Relies on the enum order of OrderStatus: Bill and every later status are skipped
            // unless forceUpdateForBill is set.
            if (!forceUpdateForBill && order.Status >= OrderStatus.Bill)
            {
                _logger.Debug("Заказ был в пречеке, операция обновления скидок пропущена");
                return;
            }

            if (cartData is null)
            {
                return;
            }

            // Validation happens before any comparison, so a misconfigured type leaves the order
            // untouched.
            var discountType = GetDiscountType();
            if (discountType is null)
            {
                _logger.Debug("Не удалось получить скидочный тип оплаты, установка скидки пропущена");
                return;
            }

            var orderDiscount = GetOrderDiscount(order);
            var discount = GetSailPlayDiscount(order, cartData);

            // Если скидка совпадает - выходим
            if (orderDiscount == discount)
            {
                _logger.Debug("Текущая скидка {CurrentDiscount} совпадает с переданной для установки {Discount}, установка скидки пропущена", orderDiscount, discount);
                return;
            }

            // Only an order exactly in Bill is reopened. A forced call on a later status falls
            // through to the plain update in the else branch.
            if (forceUpdateForBill && order.Status == OrderStatus.Bill)
            {
                order = operationService.GetOrderById(order.Id);

                try
                {
                    // Cancels the bill through the injected service, not the passed one, so the
                    // discount can be changed and a new bill printed afterwards.
                    _operationService.CancelBill(order, _credentials);
                }
                catch (Exception error) when (error is EntityAlreadyInUseException || error is InvalidOperationException)
                {
                    // Only these two exception types trigger this path; any other exception
                    // escapes this method. Cancel, update and print then run in the callback
                    // against its own order and operations, and the method returns without running
                    // the steps below.
                    _operationService.TryEditCurrentOrder((args) =>
                    {
                        args.Operations.CancelBill(args.Order, _credentials);
                        UpdateDiscountInOrder(args.Order, discount, discountType, cartData, args.Operations);
                        args.Operations.PrintBillCheque(args.Order, _credentials);
                    });
                    return;
                }

                UpdateDiscountInOrder(order, discount, discountType, cartData, operationService);
                // Re-read after the discount change so the reprinted bill reflects the new sum.
                order = operationService.GetOrderById(order.Id);
                operationService.PrintBillCheque(order, _credentials);
            }
            else
            {
                // Orders before Bill, and forced calls on statuses after Bill, get the discount
                // updated without touching the bill.
                UpdateDiscountInOrder(order, discount, discountType, cartData, operationService);
            }
        }

        /// <summary>
        /// Обновить скидку в заказе
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="discount">Скидка</param>
        /// <param name="discountType">Тип скидки SailPlay</param>
        /// <param name="cartData">Данные корзины SailPlay</param>
        /// <param name="operationService">IikoFront OperationService</param>
        private void UpdateDiscountInOrder(IOrder order, decimal discount, IDiscountType discountType, CartData cartData, IOperationService operationService)
        {
            // Устанавливаем скидку в заказ

            try
            {
                // The old SailPlay discount is removed first. DeleteDiscount swallows its errors,
                // so a fresh copy of the order is checked. If the discount is still there, the
                // method stops rather than add a second one.
                if (GetAppliedSailPlayDiscount(order) != null)
                {
                    DeleteDiscount(order, operationService);
                    if (GetAppliedSailPlayDiscount(operationService.GetOrderById(order.Id)) != null)
                    {
                        return;
                    }

                    _logger.Debug("Из заказа была удалена установленная ранее скидка");
                }

                // A zero or negative cart sum leaves the order with no SailPlay discount after the
                // removal above.
                if (discount <= decimal.Zero)
                {
                    _logger.Debug("Переданная скидка - {Discount}, установка скидки пропущена", discount);
                    return;
                }

                order = operationService.GetOrderById(order.Id);
                operationService.AddFlexibleSumDiscount(discount, discountType, order, _credentials);
                _logger.Information(
                    "Для заказа {Num}:{Id} была применена скидка в размере {Discount}",
                    order.Number,
                    order.Id,
                    discount);
            }
            catch (Exception error)
            {
                // Returning here skips the per-item split, since no new discount was added.
                _logger.WithoutSentry().Error(
                    error, "При установке скидки в заказ {Num}:{Id} произошла ошибка: {ErMsg}", order.Number, order.Id, error.Message);
                return;
            }

            // Распределяем скидку по позициям

            try
            {
                // Builds per-item amounts from the cart positions. Items whose matched discount is
                // zero are left out.
                var itemsDiscounts = GetItemsDiscounts(order, cartData.Positions);

                // A mismatch is only logged, and the uneven split is still applied below. For
                // example, a total of 15 with cart discounts matched for only 10 logs 15 against
                // 10. This happens when a discounted cart position has no matching order item.
                if (itemsDiscounts.Sum(x => x.Discount) != discount)
                {
                    _logger.WithoutSentry().Error(
                        "Не удалось корректно распределить скидку по позициям для заказа {Num}:{Id}, " +
                        "общая скидка: {Discount} скидка распределенная по позициям: {ItemsDiscount}",
                        order.Number,
                        order.Id,
                        discount,
                        itemsDiscounts.Sum(x => x.Discount));
                }

                order = operationService.GetOrderById(order.Id);
                operationService.ChangeSelectiveDiscount(itemsDiscounts, order, discountType, _credentials);
                _logger.Information(
                    "Для заказа {Num}:{Id} скидка в размере {Discount} была успешно разбита по позициям",
                    order.Number,
                    order.Id,
                    discount);
            }
            catch (Exception error)
            {
                _logger.WithoutSentry().Error(
                    error, "При размазывании скидки по продуктам в заказе {Num}:{Id} произошла ошибка: {ErMsg}", order.Number, order.Id, error.Message);
            }
        }

        /// <summary>
        /// Проверить есть ли sailPlayId в корзине и вернуть Discount по нему
        /// </summary>
        /// <param name="positions">Позиции корзины</param>
        /// <param name="sailPlayId">Sail Play id</param>
        /// <param name="errorItemIds">Не найденные позиции</param>
        /// <returns>Скидка</returns>
        private decimal CheckDiscountInSailPlayCart(
            ReadOnlyCollection<PurchaseCartPosition> positions,
            int sailPlayId,
            ref List<string> errorItemIds)
        {
            // Takes the first cart position whose Num equals the id. A positive discount is
            // returned. A zero or negative one gives 0 without error. When no position matches, or
            // its discount is null, the id is recorded as missing and 0 is returned.
            var discount = positions.FirstOrDefault(x => x.Num == sailPlayId)?.Discount;
            if (discount.HasValue)
            {
                if (discount.Value > 0)
                {
                    return discount.Value;
                }
            }
            else
            {
                errorItemIds.Add(sailPlayId.ToString());
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Получить скидки для позиций в заказе
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="positions">Позиции корзины</param>
        /// <returns>Позиции и их скидка</returns>
        private List<(Guid ItemId, decimal Discount)> GetItemsDiscounts(IOrder order, ReadOnlyCollection<PurchaseCartPosition> positions)
        {
            // Filled in order-item order by the Collect methods through the ref parameters.
            var orderDiscounts = new List<(Guid ItemId, decimal Discount)>();

            foreach (var item in order.Items)
            {
                CollectDiscountsForRootItem(item, positions, ref orderDiscounts);
            }

            return orderDiscounts;
        }

        /// <summary>
        /// Собрать скидки для корневого элемента заказа
        /// </summary>
        /// <param name="item">Элемент заказа</param>
        /// <param name="positions">Позиции корзины</param>
        /// <param name="orderDiscounts">Скидки позиций заказа</param>
        private void CollectDiscountsForRootItem(
            IOrderRootItem item,
            ReadOnlyCollection<PurchaseCartPosition> positions,
            ref List<(Guid ItemId, decimal Discount)> orderDiscounts)
        {
            // A new list for each root item, so each root item writes its own missing-id log line.
            var errorItemIds = new List<string>();

            switch (item)
            {
                // Products contribute their own discount plus those of their assigned modifiers.
                case IOrderProductItem productItem:
                    CollectDiscountsForProductItem(productItem, positions, ref orderDiscounts, ref errorItemIds);
                    break;

                // Compound items contribute only through their components and common modifiers,
                // never under the compound's own Id.
                case IOrderCompoundItem compoundItem:
                    CollectDiscountsForCompoundItem(compoundItem, positions, ref orderDiscounts, ref errorItemIds);
                    break;

                // Service items have no modifiers to walk.
                case IOrderServiceItem serviceItem:
                    var serviceItemDiscount = CheckDiscountInSailPlayCart(positions, serviceItem.GetSailPlayId(), ref errorItemIds);
                    if (serviceItemDiscount > 0)
                    {
                        orderDiscounts.Add(new (serviceItem.Id, serviceItemDiscount));
                    }

                    break;

                default:
                    // Item kinds not handled above get no discount share and are only logged.
                    _logger.Fatal("Найден новый наследник IOrderRootItem: {ItemId}", item.Id);
                    break;
            }

            if (errorItemIds.Any())
            {
                _logger.WithoutSentry().Error("В корзине Calc не было следующих SailPlay Id: {@ItemIds}", string.Join(", ", errorItemIds));
            }
        }

        /// <summary>
        /// Собрать скидки для продукта
        /// </summary>
        /// <param name="productItem">Продукт</param>
        /// <param name="positions">Позиции корзины</param>
        /// <param name="orderDiscounts">Скидки позиций заказа</param>
        /// <param name="errorItemIds">Не найденные позиции</param>
        private void CollectDiscountsForProductItem(
            IOrderProductItem productItem,
            ReadOnlyCollection<PurchaseCartPosition> positions,
            ref List<(Guid ItemId, decimal Discount)> orderDiscounts,
            ref List<string> errorItemIds)
        {
            var productItemDiscount = CheckDiscountInSailPlayCart(positions, productItem.GetSailPlayId(), ref errorItemIds);
            if (productItemDiscount > 0)
            {
                orderDiscounts.Add(new (productItem.Id, productItemDiscount));
            }

            // Modifiers are looked up with the product's Id as parent. Each matched amount is
            // recorded under the modifier's own Id.
            CollectDiscountsForModifierItems(productItem.AssignedModifiers, productItem.Id, positions, ref orderDiscounts, ref errorItemIds);
        }

        /// <summary>
        /// Собрать скидки для комплекса
        /// </summary>
        /// <param name="compoundItem">Комплекс</param>
        /// <param name="positions">Позиции корзины</param>
        /// <param name="orderDiscounts">Скидки позиций заказа</param>
        /// <param name="errorItemIds">Не найденные позиции</param>
        private void CollectDiscountsForCompoundItem(
            IOrderCompoundItem compoundItem,
            ReadOnlyCollection<PurchaseCartPosition> positions,
            ref List<(Guid ItemId, decimal Discount)> orderDiscounts,
            ref List<string> errorItemIds)
        {
            // The primary component is always processed. The secondary component is processed only
            // if present, then the common modifiers. All use the compound's Id as the parent.
            CollectDiscountsForItemComponent(compoundItem.PrimaryComponent, compoundItem.Id, positions, ref orderDiscounts, ref errorItemIds);

            if (compoundItem.SecondaryComponent != null)
            {
                CollectDiscountsForItemComponent(compoundItem.SecondaryComponent, compoundItem.Id, positions, ref orderDiscounts, ref errorItemIds);
            }

            CollectDiscountsForModifierItems(compoundItem.CommonModifiers, compoundItem.Id, positions, ref orderDiscounts, ref errorItemIds);
        }

        /// <summary>
        /// Собрать скидки для продукции комплекса
        /// </summary>
        /// <param name="itemComponent">Продукция комплекса</param>
        /// <param name="parentItemId">Родительская продукция</param>
        /// <param name="positions">Позиции корзины</param>
        /// <param name="orderDiscounts">Скидки позиций заказа</param>
        /// <param name="errorItemIds">Не найденные позиции</param>
        private void CollectDiscountsForItemComponent(
            IOrderCompoundItemComponent itemComponent,
            Guid parentItemId,
            ReadOnlyCollection<PurchaseCartPosition> positions,
            ref List<(Guid ItemId, decimal Discount)> orderDiscounts,
            ref List<string> errorItemIds)
        {
            // The component's cart id is derived with the compound's Id. Its modifiers below also
            // get the compound's Id as parent, not the component's.
            var productItemDiscount = CheckDiscountInSailPlayCart(positions, itemComponent.GetSailPlayId(parentItemId), ref errorItemIds);
            if (productItemDiscount > 0)
            {
                orderDiscounts.Add(new (itemComponent.Id, productItemDiscount));
            }

            CollectDiscountsForModifierItems(itemComponent.Modifiers, parentItemId, positions, ref orderDiscounts, ref errorItemIds);
        }

        /// <summary>
        /// Собрать скидки для модификаторов
        /// </summary>
        /// <param name="modifiers">Модификаторы</param>
        /// <param name="parentItemId">Родительская продукция</param>
        /// <param name="positions">Позиции корзины</param>
        /// <param name="orderDiscounts">Скидки позиций заказа</param>
        /// <param name="errorItemIds">Не найденные позиции</param>
        private void CollectDiscountsForModifierItems(
            IReadOnlyList<IOrderModifierItem> modifiers,
            Guid parentItemId,
            ReadOnlyCollection<PurchaseCartPosition> positions,
            ref List<(Guid ItemId, decimal Discount)> orderDiscounts,
            ref List<string> errorItemIds)
        {
            // A null or empty modifier list adds nothing and records no missing ids.
            if (modifiers is null || !modifiers.Any())
            {
                return;
            }

            foreach (var modifier in modifiers)
            {
                var modifierDiscount = CheckDiscountInSailPlayCart(positions, modifier.GetSailPlayId(parentItemId), ref errorItemIds);
                if (modifierDiscount > 0)
                {
                    orderDiscounts.Add(new(modifier.Id, modifierDiscount));
                }
            }
        }
    }
}
