/*
 * Wraps a loyalty-service user client for the point-of-sale plugin. It looks up guests by magnetic
 * card or phone, manages their tags and check-in variable, updates profiles, registers guests and
 * binds cards, and turns raw history and promotion data into rows for display. Most reads go
 * through the shared IAppCache under a string key built from the lookup kind and identifier, and
 * each cache factory sets its entry's absolute expiration itself; setting it to the current moment
 * keeps failed or unwanted results from being reused. Derived views such as points history, order
 * history, product lists and personal actions first fetch UserData through GetUserData or
 * GetUserDataByPhone, then cache their own result under a separate key. Failures are reported
 * through the log or through IOperationService messages for the operator, and the write methods
 * signal failure by returning null or false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using RestSharp;
using Serilog;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Gender = Clients.SailPlay.Enums.Gender;
using HistoryRow = Clients.SailPlay.Models.HistoryRow;
using MarketingAction = Clients.SailPlay.Models.MarketingAction;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Has no state of its own besides the injected services and the tag list from configuration,
    /// so every cached value lives in the shared IAppCache. Keys built here, such as "UserData by
    /// card X history 1", are also rebuilt by UpdateUserData to invalidate entries, so a key format
    /// change must be made in both places.
    /// </summary>
    public sealed class SailPlayUserService : ISailPlayUserService
    {
        private readonly ILogger _logger;
        private readonly IUserClient _userClient;
        private readonly IAppCache _appCache;
        private readonly IValidateService _validateService;
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// Tag names from the remote plugin configuration. GetCategoriesTags reads this list when
        /// it builds the FromLocalConfig category. It is replaced whenever a configuration change
        /// arrives.
        /// </summary>
        private List<string> _tagList;

        public SailPlayUserService(ILogger logger,
            IUserClient userClient,
            IValidateService validateService,
            IAppCache appCache,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IOperationService operationService)
        {
            _logger = logger;
            _userClient = userClient;
            _appCache = appCache;
            _validateService = validateService;
            _operationService = operationService;

            _configurationService = configurationService;
            // Reads the configuration once at construction so the tag list is usable before any
            // change notification arrives.
            _tagList = _configurationService.Get().TagList;

            // Replaces the tag list only when the new configuration carries at least one tag; a
            // change with a null or empty TagList leaves the previous list in place.
            _configurationService
                .Changed
                .Where(q => q.TagList?.Any() == true)
                .Subscribe((conf) => _tagList = conf.TagList);
        }

        /// <inheritdoc />
        public bool TryAddTagsToUser(List<string> tags, string phone = null, string card = null)
        {
            // The current cashier's id and name are sent with the request so the tag assignment is
            // attributed to that operator.
            var user = _operationService.GetCurrentUser();
            var addParams = new AddTagsParams()
            {
                CashierId = user.Id,
                CashierName = user.Name
            };

            // Phone takes precedence over card: if both are given, only the phone is used to
            // identify the guest.
            KeyValuePair<UserIdParam, object> userId;
            if (!string.IsNullOrEmpty(phone))
                userId = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            else if (!string.IsNullOrEmpty(card))
                userId = new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card);
            else
            {
                _logger?.Information("Could not add tags because the client was empty");
                return false;
            }

            var isSuccess = true;
            // Lists of 10 or more tags are sent in several requests. Grouping by index / 9 makes
            // groups of at most 9. For example, 10 tags give indices 0–8 in group 0 (9 tags) and
            // index 9 in group 1 (1 tag), so the client is called twice.
            if (tags.Count >= 10)
            {
                var tagChunks = tags
                    .Select((tag, index) => new { tag, index })
                    .GroupBy(x => x.index / 9)
                    .Select(g => g.Select(x => x.tag).ToList());

                // Every chunk is sent even after one fails. The method returns true only if every
                // chunk response was non-null and had a success status code.
                foreach (var chunkTags in tagChunks)
                    if (_userClient.AddUserTags(userId, addParams, chunkTags)?.IsSuccessStatusCode != true)
                        isSuccess = false;
            }
            else
            {
                // A null response counts as failure here, through the ?? false.
                isSuccess = _userClient.AddUserTags(userId, addParams, tags)?.IsSuccessStatusCode ?? false;
            }

            return isSuccess;
        }

        /// <inheritdoc />
        public bool TryRemoveTagsFromUser(List<string> tags, string phone = null, string card = null)
        {
            // Identifies the guest the same way as TryAddTagsToUser: phone first, then card,
            // otherwise nothing is sent and false is returned.
            KeyValuePair<UserIdParam, object> userId;
            if (!string.IsNullOrEmpty(phone))
                userId = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            else if (!string.IsNullOrEmpty(card))
                userId = new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card);
            else
            {
                _logger.Information("Could not remove tags because the client was empty");
                return false;
            }

            var isSuccess = true;
            // Uses the same 9-per-request chunking as TryAddTagsToUser for lists of 10 or more
            // tags, and again any failed chunk makes the overall result false.
            if (tags.Count >= 10)
            {
                var tagChunks = tags
                    .Select((tag, index) => new { tag, index })
                    .GroupBy(x => x.index / 9)
                    .Select(g => g.Select(x => x.tag).ToList());

                foreach (var chunkTags in tagChunks)
                    if (!_userClient.RemoveUserTags(userId, chunkTags).IsSuccessStatusCode)
                        isSuccess = false;
            }
            else
            {
                isSuccess = _userClient.RemoveUserTags(userId, tags).IsSuccessStatusCode;
            }

            return isSuccess;
        }

        /// <inheritdoc />
        public void StartCheckInByPhone(string phone)
        {
            // Stores the current UTC time in the guest's "check-in start" custom variable. The
            // format is year-month-day, then "T", then hour:minute:second, with no zone suffix.
            // CancelCheckInByPhone deletes the same variable by the same name.
            var result = _userClient.AddCustomVar(
                new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone),
                "check-in start",
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));

            // Failure is only logged, and the caller gets no result.
            if (!result.IsSuccessStatusCode)
                _logger.Error("Не удалось присвоить переменную пользователю {Id}", phone);
        }

        /// <inheritdoc />
        public void StartCheckInByCard(string card)
        {
            // Same as StartCheckInByPhone, but the guest is identified by magnetic card number.
            var result = _userClient.AddCustomVar(
                new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card),
                "check-in start",
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));

            if (!result.IsSuccessStatusCode)
                _logger.Error("Не удалось присвоить переменную пользователю {Id}", card);
        }

        /// <inheritdoc />
        public void CancelCheckInByPhone(string phone)
        {
            // Removes the "check-in start" variable written by StartCheckInByPhone, so the
            // variable name must stay identical in both methods.
            var result = _userClient.DeleteCustomVar(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone), "check-in start");

            if (!result.IsSuccessStatusCode)
                _logger.Error("Не удалось присвоить переменную пользователю {Id}", phone);
        }

        /// <inheritdoc />
        public void CancelCheckInByCard(string card)
        {
            // Card counterpart of CancelCheckInByPhone.
            var result = _userClient.DeleteCustomVar(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card), "check-in start");

            if (!result.IsSuccessStatusCode)
                _logger.Error("Не удалось присвоить переменную пользователю {Id}", card);
        }

        /// <inheritdoc />
        public List<TagModel> GetTags(string card, List<TagModel> tags = null)
        {
            // The key holds only the card, not the set of tags asked about.
            var cacheKey = "UserTags by card " + card;
            // A caller-supplied list is copied because the cache factory later removes entries
            // from it with RemoveAll, and the copy keeps the caller's list intact. Without a
            // supplied list, the candidates are the union of the Visible, Manual and local-config
            // tags.
            var allowedTags = tags != null
                ? new List<TagModel>(tags)
                : GetCategoriesTags(
                    TagCategoryName.Visible,
                    TagCategoryName.Manual,
                    TagCategoryName.FromLocalConfig
                );

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    // Only the candidate tag names are sent, so the service is asked about just
                    // those tags.
                    var response = _userClient.GetUserTags(
                        new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card),
                        allowedTags?.Select(x => x.TagValue).ToList()
                    );

                    _logger?.Information("Information for the client by card {Card}", card);

                    // Tag lookups are cached with a zero-second expiry on success and on failure,
                    // so each call in practice goes back to the client.
                    var userTags = HandleUserTagsResponse(entry, response);

                    // Keeps only the candidate tags the guest actually has. For example, with
                    // candidates A, B and C and a response naming B, the result is [B]. If the
                    // response failed, userTags is empty and every candidate is removed.
                    allowedTags?.RemoveAll(x => !userTags.Contains(x.TagValue));

                    return allowedTags;
                }
            );
        }

        /// <inheritdoc />
        public List<TagModel> GetTagsByPhone(string phone, List<TagModel> tags = null)
        {
            // Phone counterpart of GetTags. The phone is used as given in both the key and the
            // request, without normalization.
            var cacheKey = "UserTags by phone " + phone;
            var allowedTags = tags != null
                ? new List<TagModel>(tags)
                : GetCategoriesTags(
                    TagCategoryName.Visible,
                    TagCategoryName.Manual,
                    TagCategoryName.FromLocalConfig
                );

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var response = _userClient.GetUserTags(
                        new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone),
                        allowedTags?.Select(x => x.TagValue).ToList()
                    );

                    _logger.Information("Get client tags by phone {Phone}", phone);

                    var userTags = HandleUserTagsResponse(entry, response);

                    // Filters the candidate list down to the tags reported for this guest, in the
                    // same way as the card version.
                    allowedTags?.RemoveAll(x => !userTags.Contains(x.TagValue));

                    return allowedTags;
                }
            );
        }

        /// <inheritdoc />
        public List<TagModel> GetCategoryTags(TagCategoryName categoryName, bool refreshCache = false)
        {
            // One cache entry per category name, shared by every guest, since category contents do
            // not depend on the guest.
            var cacheKey = $"Tag list from category {categoryName}";

            // Removing the entry first forces GetOrAdd to run the factory and fetch the category
            // again.
            if (refreshCache)
            {
                _appCache.Remove(cacheKey);
            }

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var responce = _userClient.GetCategoriesList();
                    return HandleCategoryTagsResponse(entry, responce, categoryName);
                });
        }

        /// <summary>
        /// Resolves a category name to its id through the full category list, then loads that
        /// category's tags in a second request. Any failed step yields an empty list rather than
        /// null.
        /// </summary>
        private List<TagModel> HandleCategoryTagsResponse(
            ICacheEntry entry,
            RestResponse<CategoriesResponceContent> resp,
            TagCategoryName categoryName)
        {
            var tags = new List<TagModel>();

            if (resp?.IsSuccessful == true)
            {
                var data = resp.Data;
                if (data != null && data.Status == ResponceStatus.Ok)
                {
                    // A category is matched when its Name equals the enum member's name. For
                    // example, TagCategoryName.Manual matches a category named "Manual", and
                    // matching is case-sensitive.
                    var categoryId = data.Data
                        .FirstOrDefault(x => x.Name == Enum.GetName(typeof(TagCategoryName), categoryName))?
                        .Id;

                    if (string.IsNullOrEmpty(categoryId))
                    {
                        _logger.Information("Category {CategoryName} is not found", categoryName);
                        return new List<TagModel>();
                    }

                    var tagsResult = _userClient.GetCategoryTags(categoryId).Data;
                    if (tagsResult != null && tagsResult.Status == ResponceStatus.Ok)
                    {
                        // Entries flagged IsCategory are nested categories, not tags, so they are
                        // dropped. Each remaining entry is labelled with the requested category.
                        tags = tagsResult.Data
                            .Where(x => !x.IsCategory)
                            .Select(x => new TagModel()
                            {
                                TagValue = x.Name,
                                TagCategory = categoryName
                            })
                            .ToList();

                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddHours(1);
                    };

                    if (!tags.Any())
                    {
                        _logger.Information("No tags found in category {CategoryName}", categoryName);
                    }
                }
            }

            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
            return tags;
        }

        /// <inheritdoc />
        public UserData GetUserData(string card, int timeout = 10, int history = 1)
        {
            // The history depth is part of the key, so the same card asked for with different
            // history values is cached separately.
            var cacheKey = $"{nameof(UserData)} by card {card} history {history}";
            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    // The timeout and history arguments are passed straight to the client.
                    var resp = _userClient.GetUserInfo(
                        new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card),
                        timeout,
                        history);

                    // HandleUserDataResponse decides how long the entry lives and whether a
                    // NotFound result comes back as a value or null.
                    return HandleUserDataResponse(entry, resp);
                });
        }
        /// <inheritdoc />
        public UserData GetUserDataByPhone(string phone, int timeout = 10, int history = 1)
        {
            // Normalizing before the key is built lets differently formatted inputs for the same
            // number share one cache entry, as far as NormalizePhoneNumber maps them to the same
            // string.
            phone = phone.NormalizePhoneNumber();

            var cacheKey = $"{nameof(UserData)} by phone {phone} history {history}";
            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var resp = _userClient.GetUserInfo(
                        new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone),
                        timeout,
                        history);

                    return HandleUserDataResponse(entry, resp);
                });
        }

        /// <inheritdoc />
        public ActionsBalance GetActionsBalance(string card)
        {
            // Action balances are cached per card for 15 seconds on success by
            // HandleActionsBalanceResponse.
            var cacheKey = "ActionsBalance by card " + card;
            return _appCache.GetOrAdd(cacheKey, (entry) =>
                {
                    var resp = _userClient.GetUserActionsBalance(
                        new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card));
                    return HandleActionsBalanceResponse(entry, resp);
                });
        }
        /// <inheritdoc />
        public ActionsBalance GetActionsBalanceByPhone(string phone)
        {
            // Normalized before the key is built, as in GetUserDataByPhone.
            phone = phone.NormalizePhoneNumber();

            var cacheKey = "ActionsBalance by phone " + phone;
            return _appCache.GetOrAdd(cacheKey, (entry) =>
                {
                    var resp = _userClient.GetUserActionsBalance(
                        new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone));
                    return HandleActionsBalanceResponse(entry, resp);
                });
        }

        /// <summary>
        /// Reuses the cached action balance; when it or its MarketingActionInfo is null,
        /// HandleUserPrivilege returns null.
        /// </summary>
        public UserPrivilegeItem[] GetUserPrivileges(string card)
        {
            var marketingActions = GetActionsBalance(card)?.MarketingActionInfo;

            return HandleUserPrivilege(marketingActions);
        }

        public UserPrivilegeItem[] GetUserPrivilegesByPhone(string phone)
        {
            var marketingActions = GetActionsBalanceByPhone(phone)?.MarketingActionInfo;

            return HandleUserPrivilege(marketingActions);
        }

        /// <summary>
        /// Builds one points timeline from the guest's history, newest first, with the running
        /// balance after each row. A history item with debited points produces two rows: its own
        /// row with PointsDelta, and an extra "purchase_debited" row with the debited amount
        /// negated.
        /// </summary>
        public PointsHistoryRow[] GetPointsHistory(UserData user)
        {
            // Debited amounts are stored as positive numbers, so they are negated here. For
            // example, 20 debited points give a row with DeltaPoints -20.
            var debitedPoints = user.History
                .Where(item => item.DebitedPointsDelta > 0)
                .Select(item => new PointsHistoryRow
                {
                    DateTime = item.ActionDate.DateTime,
                    OrderNum = OrderNumSailPlayHelper.PrettifyOrderNum(item.OrderNum, _logger),
                    Name = item.Name,
                    Action = "purchase_debited",
                    DeltaPoints = item.DebitedPointsDelta * -1
                });

            var history = user.History
                .Select(item => new PointsHistoryRow
                {
                    DateTime = item.ActionDate.DateTime,
                    OrderNum = OrderNumSailPlayHelper.PrettifyOrderNum(item.OrderNum, _logger),
                    Name = item.Name,
                    Action = item.Action,
                    DeltaPoints = item.PointsDelta
                })
                .ToList();

            // The debited rows are appended after the regular rows. Because OrderByDescending is a
            // stable sort, a debited row with the same time as its purchase row is placed after
            // it.
            history.AddRange(debitedPoints);

            // The walk starts from the confirmed balance, which is the balance after the newest
            // row.
            int? points = (int)user.Points.Confirmed;
            return history.OrderByDescending(item => item.DateTime)
                .Select((item, index) =>
                {
                    // Ids are 0-based positions in the sorted result.
                    item.Id = index;

                    // Known action codes get fixed Russian titles and descriptions. Purchase rows
                    // use the prettified order number in the title, and any other code gets an
                    // empty title and the item's name as description.
                    switch (item.Action)
                    {
                        case "gift_purchase":
                            item.Title = "Купоны за баллы";
                            item.Description = "Выдача подарка за бонусы";
                            break;
                        case "purchase_debited":
                            item.Title = $"Заказ {item.OrderNum}";
                            item.Description = "Баллов потрачено";
                            break;
                        case "purchase":
                            item.Title = $"Заказ {item.OrderNum}";
                            item.Description = "Баллов начислено";
                            break;
                        case "extra":
                            item.Title = "Экстра";
                            item.Description = item.Name;
                            break;
                        case "registration":
                            item.Title = "Регистрация";
                            item.Description = item.Name;
                            break;
                        default:
                            item.Title = string.Empty;
                            item.Description = item.Name;
                            break;
                    }

                    // Each row shows the balance right after its event, and stepping to the older
                    // row subtracts this row's delta. For example, with 100 confirmed and rows
                    // +10, -20, +50 from newest to oldest, the balances are 100, 90, then
                    // 90-(-20)=110.
                    item.CurrentPointBalance = points;
                    points -= item.DeltaPoints;
                    return item;
                })
                .ToArray();
        }

        /// <summary>
        /// Cached for 50 seconds by HandlePointsHistory on top of the 15-second UserData entry, so
        /// the rows can lag behind the user data by up to 50 seconds.
        /// </summary>
        public PointsHistoryRow[] GetPointsHistory(string card)
        {
            var cacheKey = "PointsHistoryRow by card " + card;

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var user = GetUserData(card);
                    return HandlePointsHistory(entry, user);
                }
            );
        }

        /// <summary>
        /// The raw phone is used in this key, while GetUserDataByPhone normalizes it internally for
        /// its own key.
        /// </summary>
        public PointsHistoryRow[] GetPointsHistoryByPhone(string phone)
        {
            var cacheKey = "PointsHistoryRow by phone " + phone;

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var user = GetUserDataByPhone(phone);
                    return HandlePointsHistory(entry, user);
                }
            );
        }

        /// <summary>
        /// Keeps only "purchase" actions, newest first, with 1-based ids. The price uses format F2,
        /// so 1234.5 becomes "1234.50" with the current culture's decimal separator.
        /// </summary>
        public OrderHistoryRow[] GetOrdersHistory(UserData user)
        {
            return user.History
                .Where(item => item.Action == "purchase")
                .OrderByDescending(item => item.ActionDate)
                .Select((item, index) => new OrderHistoryRow
                {
                    Id = index + 1,
                    DateTime = item.ActionDate,
                    OrderNum = OrderNumSailPlayHelper.PrettifyOrderNum(item.OrderNum, _logger),
                    OrderPrice = item.Price.ToString("F2")
                })
                .ToArray();
        }

        /// <summary>
        /// Cached for 50 seconds when the user data has a history, otherwise not kept, by
        /// HandleOrderHistoryRow.
        /// </summary>
        public OrderHistoryRow[] GetOrdersHistory(string card)
        {
            var cacheKey = $"OrderHistoryRow by card {card}";

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var user = GetUserData(card);
                    return HandleOrderHistoryRow(entry, user);
                }
            );
        }

        public OrderHistoryRow[] GetOrdersHistoryByPhone(string phone)
        {
            var cacheKey = $"OrderHistoryRow by phone {phone}";

            return _appCache.GetOrAdd(
                cacheKey,
                (entry) =>
                {
                    var user = GetUserDataByPhone(phone);
                    return HandleOrderHistoryRow(entry, user);
                }
            );
        }

        /// <summary>
        /// Given the same guest, this overload and the card and phone overloads share one cache
        /// entry, because HandleMarketingAction keys by card or phone from the UserData.
        /// </summary>
        public MarketingAction[] GetPersonalActions(UserData user)
        {
            return HandleMarketingAction(user);
        }

        /// <summary>
        /// GetUserData can return null, which HandleMarketingAction turns into an empty array.
        /// </summary>
        public MarketingAction[] GetPersonalActions(string card)
        {
            var user = GetUserData(card);
            return HandleMarketingAction(user);
        }

        public MarketingAction[] GetPersonalActionsByPhone(string phone)
        {
            var user = GetUserDataByPhone(phone);
            return HandleMarketingAction(user);
        }

        /// <summary>
        /// Favourite dishes come from the guest's attributes; see GetProductListFromUserAttr for
        /// how the attribute becomes SKU strings.
        /// </summary>
        public string[] GetFavoriteProducts(string card)
        {
            return GetProductListFromUserAttr(
                GetUserData(card),
                result => result.FavouriteDish
            );
        }

        public string[] GetFavoriteProductsByPhone(string phone)
        {
            return GetProductListFromUserAttr(
                GetUserDataByPhone(phone),
                result => result.FavouriteDish
            );
        }

        /// <summary>
        /// Same lookup as GetFavoriteProducts, reading the RecommendedDish attribute instead.
        /// </summary>
        public string[] GetRecommendationProducts(string card)
        {
            return GetProductListFromUserAttr(
                GetUserData(card),
                result => result.RecommendedDish
            );
        }

        public string[] GetRecommendationProductsByPhone(string phone)
        {
            return GetProductListFromUserAttr(
                GetUserDataByPhone(phone),
                result => result.RecommendedDish
            );
        }

        /// <summary>
        /// Same lookup, reading the BonusDish attribute.
        /// </summary>
        public string[] GetBonusProducts(string card)
        {
            return GetProductListFromUserAttr(
                GetUserData(card),
                result => result.BonusDish
            );
        }

        public string[] GetBonusProductsByPhone(string phone)
        {
            return GetProductListFromUserAttr(
                GetUserDataByPhone(phone),
                result => result.BonusDish
            );
        }

        /// <summary>
        /// Marks how a guest was registered: RegistrationType.Handle gets the "Handle" tag and
        /// every other value gets the "Auto" tag. No cashier parameters are sent.
        /// </summary>
        public void AddRegistrationTypeTag(KeyValuePair<UserIdParam, object> userId, RegistrationType registrationType)
        {
            var tags = new List<string>();
            if (registrationType == RegistrationType.Handle)
            {
                tags.Add("Registration Platform Plugin Handle");
            }
            else
            {
                tags.Add("Registration Platform Plugin Auto");
            }

            var addTagResult = _userClient.AddUserTags(userId, null, tags);
            // Success is judged by the status in the response body, not by the HTTP status. A
            // failure is logged and does not stop the registration that called this.
            if (addTagResult?.Data?.Status != ResponceStatus.Ok)
            {
                _logger
                    .WithoutSentry()
                    .Error("Не удалось добавить тег регистрации нового гостя. ErrMsg: {ErMsg}, StatusCode: {StatusCode}",
                        addTagResult?.ErrorMessage, addTagResult?.Data?.StatusCode);
            }
        }

        /// <summary>
        /// Decides what to create from two facts: whether a guest already exists for the phone, and
        /// whether the card passes validation. No guest and no valid card creates a phone-only
        /// guest. No guest and a valid card creates one guest with both. An existing guest and a
        /// valid card creates a card guest and merges it into the phone guest. An existing guest
        /// with no valid card is refused.
        /// </summary>
        public UserData CreateGuest(string phone, string card, RegistrationType registrationType)
        {
            phone = phone.NormalizePhoneNumber();

            // A lookup by phone here also fills the UserData cache for that phone.
            var userInfo = GetUserDataByPhone(phone);
            var isUserPhoneValid = userInfo?.Status == ResponceStatus.Ok;
            var isCardInvalid = !_validateService.Card(card);
            if (!isUserPhoneValid && isCardInvalid)
            {
                // CreateUser receives only the phone, so the guest gets no card.
                userInfo = _userClient.CreateUser(new Dictionary<UserIdParam, object>
                {
                    { UserIdParam.Phone, phone }
                }, null).Data;

                if (userInfo?.Status != ResponceStatus.Ok)
                {
                    _operationService.AddErrorMessage("Не удалось создать аккаунт гостя");
                    return null;
                }

                // The registration tag is added only after a successful create, identified by
                // phone.
                AddRegistrationTypeTag(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone), registrationType);

                _operationService.AddNotificationMessage("Гость успешно зарегистрирован");
                return userInfo;
            }

            if (!isUserPhoneValid && !isCardInvalid)
            {
                // Both identifiers are sent in one request, so the new guest is created with its
                // card already attached.
                userInfo = _userClient.CreateUser(new Dictionary<UserIdParam, object>
                {
                    { UserIdParam.Phone, phone },
                    { UserIdParam.Magnetic, card }
                }, null).Data;

                if (userInfo?.Status == ResponceStatus.Ok)
                {
                    AddRegistrationTypeTag(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone), registrationType);

                    _operationService.AddNotificationMessage("Гость успешно зарегистрирован");
                    return userInfo;
                }
                else
                {
                    _operationService.AddErrorMessage("Аккаунт не был создан.");
                    return null;
                }
            }

            if (isUserPhoneValid && !isCardInvalid)
            {
                // Creating a card-only guest first also checks that the card is free: if the card
                // already belongs to someone, the create fails and the method stops before
                // merging.
                var createUserResponse = _userClient.CreateUser(new Dictionary<UserIdParam, object>
                {
                    { UserIdParam.Magnetic, card }
                }, null).Data;

                if (createUserResponse == null || createUserResponse.Status != ResponceStatus.Ok)
                {
                    _operationService.AddErrorMessage("Аккаунт не был создан.");
                    return null;
                }

                // Merges the new card guest into the existing phone guest. The merge response
                // becomes the return value.
                var mergeUserResponse = _userClient.MergeUsers(
                    new KeyValuePair<FromUserParam, object>(FromUserParam.Magnetic, card),
                    new KeyValuePair<ToUserParam, object>(ToUserParam.Phone, phone)).Data;

                if (mergeUserResponse?.Status != ResponceStatus.Ok)
                {
                    _operationService.AddErrorMessage("Не удалось зарегистрировать новую карту гостя");
                    return null;
                }

                AddRegistrationTypeTag(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card), registrationType);

                _operationService.AddNotificationMessage("Новая карта зарегистрирована");
                return mergeUserResponse;
            }

            // Reached only when a guest already exists for the phone and the card is invalid or
            // missing.
            Log.Error("Unable to create an account for {Phone} because the number is already taken.", phone);
            _operationService.AddErrorMessage(
                $"Невозможно создать аккаунт для номера {phone}, так как номер уже занят. Для выдачи карты введите, пожалуйста, номер новой карты."
            );
            return null;
        }

        /// <summary>
        /// Requires an existing guest for the phone, then binds the new card in two steps: create a
        /// card-only guest (this fails when the card is taken), then merge it into the phone guest.
        /// The steps must stay in this order, because the merge needs the card guest to exist.
        /// </summary>
        public UserData CreateNewCard(string phone, string newCard, RegistrationType registrationType)
        {
            phone = phone.NormalizePhoneNumber();

            var userData = GetUserDataByPhone(phone);
            if (userData?.Status != ResponceStatus.Ok)
            {
                _operationService.AddErrorMessage(
                    $"Не найден аккаунт для номера {phone}. Необходимо зарегистрировать гостя.");
                return null;
            }

            var cardCheckUser = _userClient.CreateUser(new Dictionary<UserIdParam, object>
                    {
                        { UserIdParam.Magnetic, newCard }
                    }, null)
                .Data;

            if (cardCheckUser?.Status != ResponceStatus.Ok)
            {
                _operationService.AddErrorMessage($"Номер карты {newCard} уже занят.");
                return null;
            }

            var mergeUserResponse = _userClient.MergeUsers(new KeyValuePair<FromUserParam, object>(FromUserParam.Magnetic, newCard),
                    new KeyValuePair<ToUserParam, object>(ToUserParam.Phone, phone))
                .Data;

            if (mergeUserResponse?.Status != ResponceStatus.Ok)
            {
                _operationService.AddErrorMessage("Не удалось зарегистрировать новую карту гостя");
                return null;
            }

            AddRegistrationTypeTag(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, newCard), registrationType);

            _operationService.AddNotificationMessage("Новая карта зарегистрирована");
            return mergeUserResponse;
        }
        /// <inheritdoc/>
        public UserData UpdateUserData(string card, string newBirthDate = null, string newLastName = null,
            string newFirstName = null, string newMiddleName = null, Gender? newGender = null)
        {
            // The card is only used to find the guest; UpdateUserData identifies the guest to
            // update by the phone in the UserData.
            var user = GetUserData(card);
            return UpdateUserData(user, newBirthDate, newLastName, newFirstName, newMiddleName, newGender);
        }

        /// <inheritdoc/>
        public UserData UpdateUserDataByPhone(string phone, string newBirthDate = null, string newLastName = null,
            string newFirstName = null, string newMiddleName = null, Gender? newGender = null)
        {
            var user = GetUserDataByPhone(phone);
            return UpdateUserData(user, newBirthDate, newLastName, newFirstName, newMiddleName, newGender);
        }

        /// <summary>
        /// Order history is cached for 50 seconds only when the guest and its history are present;
        /// otherwise null is returned and not kept.
        /// </summary>
        private OrderHistoryRow[] HandleOrderHistoryRow(ICacheEntry entry, UserData user)
        {
            if (user != null && user.History != null)
            {
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(50);
                return GetOrdersHistory(user);
            }

            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
            return null;
        }

        /// <summary>
        /// A null user is turned into an exception, so it is logged before null is returned with a
        /// non-persisting cache entry.
        /// </summary>
        private PointsHistoryRow[] HandlePointsHistory(ICacheEntry entry, UserData user)
        {
            try
            {
                if (user == null)
                    throw new ArgumentNullException("user", "Не был переданы данные о клиенте");

                if (user != null && user.History != null)
                {
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(50);
                    return GetPointsHistory(user);
                }

                entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                return null;
            }
            catch (Exception e)
            {
                _logger.Error(e, "{0}", e.Message);
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                return null;
            }
        }

        /// <summary>
        /// Keeps only actions where exactly one of RemainingCount, RemainingDiscount and
        /// RemainingQuantity has a value. For example, an action with both a count and a discount
        /// is dropped.
        /// </summary>
        internal UserPrivilegeItem[] HandleUserPrivilege(ReadOnlyCollection<MarketingAction> marketingActions)
        {
            if (marketingActions == null)
                return null;

            return marketingActions
                .Where(item =>
                {
                    if (item.RemainingCount.HasValue)
                    {
                        return !item.RemainingDiscount.HasValue && !item.RemainingQuantity.HasValue;
                    }

                    if (item.RemainingDiscount.HasValue)
                    {
                        return !item.RemainingCount.HasValue && !item.RemainingQuantity.HasValue;
                    }

                    return item.RemainingQuantity.HasValue
                           && !item.RemainingCount.HasValue
                           && !item.RemainingDiscount.HasValue;
                })
                .Select(item =>
                {
                    // Each kept action maps to one item whose Count is the remaining value
                    // truncated to int, with a unit suffix for receipts, roubles or positions.
                    var result = new UserPrivilegeItem
                    {
                        Description = item.Name
                    };

                    if (item.RemainingCount.HasValue)
                    {
                        result.Count = (int)item.RemainingCount.Value;
                        result.CountPostfix = "шт. (чеков)";
                    }
                    else if (item.RemainingDiscount.HasValue)
                    {
                        result.Count = (int)item.RemainingDiscount.Value;
                        result.CountPostfix = "р.";
                    }
                    else if (item.RemainingQuantity.HasValue)
                    {
                        result.Count = (int)item.RemainingQuantity.Value;
                        result.CountPostfix = "поз.";
                    }

                    return result;
                })
                .ToArray();
        }

        /// <summary>
        /// A successful response with status Ok is cached for 15 seconds; anything else returns
        /// null and is not kept.
        /// </summary>
        internal ActionsBalance HandleActionsBalanceResponse(ICacheEntry entry, RestResponse<ActionsBalance> resp)
        {
            if (resp.IsSuccessful)
            {
                var result = resp.Data;

                if (result != null && result.Status == ResponceStatus.Ok)
                {
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(15);
                    return result;
                }
            }

            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
            return null;
        }

        /// <summary>
        /// Reduces a tag response to names of events that are flags and are marked as both chain
        /// and campaign events. A failed response returns an empty array.
        /// </summary>
        internal string[] HandleUserTagsResponse(ICacheEntry entry, RestResponse<UserTags> resp)
        {
            if (resp.IsSuccessful)
            {
                var result = resp.Data;

                if (result != null && result.Status == ResponceStatus.Ok)
                {
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);

                    var tags = result.Events
                        .Where(item => item.Kind == "flag" && item.IsChainsEvent && item.IsCampaignsEvent)
                        .Select(item => item.Name)
                        .ToArray();

                    _logger.Information("Allowed tags for client from SP: {@Tags}.", tags);

                    return tags;
                }
            }


            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);

            return new string[] { };
        }

        /// <summary>
        /// Three outcomes: status Ok is cached for 15 seconds and returned; a NotFound body is
        /// returned but not kept, so callers such as EnsureGuestCreated can tell a missing guest
        /// from an error; any other failure logs a warning and returns null.
        /// </summary>
        internal UserData HandleUserDataResponse(ICacheEntry entry, RestResponse<UserData> resp)
        {
            if (resp.IsSuccessful)
            {
                var result = resp.Data;

                if (result != null)
                {
                    if (result.Status == ResponceStatus.Ok)
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(15);
                        return result;
                    }

                    _logger
                        .WithoutSentry()
                        .Warning("Запрос на информацию о клиенте был с ошибкой: {@Data}", resp.Data);

                    // A non-Ok body that is not NotFound falls through to the second warning and
                    // returns null.
                    if (result.StatusCode == ResponceStatusCode.NotFound)
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                        return result;
                    }
                }
            }

            _logger
                .WithoutSentry()
                .Warning("Не удалось получить ответ на запрос на информацию о клиенте");

            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);

            return null;
        }

        /// <summary>
        /// Sends only the fields that were given: blank strings and a null gender are left out. The
        /// guest is always identified by the phone in the UserData.
        /// </summary>
        internal UserData UpdateUserData(UserData user, string newBirthDate = null, string newLastName = null,
            string newFirstName = null, string newMiddleName = null, Gender? newGender = null)
        {
            var updateParams = new Dictionary<UpdateUserParam, object>();
            if (!string.IsNullOrWhiteSpace(newBirthDate))
                updateParams.Add(UpdateUserParam.Birthday, newBirthDate);
            if (!string.IsNullOrWhiteSpace(newLastName))
                updateParams.Add(UpdateUserParam.Lastname, newLastName);
            if (!string.IsNullOrWhiteSpace(newFirstName))
                updateParams.Add(UpdateUserParam.Firstname, newFirstName);
            if (!string.IsNullOrWhiteSpace(newMiddleName))
                updateParams.Add(UpdateUserParam.Middlename, newMiddleName);
            // The gender is added as the nullable value itself, which holds a value here because
            // of the HasValue check.
            if (newGender.HasValue)
                updateParams.Add(UpdateUserParam.Gender, newGender);

            // A null user skips the request, and the null result then goes to the error message
            // below.
            var result = user == null
                ? null
                : _userClient
                    .UpdateUser(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, user.Phone), updateParams)
                    ?.Data;

            if (result?.Status != ResponceStatus.Ok)
            {
                _operationService.AddErrorMessage("Не удалось сохранить данные пользователя. Вы можете пропустить этот этап.");
                return null;
            }

            // Removes only the UserData entries with history 1, the default used by GetUserData
            // and GetUserDataByPhone, so the next default lookup fetches the updated profile. Each
            // removal has its own try so that a failure on one key does not skip the other.
            try
            {
                var cacheKeyCard = $"{nameof(UserData)} by card {result.OriginUserId} history 1";
                _appCache.Remove(cacheKeyCard);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }

            try
            {
                var cacheKeyPhone = $"{nameof(UserData)} by phone {result.Phone} history 1";
                _appCache.Remove(cacheKeyPhone);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Collects tags from the given categories in order. Local-config tags come from the
        /// configuration tag list and the others from GetCategoryTags, which is cached for each
        /// category.
        /// </summary>
        private List<TagModel> GetCategoriesTags(params TagCategoryName[] categoryNames)
        {
            var tags = new List<TagModel>();

            foreach (var categoryName in categoryNames)
            {
                if (categoryName == TagCategoryName.FromLocalConfig)
                {
                    tags.AddRange(_tagList?.Select(x => new TagModel
                    {
                        TagValue = x,
                        TagCategory = TagCategoryName.FromLocalConfig
                    }) ?? Enumerable.Empty<TagModel>());
                }
                else
                {
                    tags.AddRange(GetCategoryTags(categoryName));
                }
            }

            // Distinct keeps the first of the tags the comparer treats as equal, so the order of
            // categoryNames decides which category a shared tag keeps.
            return tags?.Distinct(new TagModelValueComparer()).ToList();
        }

        /// <summary>
        /// Reads one attribute list from the guest's attributes and returns the SKUs of its first
        /// element. Each missing piece gives an empty array that is not cached, and any exception,
        /// including one thrown inside the cache factory, is logged and also gives an empty array.
        /// </summary>
        private string[] GetProductListFromUserAttr(
            UserData user,
            Func<UserAttributesResult, List<UserAttributesResultValue>> listGenerator
        )
        {
            try
            {
                if (user == null)
                    throw new ArgumentNullException("user", "Не был переданы данные о клиенте");

                string cacheKey;
                // Guests with an OriginUserId are looked up and cached by card, and the rest by
                // phone.
                if (string.IsNullOrEmpty(user.OriginUserId))
                    cacheKey = "UserAttributes by phone " + user.Phone;
                else
                    cacheKey = "UserAttributes by card " + user.OriginUserId;

                return _appCache.GetOrAdd(
                    cacheKey,
                    (entry) =>
                    {
                        RestResponse<UserAttributes> resp;
                        if (string.IsNullOrEmpty(user.OriginUserId))
                            resp = _userClient.GetUserAttributes(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, user.Phone));
                        else
                            resp = _userClient.GetUserAttributes(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, user.OriginUserId));

                        if (!resp.IsSuccessful)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new string[] { };
                        }

                        var result = resp?.Data;

                        if (result.Status != ResponceStatus.Ok)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new string[] { };
                        }

                        if (result.Result == null)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new string[] { };
                        }

                        if (listGenerator == null)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new string[] { };
                        }

                        // Only the first element of the selected list is used; later elements are
                        // ignored.
                        var item = listGenerator(result.Result)
                                   ?.FirstOrDefault();

                        if (item == null)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new string[] { };
                        }

                        var data = item.Value;
                        if (data == null)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new string[] { };
                        }

                        // The SKU list is cached for 15 seconds only when every step above
                        // succeeded.
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(15);
                        return data.GetSkus().ToArray();
                    }
                );
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while retrieving user attributes: {0}", e.Message);
                return new string[] { };
            }
        }

        /// <summary>
        /// Fetches marketing actions for the guest, by card when OriginUserId is set and otherwise
        /// by phone, and keeps those that are active, have a name and are marked either as a coupon
        /// or as personal. Errors are logged and give an empty array.
        /// </summary>
        private MarketingAction[] HandleMarketingAction(UserData user)
        {
            try
            {
                if (user == null)
                    throw new ArgumentNullException("user", "Не был переданы данные о клиенте");

                string cacheKey;
                if (string.IsNullOrEmpty(user.OriginUserId))
                    cacheKey = "MarketingAction by phone " + user.Phone;
                else
                    cacheKey = "MarketingAction by card " + user.OriginUserId;

                return _appCache.GetOrAdd(
                    cacheKey,
                    (entry) =>
                    {
                        RestResponse<MarketingActions> resp;
                        if (string.IsNullOrEmpty(user.OriginUserId))
                            resp = _userClient.GetMarketingActions(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, user.Phone));
                        else
                            resp = _userClient.GetMarketingActions(new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, user.OriginUserId));

                        if (!resp.IsSuccessful)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new MarketingAction[] { };
                        }

                        var result = resp?.Data;

                        if (result.Status != ResponceStatus.Ok)
                        {
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                            return new MarketingAction[] { };
                        }

                        // The 15-second expiry is set before filtering, so a successful response
                        // is cached even if the filter keeps nothing.
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(15);

                        var activeActions = result.MarketingActionItems
                            .Where(item => item != null)
                            .Where(item => item.Status == 2) // Status 2 - активно
                            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
                            .Where(item =>
                                item.Attributes.Any(attribute => attribute.Key.Equals("type", StringComparison.OrdinalIgnoreCase) &&
                                    attribute.Value.Equals("coupon", StringComparison.OrdinalIgnoreCase)) ||
                                item.Attributes.Any(attribute => attribute.Key.Equals("Personal", StringComparison.OrdinalIgnoreCase) &&
                                    attribute.Value.Equals("1", StringComparison.OrdinalIgnoreCase)))
                            .Select(item => new MarketingAction
                            {
                                Description = item?.Name ?? "Нет описания.",
                            })
                            .ToArray();

                        _logger.Information("Active marketing actions: {@MarketingActions}", activeActions);

                        return activeActions;
                    }
                );
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while retrieving marketing promotions: {0}", e.Message);
                return new MarketingAction[] { };
            }
        }
        /// <summary>
        /// Makes sure the loyalty service knows the order's first customer, creating the guest when
        /// the lookup reports NotFound. It returns true when the guest exists or was created. It
        /// returns false when there is no customer, the client record is missing, the lookup failed
        /// another way, or creation failed.
        /// </summary>
        public bool EnsureGuestCreated(IOrder order, RegistrationType registrationType, IOperationService operationService = null)
        {
            // The optional operation service is used only for the client lookup; everything else
            // still uses the injected one.
            if (operationService == null)
                operationService = _operationService;

            var clientId = order.CustomerIds.FirstOrDefault();
            if (clientId == default)
            {
                return false;
            }

            var client = operationService.GetClientById(clientId);
            if (client == null)
            {
                return false;
            }

            UserData userData = null;
            var userIdParam = default(KeyValuePair<UserIdParam, object>);

            // The main phone is preferred over the card number. With neither, userData stays null
            // and the method returns false.
            var phone = client.Phones.FirstOrDefault(x => x.IsMain)?.Value;
            var card = client.CardNumber;
            if (!string.IsNullOrEmpty(phone))
            {
                userData = GetUserDataByPhone(phone);
                userIdParam = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            }
            else if (!string.IsNullOrEmpty(card))
            {
                userData = GetUserData(card);
                userIdParam = new KeyValuePair<UserIdParam, object>(UserIdParam.Magnetic, card);
            }

            if (userData?.Status != ResponceStatus.Ok)
            {
                // Only a NotFound answer leads to creation; other errors return false so an
                // existing guest is not duplicated.
                if (userData?.StatusCode == ResponceStatusCode.NotFound)
                {
                    // Creates the guest with both identifiers and the profile fields from the
                    // point-of-sale client record. An unspecified gender is sent as null, and the
                    // main email is used if one exists.
                    userData = _userClient.CreateUser(new Dictionary<UserIdParam, object>
                                {
                                    { UserIdParam.Phone, phone },
                                    { UserIdParam.Magnetic, card }
                                }, new Dictionary<CreateUserParam, object>
                                {
                                    { CreateUserParam.Firstname, client.Name },
                                    { CreateUserParam.Lastname, client.Surname },
                                    { CreateUserParam.Birthday, client.BirthDate },
                                    { CreateUserParam.Gender,  client.Gender == Resto.Front.Api.Data.Brd.Gender.NotSpecified ? null : (object)client.Gender },
                                    { CreateUserParam.Email, client.Emails.FirstOrDefault(x => x.IsMain)?.Value }
                                })
                                .Data;

                    if (userData?.Status != ResponceStatus.Ok)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // The registration tag uses the same identifier that was used for the lookup.
                AddRegistrationTypeTag(userIdParam, registrationType);
                return true;
            }

            return true;
        }
    }
}
