/*
 * Keeps an order's promocodes as a JSON list of strings in the order's external data under the
 * "promocodes" key, and asks the SailPlay promocode client whether a code exists and can be
 * applied. GetPromocodes is the only reader of the stored list: AddPromocode and GetLastPromocode
 * read through it, while AddPromocode and SetPromocodes write the whole list back through the same
 * key and the same authorised employee credentials. The SailPlay lookups do not touch the stored
 * list; they search by code and the client's phone number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using RestSharp;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Сервис плагина для работы с промокодом заказа
    /// </summary>
    public sealed class OrderPromocodeService : IOrderPromocodeService
    {
        #region Константы

        /// <summary>
        /// Ключ для доступа к внешним данным
        /// </summary>
        private const string _promocodesKey = "promocodes";

        #endregion


        #region Свойства рида

        /// <summary>
        /// Сервис внешних данных
        /// </summary>
        private readonly ISafeExternalDataService _externalDataService;

        /// <summary>
        /// Клиент для работы с данными промокодов SailPlay
        /// </summary>
        private readonly IPromocodeClient _promocodeClient;

        /// <summary>
        /// Авторизованный сотрудник
        /// </summary>
        private readonly ICredentials _credentials;

        /// <summary>
        /// Логгер
        /// </summary>
        private readonly ILogger _logger;

        #endregion


        #region Конструкторы

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="externalDataService">Сервис внешних данных</param>
        /// <param name="promocodeClient">Клиент для работы с данными промокодов SailPlay</param>
        /// <param name="credentials">Авторизованный сотрудник</param>
        /// <param name="logger">Логгер</param>
        public OrderPromocodeService(
            ISafeExternalDataService externalDataService,
            IPromocodeClient promocodeClient,
            ICredentials credentials,
            ILogger logger
        )
        {
            _externalDataService = externalDataService;
            _promocodeClient = promocodeClient;
            _credentials = credentials;
            _logger = logger;
        }

        #endregion


        #region Публичные и внутренние методы

        /// <summary>
        /// Получить последний промокод заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Последний промокод заказа</returns>
        public string GetLastPromocode(IOrder order)
        {
            // GetPromocodes never returns null, so an order with no stored codes gives an empty
            // list and LastOrDefault then returns null.
            var promocodes = GetPromocodes(order);

            return promocodes != null ? promocodes.LastOrDefault() : string.Empty;
        }

        /// <summary>
        /// Добавить промокод
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="promocode">Промокод</param>
        public void AddPromocode(IOrder order, string promocode)
        {
            // Upper-casing before the duplicate check means "promo1" and "PROMO1" count as the
            // same code, provided stored entries were also added here; a null code throws at this
            // call.
            promocode = promocode.ToUpper();

            var promocodes = GetPromocodes(order);
            // The list is written back only when a new code is appended, so adding a duplicate
            // causes no external-data write.
            if (!promocodes.Contains(promocode))
            {
                promocodes.Add(promocode);

                _externalDataService.SafeSetExternalData(
                    _promocodesKey,
                    promocodes.ToJson(Formatting.Indented),
                    order,
                    true,
                    _credentials
                );
            }

            // Logged on every call, including when the code was already present and nothing was
            // saved.
            _logger.Information("В заказ {Num}:{Id} был добавлен промокод {Promo}", order.Number, order.Id, promocode);
        }

        /// <summary>
        /// Получить промокоды заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Список с промокодами</returns>
        public List<string> GetPromocodes(IOrder order)
        {
            var promocodes = new List<string>();

            // A missing or whitespace-only value leaves the list empty instead of being parsed as
            // JSON.
            var data = _externalDataService.SafeGetExternalData(_promocodesKey, order);
            if (!string.IsNullOrWhiteSpace(data))
            {
                promocodes.AddRange(data.GetObjectFromJson<List<string>>());
            }

            return promocodes;
        }

        /// <summary>
        /// Установить промокоды заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="promocodes">Список с промокодами</param>
        public void SetPromocodes(IOrder order, List<string> promocodes)
        {
            // Replaces the stored list as a whole, so passing an empty list clears every code of
            // the order.
            _externalDataService.SafeSetExternalData(
                _promocodesKey,
                promocodes.ToJson(Formatting.Indented),
                order,
                true,
                _credentials
            );
        }

        /// <summary>
        /// Получить информацию о промокоде согласно SailPlay
        /// </summary>
        /// <param name="promocode">Промокод</param>
        /// <param name="phone">Телефон клиента</param>
        /// <returns>Промокод</returns>
        public Promocode GetPromocodeInfo(string promocode, string phone = null)
        {
            // The phone is passed as the Phone identifier even when it is null.
            var result = _promocodeClient.SearchPromocode(
                promocode,
                new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone)
            );

            // A null result or a zero status code gives null; otherwise the first entry whose
            // number matches after upper-casing and trimming both sides, e.g. " abc" matches
            // "ABC". This ignores the response status and CanBeApplied, which CheckPromocode does
            // check.
            return result != null && result.StatusCode != 0
                ? result.Data?.Promocodes?.FirstOrDefault(x =>
                    x.Number.ToUpper().Trim() == promocode.ToUpper().Trim()
                )
                : default(Promocode);
        }

        /// <summary>
        /// Проверить промокод на доступность в SailPlay
        /// </summary>
        /// <param name="promocode">Промокод</param>
        /// <param name="phone">Телефон клиента</param>
        /// <returns>Статус промокода</returns>
        public PromocodeStatus CheckPromocode(string promocode, string phone = null)
        {
            var result = _promocodeClient.SearchPromocode(
                promocode,
                new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone)
            );

            // A null result or a zero status code falls through to the final NotFound.
            if (result != null && result.StatusCode != 0)
            {
                var data = result.Data;
                // A body that is missing or whose status is not Ok counts as not found, just like
                // an empty list.
                if (data is null || data.Status != ResponceStatus.Ok)
                {
                    _logger.Information("Промокод {Promo} не был найден", promocode);
                    return PromocodeStatus.NotFound;
                }

                var promocodes = data.Promocodes;
                if (promocodes is null || promocodes.Count == 0)
                {
                    _logger.Information("Промокод {Promo} не был найден", promocode);
                    return PromocodeStatus.NotFound;
                }

                // Each entry is logged as one string, e.g. "Number: ABC,CanBeApplied: False".
                _logger.Information(
                    "Найдено {Count} промокодов: {Promos}",
                    promocodes.Count,
                    promocodes.Select(x =>
                        string.Join(",", $"Number: {x.Number}", $"CanBeApplied: {x.CanBeApplied}")
                    )
                );

                // Both conditions must hold on the same entry: searching "abc" with only {Number
                // "ABC", CanBeApplied false} returned gives null here and so NotAvailable.
                var promo = promocodes.FirstOrDefault(item =>
                    item.Number.Equals(promocode, StringComparison.OrdinalIgnoreCase) && item.CanBeApplied);

                if (promo != null)
                {
                    _logger.Information("Промокод {Promo} найден и доступен для применения", promocode);
                    return PromocodeStatus.Ok;
                }

                // Reached when codes came back but none both matched the number exactly (ignoring
                // case, not trimming) and could be applied.
                _logger.Information("Промокод {Promo} не доступен для применения", promocode);
                return PromocodeStatus.NotAvailable;
            }

            _logger.Information("Промокод {Promo} не был найден", promocode);
            return PromocodeStatus.NotFound;
        }

        #endregion
    }
}
