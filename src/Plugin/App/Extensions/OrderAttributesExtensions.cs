using Clients.SailPlay;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для <see cref="IOrder"/>.
    /// </summary>
    public static class OrderAttributesExtensions
    {
        /// <summary>
        /// Записывает в атрибут свойство с ожидаемой скидкой.
        /// </summary>
        public static void SetExpectedDiscount(this IOrder order, CartData cartData, IOrderDiscountService discountService, ISafeExternalDataService externalDataService)
        {
            // The value is written with the current culture's decimal format; the readers parse
            // with the current culture too, so both sides must run under the same culture.
            externalDataService.SafeSetExternalData(ExpectedDiscount, discountService.GetSailPlayDiscount(order, cartData).ToString(), order, true);
        }

        /// <summary>
        /// Получить свойство ожидаемой скидки.
        /// </summary>
        public static decimal? GetExceptedDiscount(this IOrder order, ISafeExternalDataService externalDataService)
        {
            var attContent = externalDataService.SafeGetExternalData(ExpectedDiscount, order);

            // A missing or unparsable value gives null, not zero.
            if (decimal.TryParse(attContent, out var res))
            {
                return res;
            }

            return null;
        }

        /// <summary>
        /// <see langword="true"/>- если СП скидкка не соответствует ожидаемой.
        /// <see langword="false"/>- если СП скидка соответствует ожидаемой.
        /// <see langword="null"/>- если атрибут валидации скидок отсутствует.
        /// </summary>
        public static bool? GetExceptedDiscountMissingAttribute(this IOrder order, IOrderDiscountService discountService, ISafeExternalDataService externalDataService)
        {
            var attContent = externalDataService.SafeGetExternalData(ExpectedDiscount, order);

            // Exact decimal comparison: 10.00 equals 10, while 9.99 against 10 returns true.
            if (decimal.TryParse(attContent, out var res))
            {
                if(discountService.GetOrderDiscount(order) != res)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return null;
        }

        /// <summary>
        /// Записывает свойство таймаута запроса чек ина.
        /// </summary>
        public static void UpdateTimeoutAttribute(this IOrder order, RestSharp.RestResponse<CalcData> resp, ISafeExternalDataService externalDataService)
        {
            // RestSharp reports StatusCode 0 when no HTTP response was received, such as on a
            // timeout; any received status, error codes included, stores false.
            if (resp.StatusCode == 0)
            {
                externalDataService.SafeSetExternalData(TimeoutDataKey, true.ToString(), order, true);
                return;
            }

            externalDataService.SafeSetExternalData(TimeoutDataKey, false.ToString(), order, true);
        }

        /// <summary>
        /// Получить свойство таймаута запроса чек ина.
        /// </summary>
        public static bool? GetTimeoutAttribute(this IOrder order, ISafeExternalDataService externalDataService)
        {
            var attContent = externalDataService.SafeGetExternalData(TimeoutDataKey, order);

            // Only "True" or "False", in any case, parse; a missing or other value gives null.
            if (bool.TryParse(attContent, out var res))
            {
                return res;
            }

            return null;
        }

        /// <summary>
        /// Ключ признака таймаута запроса чек ина.
        /// </summary>
        private const string TimeoutDataKey = "TimeoutData";

        /// <summary>
        /// Ключ ожидаемой СП скидки.
        /// </summary>
        private const string ExpectedDiscount = "ExpectedDiscount";
    }
}
