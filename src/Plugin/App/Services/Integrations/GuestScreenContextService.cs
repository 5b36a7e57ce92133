/*
 * Builds the loyalty data shown on a guest-facing screen from an order and its loyalty
 * calculation. Other plugins can pull it by order id through the external operation exposed by
 * Register, and UpdateContext pushes it to a registered UpdateContext operation. The constructor
 * subscribes to payment-screen updates to track the bonus sum entered on the pay screen. That
 * tracking relies on _bonusPaymentType, which each GetLoyaltyContext call refreshes, so updates
 * are ignored until a first context build. Recommended product ids are cached per order and first
 * customer id, and Dispose releases both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using Clients.SailPlay;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;
using Clients.Toppen.ResponceContent;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.GuestScreen;
using Plugin.App.Services;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Helpers;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Models.Payload;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using OrderStatus = Resto.Front.Api.Data.Orders.OrderStatus;

namespace Plugin.App.Services.Integrations;

public sealed class GuestScreenContextService : IGuestScreenContextService, IDisposable
{
    /// <summary>
    /// Prefix of the recommendation cache key, which is followed by the order id and the first
    /// customer id.
    /// </summary>
    private const string RecomendationsKey = "gs-recomendations";

    private const string OperationServiceName = "GuestScreenLoyalty";

    private const string GetLoyaltyDataOperationName = "GetLoyaltyData";

    private const string UpdateContextOperationName = "UpdateContext";

    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    /// <summary>
    /// Not readonly because Register assigns it after construction; Dispose tolerates it staying
    /// null when Register was never called.
    /// </summary>
    private IDisposable _getLoyaltyContextSubscription;

    private readonly IOrderUserService _orderUserService;

    private readonly INotificationService _notificationService;

    private readonly IOrderDiscountService _discountService;

    private readonly IGeneralConstantsService _generalConstantsService;

    private readonly ISafeExternalDataService _safeExternalDataService;

    private readonly IAssortmentService _assortmentService;

    private readonly ILoyaltySailPlayService _loyaltyService;

    private readonly IDisposable _paymentScreenUpdateSubscription;

    private readonly IOperationService _operationService;

    private readonly IOrderPaymentService _paymentService;

    private readonly IUserClient _userClient;

    private readonly IAppCache _appCache;

    private readonly ILogger _logger;

    /// <summary>
    /// Reassigned at the start of every GetLoyaltyContext call; null turns off both pay-screen
    /// tracking and bonus lookup.
    /// </summary>
    private IPaymentType _bonusPaymentType;

    /// <summary>
    /// Last bonus sum seen on the payment screen, or 0 when that screen had no payment of the bonus
    /// type.
    /// </summary>
    private decimal _currentBonus;

    public GuestScreenContextService(RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        IOrderUserService orderUserService,
        IOrderDiscountService orderDiscountService,
        IGeneralConstantsService generalConstantsService,
        ISafeExternalDataService safeExternalDataService,
        INotificationService notificationService,
        IAssortmentService assortmentService,
        IOrderPaymentService paymentService,
        ILoyaltySailPlayService loyaltyService,
        IOperationService operationService,
        IUserClient userClient,
        IAppCache appCache,
        ILogger logger)
    {
        _notificationService = notificationService;
        _configurationService = configurationService;
        _orderUserService = orderUserService;
        _discountService = orderDiscountService;
        _safeExternalDataService = safeExternalDataService;
        _generalConstantsService = generalConstantsService;
        _assortmentService = assortmentService;
        _loyaltyService = loyaltyService;
        _operationService = operationService;
        _paymentService = paymentService;
        _userClient = userClient;
        _appCache = appCache;
        _logger = logger;

        // Subscribed for the object's lifetime; the handler does nothing until _bonusPaymentType
        // has been set.
        _paymentScreenUpdateSubscription = _notificationService.PaymentScreenUpdated.Subscribe(OnPaymentScreenUpdated);
    }

    public void Register()
    {
        // The returned handle is kept so Dispose can unregister the operation.
        _getLoyaltyContextSubscription = _operationService.RegisterExternalOperation<Guid, LoyaltyData>(OperationServiceName,
            GetLoyaltyDataOperationName, CollectLoyaltyData, _logger, true);
    }

    /// <summary>
    /// Only the order id from the tuple is used; an order that is not found reaches
    /// GetLoyaltyContext as null and yields greeting images only.
    /// </summary>
    private LoyaltyData CollectLoyaltyData((Guid order, string sessionId, int attempt, Guid pluginContextId) tuple)
    {
        var order = _operationService.TryGetOrderById(tuple.order);
        return GetLoyaltyContext(order);
    }

    public void UpdateContext(IOrder order)
    {
        // Returns before any loyalty calculation runs when no UpdateContext operation is
        // registered under this service name.
        if (!_operationService.IsOperationRegistered(_generalConstantsService.PluginLicenseModuleId, OperationServiceName,
                UpdateContextOperationName, false))
        {
            return;
        }

        _operationService.CallExternalOperation<LoyaltyData, object>(_generalConstantsService.PluginLicenseModuleId,
            OperationServiceName, UpdateContextOperationName, GetLoyaltyContext(order), _logger, false);
    }


    private LoyaltyData GetLoyaltyContext(IOrder order)
    {
        // Refreshed first so GetPaymentScreenBonus and later payment-screen updates compare
        // against the current point payment type.
        _bonusPaymentType = _paymentService.GetPointPaymentType();

        try
        {
            if (order == null)
            {
                // Without an order, only promo images for all guests are returned, and null when
                // there are none.
                if (GetPromoImages() != null)
                {
                    return new LoyaltyData
                    {
                        GreetingPromoImages = GetPromoImages()
                    };
                }

                return null;
            }

            // The bonus is read before the calculation so GetCalc receives the points being spent.
            var bonus = GetPaymentScreenBonus(order);
            var calc = _loyaltyService.GetCalc(order, bonus);

            // The order is re-read by id after the calculation, and every later field uses that
            // instance; a failed calculation or a vanished order gives null.
            order = _operationService.TryGetOrderById(order.Id);
            if (calc?.Status != ResponceStatus.Ok || order == null)
            {
                _logger.Information("[GuestScreen] Сбор значений был пропущен");
                return null;
            }

            var userData = _orderUserService.GetUserData(order);

            // IgnoredProductsIds holds the comment product's id, or Guid.Empty when it is not in
            // the assortment. Spent bonus falls back to provisional points when
            // GetPaymentScreenBonus returns null.
            var loyaltyData = new LoyaltyData
            {
                Promotions = GetPromotions(calc, userData),
                IgnoredProductsIds =
                [
                    _assortmentService.GetProductByIdentifier(Constants.CommentProductArtickle)?.Id ?? Guid.Empty
                ],
                ExternalLoyaltyBonusSpent = bonus ?? _loyaltyService.GetProvisionalPoints(order),
                Recomendations = GetRecomendations(calc, order),
                PromotionsAppliedNames = calc.MarketingActionsApplied?
                    .Select(x => x.Name)
                    .ToList(),
                PromotionsApplied = calc.MarketingActionsApplied?.Count ?? 0,
                ClientPointsTotal = Convert.ToInt32(userData?.Points?.Confirmed ?? 0),
                ExceptedDiscount = GetExpectedDiscount(order, calc.Cart),
                ClientPointsAvailable = calc.Cart?.TotalDiscountPointsMaxForUser ?? 0,
                OrderPointsEarned = Convert.ToInt32(calc.Cart?.TotalPoints ?? 0),
                BonusSpendEnabled = _configurationService.Get().IsBonusesUse,
                LoyaltyEnabled = true,
                BonusEarnEnabled = true
            };

            _logger.Information("[GuestScreen] Успешно собраны значения лояльности.");
            
            return loyaltyData;
        }
        catch (Exception e)
        {
            // Any failure while collecting data is logged as a warning without Sentry and returns
            // null, the same result as a skipped collection.
            _logger.WithoutSentry().Warning("[GuestScreen] Заказ {Num}:{Id}. Не удалось собрать данные для гостевого экрана: {ErMsg}", order?.Number,
                order?.Id, e.Message);
            return null;
        }
    }

    /// <summary>
    /// Uses applied actions that have an "all_guests" attribute and Show "1". Sorting puts
    /// all_guests "0" actions first, and those are dropped when there is no user data; actions
    /// without an image are dropped too. Example: A (all_guests 1, image) and B (all_guests 0,
    /// image) give [B, A] for a known user and [A] otherwise.
    /// </summary>
    private List<Promotion> GetPromotions(CalcData calc, UserData userData)
    {
        var promotions = new List<Promotion>();


        calc?.MarketingActionsApplied?.Where(x => x.Attributes is not null && x.Attributes.ContainsKey("all_guests") &&
                                                  x.Attributes.TryGetValue("Show", out var value) && value == "1")
            .OrderByDescending(x => x.Attributes["all_guests"] == "0")
            .ToList()
            .ForEach(x =>
            {
                if (userData is null && x.Attributes["all_guests"] == "0")
                {
                    return;
                }

                x.Attributes.TryGetValue("Image", out var image);
                x.Attributes.TryGetValue("Subtitle", out var subTitle);
                x.Attributes.TryGetValue("Type", out var type);

                if (string.IsNullOrWhiteSpace(image))
                {
                    return;
                }

                promotions.Add(new Promotion()
                {
                    ImageUrl = image,
                    Name = subTitle ?? string.Empty,
                    Price = 0,
                    Tags = !string.IsNullOrWhiteSpace(type) ? [type] : []
                });
            });


        return promotions;
    }

    /// <summary>
    /// Returns null rather than an empty list, so the caller can test for any images with a null
    /// check. Only all-guest actions marked Show "1" with a non-empty Image count.
    /// </summary>
    private List<string> GetPromoImages()
    {
        var response = _userClient.GetMarketingActions();
        var promoImages = new List<string>();
        if (response?.Data?.Status == ResponceStatus.Ok)
        {
            response.Data.MarketingActionItems?
                .Where(x => x.Attributes is not null &&
                            x.Attributes.TryGetValue("all_guests", out var allGuests) && allGuests == "1" &&
                            x.Attributes.TryGetValue("Show", out var show) && show == "1")
                .ToList()
                .ForEach(x =>
                {
                    x.Attributes.TryGetValue("Image", out var image);
                    if (!string.IsNullOrEmpty(image))
                    {
                        promoImages.Add(image);
                    }
                });
        }
        
        return !promoImages.Any() ? null : promoImages;
    }

    /// <summary>
    /// Three cases apply. With no point payment type the result is null. When the cached screen
    /// name equals "OrderPayScreen", the sum tracked from the pay screen is returned. Otherwise it
    /// is the first bonus-type payment sum, but only for a closing or closed order.
    /// </summary>
    private decimal? GetPaymentScreenBonus(IOrder order)
    {
        if (_bonusPaymentType is null)
        {
            return null;
        }

        if (_appCache.Get<string>("current-iiko-screen") == "IOrderPayScreen".Substring(1))
        {
            return _currentBonus;
        }
        
        return !(order.IsClosing(_safeExternalDataService) || order.Status == OrderStatus.Closed)
            ? null
            : order?.Payments
                ?.FirstOrDefault(p => p.Type.Id == _bonusPaymentType.Id)?.Sum;
    }

    private void OnPaymentScreenUpdated((IPaymentScreenUpdatedContext context, IViewManager viewManager) tuple)
    {
        if (_bonusPaymentType == null)
        {
            return;
        }

        // Takes the first payment of the bonus type; with none, the tracked bonus resets to 0.
        _currentBonus = tuple.context.Payments.FirstOrDefault(x => x.Type.Id == _bonusPaymentType.Id)?.Sum ?? 0;
    }

    /// <summary>
    /// The SailPlay discount is reported only while the order has no discount of its own; any
    /// existing order discount makes the expected discount 0.
    /// </summary>
    private decimal GetExpectedDiscount(IOrder order, CartData cart)
    {
        var expectedDiscount = 0m;

        var orderDiscount = _discountService.GetOrderDiscount(order);
        if (orderDiscount == 0m)
        {
            expectedDiscount = _discountService.GetSailPlayDiscount(order, cart);
        }

        return expectedDiscount;
    }

    private string GetRecommendedProductIds(CalcData calcData, IOrder order)
    {
        try
        {
            var cacheKey = $"{RecomendationsKey}-{order.Id}-{order.CustomerIds.FirstOrDefault()}";
            return _appCache.GetOrAdd(cacheKey,
                entry =>
                {
                    // Flattens the reward SKUs of every possible action, maps each to an
                    // assortment product, drops unknown SKUs and joins the product ids with
                    // commas.
                    var skus = calcData.PossibleMarketingActions?.SelectMany(s => s.Rewards ?? Enumerable.Empty<Reward>())
                        .SelectMany(s => s.Skus)
                        .ToArray();
                    var result = string.Join(",",
                        skus?.Select(sku => _assortmentService.GetProductByIdentifier(sku)).Where(prod => prod != null)
                            .Select(prod => prod.Id) ?? []);

                    // A non-empty list is cached for 120 seconds. An empty one expires at once, so
                    // the next call recomputes it rather than serving a stale empty value.
                    if (!string.IsNullOrEmpty(result))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                        return result;
                    }

                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                    return result;
                });
        }
        catch (Exception ex)
        {
            // On failure, an empty string stands for no recommendations.
            _logger.Error(ex, ex.Message);
            return string.Empty;
        }
    }

    private List<Recomendation> GetRecomendations(CalcData calcData, IOrder order)
    {
        try
        {
            var recomendations = new List<Recomendation>();

            var recomendationsStr = GetRecommendedProductIds(calcData, order);

            _logger.Debug($"[GetRecomendations] Raw recomendations string: '{recomendationsStr}'");

            if (!string.IsNullOrWhiteSpace(recomendationsStr))
            {
                // Entries that do not parse as a GUID become Guid.Empty and are filtered out, so a
                // malformed list yields fewer items instead of an exception.
                var productIds = recomendationsStr.Split(',')
                    .Select(x => Guid.TryParse(x, out var id) ? id : Guid.Empty)
                    .Where(id => id != Guid.Empty)
                    .ToList();

                _logger.Debug($"[GetRecomendations] Parsed {productIds.Count} valid GUID(s): {string.Join(", ", productIds)}");

                foreach (var productId in productIds)
                {
                    // Ids resolved earlier through the assortment can still be missing here; those
                    // are skipped.
                    var product = _operationService.GetProductById(productId);
                    if (product is null)
                    {
                        _logger.Debug($"[GetRecomendations] Product not found for ID: {productId}");
                        continue;
                    }

                    recomendations.Add(new Recomendation
                    {
                        Name = product.Name,
                        Price = product.Price
                    });
                    _logger.Debug($"[GetRecomendations] Added recommendation: {product.Name} ({product.Price:C})");
                }
            }

            return recomendations;
        }
        catch (Exception e)
        {
            // Errors give an empty list, so the rest of the loyalty data is still returned.
            _logger.Error(e, "При получении рекомендаций для гостевого экрана возникла ошибка");
            return [];
        }
    }

    public void Dispose()
    {
        // Both handles are null-checked because Register may never have run.
        _paymentScreenUpdateSubscription?.Dispose();
        _getLoyaltyContextSubscription?.Dispose();
    }
}
