using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для <see cref="IOrder"/>.
    /// </summary>
    public static class ParentOrderExtensions
    {
        /// <summary>
        /// Получает id родительской сделки.
        /// </summary>
        /// <param name="order">Даннаые сделки.</param>
        /// <param name="safeExternalDataService">Данные плагина.</param>
        public static Guid? GetParentId(this IOrder order, ISafeExternalDataService safeExternalDataService)
        {
            // A null service or unparsable text leaves parentId as Guid.Empty, which is returned
            // as null, so a stored empty Guid also reads back as no parent.
            Guid.TryParse(safeExternalDataService?.SafeGetExternalData(ParentOrderIdKey, order), out var parentId);

            if (parentId == Guid.Empty)
                return null;

            return parentId;
        }

        /// <summary>
        /// Записывает id родительской сделки.
        /// </summary>
        /// <param name="order">Даннаые сделки.</param>
        /// <param name="parentId">id родительской сделки.</param>
        /// <param name="safeExternalDataService">Данные плагина.</param>
        public static void SetParentId(this IOrder order, Guid parentId, ISafeExternalDataService safeExternalDataService)
            => safeExternalDataService.SafeSetExternalData(ParentOrderIdKey, parentId.ToString(), order, withResend: true);

        /// <summary>
        /// Получает номер родительской сделки.
        /// </summary>
        /// <param name="order">Даннаые сделки.</param>
        /// <param name="safeExternalDataService">Данные плагина.</param>
        public static int? GetParentNumber(this IOrder order, ISafeExternalDataService safeExternalDataService)
        {
            // A null service, a missing value or non-numeric text all return null.
            if (!int.TryParse(safeExternalDataService?.SafeGetExternalData(ParentOrderNumberKey, order), out var parentNumber))
                return null;

            return parentNumber;
        }

        /// <summary>
        /// Записывает номер родительской сделки.
        /// </summary>
        /// <param name="order">Даннаые сделки.</param>
        /// <param name="parentNumber">Номер родительской сделки.</param>
        /// <param name="safeExternalDataService">Данные плагина.</param>
        public static void SetParentNumber(this IOrder order, int parentNumber, ISafeExternalDataService safeExternalDataService)
            => safeExternalDataService.SafeSetExternalData(ParentOrderNumberKey, parentNumber.ToString(), order, withResend: true);

        /// <summary>
        /// Получает количество ожидаемых бонусов родительской сделки.
        /// </summary>
        /// <param name="order">Даннаые сделки.</param>
        /// <param name="safeExternalDataService">Данные плагина.</param>
        public static decimal? GetParentProvisionalPoints(this IOrder order, ISafeExternalDataService safeExternalDataService)
        {
            // Parsed with the current culture, matching the ToString used in
            // SetParentProvisionalPoints.
            if (!decimal.TryParse(safeExternalDataService?.SafeGetExternalData(ParentProvisionalPointsKey, order), out var parentPoints))
                return null;

            return parentPoints;
        }

        /// <summary>
        /// Записывает количество ожидаемых бонусов родительской сделки.
        /// </summary>
        /// <param name="order">Даннаые сделки.</param>
        /// <param name="parentPoints">Количество ожидаемых бонусов в чеке.</param>
        /// <param name="safeExternalDataService">Данные плагина.</param>
        public static void SetParentProvisionalPoints(this IOrder order, decimal parentPoints, ISafeExternalDataService safeExternalDataService)
            => safeExternalDataService.SafeSetExternalData(ParentProvisionalPointsKey, parentPoints.ToString(), order, withResend: true);

        /// <summary>
        /// Возвращает все заказы из Id
        /// </summary>
        /// <param name="order"></param>
        /// <param name="operationService"></param>
        /// <param name="safeExternalDataService"></param>
        /// <returns></returns>
        public static List<IOrder> GetChildOrders(this IOrder order, IOperationService operationService, ISafeExternalDataService safeExternalDataService)
        {
            // Whatever TryGetOrderById returns for each id is added without filtering, in the
            // stored id order.
            var list = new List<IOrder>();

            foreach (var id in order.GetChildIds(safeExternalDataService))
            {
                list.Add(operationService.TryGetOrderById(id));
            }

            return list;
        }

        /// <summary>
        /// Получить данные об id дочерних заказов.
        /// </summary>
        public static ICollection<Guid> GetChildIds(this IOrder order, ISafeExternalDataService safeExternalDataService)
        {
            // Expects the comma-separated form written by SetChildIds, e.g. "id1,id2"; empty and
            // unparsable pieces are skipped, duplicates are kept.
            var value = safeExternalDataService?.SafeGetExternalData(ChildIdsKey, order);

            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<Guid>();

            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s =>
                {
                    if (!Guid.TryParse(s, out var guid))
                        return (Guid?)null;

                    return guid;
                })
                .Where(g => g.HasValue)
                .Select(g => g.Value)
                .ToList();
        }

        /// <summary>
        /// Записать данные об id дочерних заказов.
        /// </summary>
        public static void SetChildIds(this IOrder order, ICollection<Guid> childIds, ISafeExternalDataService safeExternalDataService)
        {
            // A null or empty collection writes null rather than an empty string, and GetChildIds
            // returns an empty array either way.
            if (childIds is null || childIds.Count == 0)
            {
                safeExternalDataService.SafeSetExternalData(ChildIdsKey, null, order, withResend: true);
                return;
            }

            // Guid.ToString uses the hyphenated form with no commas, so splitting on ',' reads the
            // ids back unchanged.
            var value = string.Join(",", childIds);

            safeExternalDataService.SafeSetExternalData(ChildIdsKey, value, order, withResend: true);
        }

        /// <summary>
        /// Ключ с информацией о id дочерних заказов.
        /// </summary>
        private const string ChildIdsKey = "ChildIds";

        /// <summary>
        /// Ключ с информацией о id родительского заказа.
        /// </summary>
        private const string ParentOrderIdKey = "ParentOrderId";

        /// <summary>
        /// Ключ с информацией о номере родительского заказа.
        /// </summary>
        private const string ParentOrderNumberKey = "ParentOrderNumber";

        /// <summary>
        /// Ключ с информацией о количестве ожидаемых бонусов.
        /// </summary>
        private const string ParentProvisionalPointsKey = "ParentProvisionalPoints";



    }
}
