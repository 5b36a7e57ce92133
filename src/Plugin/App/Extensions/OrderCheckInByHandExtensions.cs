using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для <see cref="IOrder"/>.
    /// </summary>
    public static class OrderCheckInByHandExtensions
    {
        /// <summary>
        /// Записывает флаг, был ли клиент авторизован без запроса идентификатора.
        /// </summary>
        public static void SetCheckInByHand(this IOrder order, bool value, ISafeExternalDataService externalDataService, ILogger logger)
        {
            // The value is stored as bool.ToString() text ("True" or "False"), which bool.TryParse
            // below reads back without regard to case.
            externalDataService.SafeSetExternalData(CheckInByHandKey, value.ToString(), order);
            logger.Debug("Заказ №{Number}. По ключу {Key} было записано значение {Value}", order.Number, CheckInByHandKey, value);
        }

        /// <summary>
        /// Получить данные о том, был ли клиент авторизован без запроса идентификатора
        /// </summary>
        public static bool? GetCheckInByHand(this IOrder order, ISafeExternalDataService externalDataService)
        {
            var value = externalDataService.SafeGetExternalData(CheckInByHandKey, order);

            // Null means the flag was never set or the stored text is not a boolean, which lets
            // callers tell "unknown" apart from an explicit false.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (bool.TryParse(value, out var parseValue))
                return parseValue;

            return null;
        }

        /// <summary>
        /// Ключ.
        /// </summary>
        private const string CheckInByHandKey = "CheckInByHandKey";
    }
}
