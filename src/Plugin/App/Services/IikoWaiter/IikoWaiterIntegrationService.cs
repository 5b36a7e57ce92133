/*
 * Serves the waiter server's requests for a single order: attaching or removing a guest, reporting
 * the guest's loyalty wallet and favourite products, and reporting payment limits. Each public
 * method first resolves the order through GetOrder, which throws OrderNotFoundException for an
 * unknown id. CheckIn classifies the entered value as a phone or a card, looks the guest up in
 * SailPlay and attaches them to the order. GetLoyalty works the other way round: it reads the
 * phone or card already stored on the order to decide how to query SailPlay. GetPaymentLimits
 * reports the maximum points the order allows, with no deposit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Server.IikoWaiter.Exceptions;
using Server.IikoWaiter.Interfaces;
using Server.IikoWaiter.Models;
using Serilog;

namespace Plugin.App.Services.IikoWaiter
{
    public class IikoWaiterIntegrationService : IIikoWaiterIntegrationService
    {
        /// <summary>
        /// Passed as the timeout argument to every SailPlay user lookup in this class.
        /// </summary>
        private const int RequestsTimeout = 5;
        private readonly IValidateService _validateService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IAssortmentService _assortmentService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly ISafeExternalDataService _safeExternalDataService;
        private readonly ILogger _logger;

        public IikoWaiterIntegrationService(
            IValidateService validateService,
            ILoyaltySailPlayService loyaltySailPlayService,
            ISafeExternalDataService safeExternalDataService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IOrderPaymentService orderPaymentService,
            IAssortmentService assortmentService,
            ILogger logger)
        {
            _validateService = validateService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _assortmentService = assortmentService;
            _safeExternalDataService = safeExternalDataService;
            _orderPaymentService = orderPaymentService;
            _logger = logger;
        }

        public void CancelCheckIn(Guid orderId)
        {
            var order = GetOrder(orderId);
            _orderUserService.DeleteUser(order, _operationService);
        }

        public CheckinResponse CheckIn(Guid orderId, CheckinRequest request)
        {
            var order = GetOrder(orderId);
            UserData userData = null;
            var checkInType = CheckInType.Unknown;
            // The phone check runs first, so a value that passes both checks is treated as a
            // phone. A value that passes neither leaves userData null and ends in the exception
            // below.
            if (_validateService.Phone(request.Value))
            {
                userData = _sailPlayUserService.GetUserDataByPhone(request.Value, RequestsTimeout, 0);
                checkInType = CheckInType.Phone;
            }
            else if (_validateService.Card(request.Value))
            {
                userData = _sailPlayUserService.GetUserData(request.Value, RequestsTimeout, 0);
                checkInType = CheckInType.Card;
            }

            // A null userData also fails this check, because the null-conditional gives null,
            // which is not equal to Ok.
            if (userData?.Status != Clients.SailPlay.Enums.ResponceStatus.Ok)
            {
                throw new UserFacingException("Не удалось получить информацию о госте в системе SailPlay");
            }

            _orderUserService.AddUser(order, userData, checkInType, _operationService, false);
            // The response is empty; success is signalled by the absence of an exception.
            return new CheckinResponse();
        }

        public LoyaltyResponse GetLoyalty(Guid orderId)
        {
            var order = GetOrder(orderId);
            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);
            // The check-in type is worked out from the phone and card stored on the order. Any
            // type other than Phone or Card returns null, not an empty response.
            var checkInType = order.GetCheckinType(phone, card, _safeExternalDataService, _logger);
            UserData userData;
            if (checkInType == CheckInType.Phone)
            {
                userData = _sailPlayUserService.GetUserDataByPhone(phone, RequestsTimeout, 0);
            }
            else if (checkInType == CheckInType.Card)
            {
                userData = _sailPlayUserService.GetUserData(card, RequestsTimeout, 0);
            }
            else
            {
                return null;
            }
            
            var loyaltyResponse = new LoyaltyResponse
            {
                ProductSKUs = GetFavouriteProductNumbers(checkInType, phone, card) ?? new List<string>(),
                Suggestions = new List<object>(),
                UserWallets = new List<UserWallet>
                {
                    new()
                    {
                        Id = _orderPaymentService.GetPointPaymentType().Id,
                        Name = _orderPaymentService.GetPointPaymentType().Name,
                        Balance = userData?.Points?.Confirmed ?? 0,
                    }
                }
            };
            
            return loyaltyResponse;
        }

        public PaymentLimitsResponse GetPaymentLimits(Guid orderId)
        {
            var order = GetOrder(orderId);
            var pointsMax = _loyaltySailPlayService.GetPointsMax(order);
            // The bonus limit comes from GetPointsMax for this order; deposits are always limited
            // to zero.
            return new PaymentLimitsResponse
            {
                BonusSum = pointsMax,
                DepositSum = decimal.Zero
            };
        }

        /// <summary>
        /// Maps the guest's SailPlay favourite products to assortment product numbers, looked up by
        /// phone or card according to the check-in type.
        /// </summary>
        private List<string> GetFavouriteProductNumbers(CheckInType checkInType, string phone, string card)
        {
            string[] favoriteProducts;
            var result = new List<string>();
            if (checkInType == CheckInType.Phone)
            {
                favoriteProducts = _sailPlayUserService.GetFavoriteProductsByPhone(phone);
            }
            else if (checkInType == CheckInType.Card)
            {
                favoriteProducts = _sailPlayUserService.GetFavoriteProducts(card);
            }
            else
            {
                favoriteProducts = null;
            }

            // Null or empty favourites give an empty list, so callers never receive null.
            if ((favoriteProducts?.Any() ?? false) == false)
            {
                return result;
            }

            foreach (var favoriteProduct in favoriteProducts)
            {
                var product = _assortmentService.GetProductByIdentifier(favoriteProduct);
                // Identifiers not found in the assortment, or found with an empty number, are
                // skipped. The result can therefore be shorter than the favourites list, and
                // duplicates are kept.
                var productNumber = product?.Number ?? string.Empty;
                if (!string.IsNullOrEmpty(productNumber))
                {
                    result.Add(productNumber);
                }
            }

            return result;
        }

        private IOrder GetOrder(Guid orderId)
        {
            // A null result for an unknown id is turned into OrderNotFoundException so that
            // callers never handle a null order.
            var order = _operationService.TryGetOrderById(orderId);
            if (order == null)
            {
                throw new OrderNotFoundException(orderId);
            }

            return order;
        }
    }
}
