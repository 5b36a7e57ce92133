/*
 * Builds and shortens order number strings. GetOrderNum joins a number and an id as "number / id",
 * and PrettifyOrderNum takes the part before the first " / " and prefixes "№". GetSailPlayNumber
 * keeps the last four characters, left-padded with zeros.
 */
using System;
using System.Linq;
using Serilog;

namespace Plugin.App.Helpers
{
    /// <summary>
    /// Работа с номерами заказов для СП
    /// </summary>
    public static class OrderNumSailPlayHelper
    {
        public static string PrettifyOrderNum(string orderNum, ILogger logger)
        {
            try
            {
                // A limit of 2 splits only at the first separator, so "15 / <id>" gives "№15".
                // Null input gives just "№".
                var splitted = orderNum?.Split(new[] { " / " }, 2, StringSplitOptions.None);
                return "№" + splitted?[0];
            }
            catch (Exception ex)
            {
                logger?.Warning("Failed to get order number: {ErrorMessage}", ex.Message);
                return "Не удалось получить номер заказа.";
            }
        }

        /// <summary>
        /// Сформировать номер заказа
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="number">Номер заказа</param>
        public static string GetOrderNum(this Guid orderId, int number) 
        {
            // An empty Guid is rejected, so every built number carries a real id.
            if (orderId == default)
                throw new ArgumentNullException(nameof(orderId));

            return $"{number} / {orderId}";
        }

        public static string GetSailPlayNumber(string orderNumber)
        {
            // Example: "12345" gives "2345" and "7" gives "0007". Null input throws.
            return new string(orderNumber.Reverse().Take(4).Reverse().ToArray()).PadLeft(4, '0');
        }
    }
}
