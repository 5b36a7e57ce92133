/*
 * Adds a product identified by Constants.CommentProductArtickle to an order, carrying a comment
 * built from the SailPlay user's tags, and removes it again. Adding stops early if the product is
 * not found, is already in the order, or there are no tags. Otherwise one unit is added for the
 * first guest and its comment is set in a single edit session that is submitted once. Removal
 * deletes the item directly while it is only Added. Otherwise it goes through a printed-item
 * deletion with a removal type that has no write-off. Failures are logged and never rethrown.
 */
using Clients.SailPlay.Models;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Linq;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Models;

namespace Plugin.App.Services.IikoFront
{
    /// <inheritdoc />
    public class OrderProductCommentService : IOrderProductCommentService
    {
        private readonly IAssortmentService _assortmentService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <inheritdoc />
        public OrderProductCommentService(IAssortmentService assortmentService,
            ISailPlayUserService sailPlayUserService,
            ICredentials credentials,
            ILogger logger)
        {
            _assortmentService = assortmentService;
            _sailPlayUserService = sailPlayUserService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        public void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData)
        {
            try
            {
                // Ищем товар
                var product = _assortmentService.GetProductByIdentifier(Constants.CommentProductArtickle);

                // With no such product in the assortment, nothing is added.
                if (product is null)
                    return;

                // Detects an earlier copy by Sku among the order's products, so repeated calls add
                // the product only once.
                var items = order.Items.GetProducts(new ProductSendSettings()
                {
                    SendingById = false,
                    Brand = string.Empty,
                });

                // Если товар уже есть в заказе - выходим
                if (items.Any(item => item.Sku == Constants.CommentProductArtickle))
                    return;

                // Tags are fetched by phone when one is set, otherwise by OriginUserId. A null
                // result turns into an empty list below.
                var tagValues = string.IsNullOrEmpty(userData.Phone)
                    ? _sailPlayUserService.GetTags(userData.OriginUserId)?.Select(x => x.TagValue)
                    : _sailPlayUserService.GetTagsByPhone(userData.Phone)?.Select(x => x.TagValue);

                var comment = string.Join(",", tagValues ?? Enumerable.Empty<string>());
                // No tags means no comment and no product.
                if (string.IsNullOrEmpty(comment))
                    return;

                // For example, a 300-character tag list keeps only its first 255 characters.
                comment = comment.Length > 255 ? comment.Substring(0, 255) : comment;

                // Получаем первого гостя
                var firstGuest = order.Guests.FirstOrDefault();

                // Добавляем товар в сессию
                var orderEditSession = operationService.CreateEditSession();
                // The comment change below refers to the product created in this same session, so
                // both are saved by the one SubmitChanges call.
                var editSessionProduct = orderEditSession.AddOrderProductItem(1, product, order, firstGuest);

                // Добавляем комментарий в сессию
                orderEditSession.ChangeOrderItemComment(comment, order, editSessionProduct);

                // Сохраняем в заказ
                operationService.SubmitChanges(orderEditSession, _credentials);
            }
            catch (ConstraintViolationException error)
            {
                // A constraint violation is logged as a warning and every other exception as an
                // error. The order is left as it was before SubmitChanges.
                _logger?.WithoutSentry().Warning("Продукт с комментарием о госте не был добавлен в заказ вероятно из-за отключенных комментариев к позициям: {Message}", error.Message);
            }
            catch (Exception error)
            {
                _logger?.WithoutSentry().Error(error, error.Message);
            }
        }

        /// <inheritdoc />
        public void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService)
        {
            try
            {
                // Only the first non-deleted matching product decides which deletion path is
                // taken.
                var item = order.Items
                    .OfType<IOrderProductItem>()
                    .FirstOrDefault(x => !x.Deleted && x.Product?.Number == Constants.CommentProductArtickle);

                if (item is null)
                    return;

                if (item.Status == OrderItemStatus.Added)
                {
                    // An item that is still only Added is deleted without a removal type.
                    operationService.DeleteOrderItem(order, item, _credentials);
                }
                else
                {
                    // On this path every non-deleted matching item is deleted, not just the first
                    // one found.
                    var items = order.Items
                        .OfType<IOrderRootItem>()
                        .Where(item => !item.Deleted && (item as IOrderProductItem)?.Product?.Number == Constants.CommentProductArtickle)
                        .ToList();

                    // Last throws if no active removal type has WriteoffType.None. The catch below
                    // then logs it, and nothing is deleted.
                    var removalType = operationService.GetActiveRemovalTypes().Last(rt => rt.WriteoffType.Equals(WriteoffType.None));
                    operationService.DeletePrintedOrderItems(
                        "Удаление блюда для комментария",
                        WriteoffOptions.Auto(removalType),
                        order,
                        items,
                        _credentials);
                }
            }
            catch (Exception error)
            {
                _logger.WithoutSentry().Error(error, error.Message);
            }
        }
    }
}
