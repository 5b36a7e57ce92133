/*
 * Stores, per order, which client identifier (phone or card) a check-in used, kept in the order's
 * external data under one key. The public GetCheckinType reads the stored value through the
 * private overload. It then passes that value, with the phone and card known now, to
 * EnsureCheckInTypeIsCorrect. That method keeps the value when the matching identifier is present
 * and otherwise rewrites it through SetCheckInType. So a read can also write to the order, and
 * each rewrite is logged at debug level.
 */
using System;
using Plugin.App.Enums;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для <see cref="IOrder"/>.
    /// </summary>
    public static class OrderCheckInTypeExtensions
    {
        /// <summary>
        /// The value stored here is checkInType.ToString(), which for a defined member is its name,
        /// so Enum.TryParse can read it back.
        /// </summary>
        private const string CheckInTypeKey = "CheckInType";

        /// <summary>
        /// Записывает тип идентификатора клиента, который был использован для чекина.
        /// </summary>
        public static void SetCheckInType(this IOrder order, CheckInType checkInType, ISafeExternalDataService externalDataService, ILogger logger)
        {
            externalDataService.SafeSetExternalData(CheckInTypeKey, checkInType.ToString(), order);
            // Enum.GetName returns null for a value that is not a defined member, so such a value
            // would be logged as empty.
            logger.Debug("Заказ №{Number}. По ключу {Key} было записано значение {Value}", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), checkInType));
        }

        /// <summary>
        /// Получить тип идентификатора клиента, который был использован для чекина.
        /// </summary>
        public static CheckInType GetCheckinType(this IOrder order, string phone, string card, ISafeExternalDataService externalDataService, ILogger logger)
        {
            // This calls the private three-argument overload, not itself, because no phone or card
            // is passed.
            var currentExternal = order.GetCheckinType(externalDataService, logger);

            // Reconciliation may overwrite the stored value, so callers get the corrected type,
            // which may differ from what was stored.
            currentExternal = EnsureCheckInTypeIsCorrect(order, currentExternal, phone, card, externalDataService, logger);

            return currentExternal;
        }

        /// <summary>
        /// Получить тип идентификатора клиента, который был использован для чекина.
        /// </summary>
        private static CheckInType GetCheckinType(this IOrder order, ISafeExternalDataService externalDataService, ILogger logger)
        {
            var value = externalDataService.SafeGetExternalData(CheckInTypeKey, order);

            // An absent or empty value means no type was ever recorded. Whitespace-only text is
            // not caught here and goes on to parsing.
            if (string.IsNullOrEmpty(value))
                return CheckInType.Unknown;

            // The TryParse result is ignored. On unparseable text checkInType keeps
            // default(CheckInType), the enum's zero value. Numeric text such as "7" also parses,
            // even when 7 is not a defined member.
            Enum.TryParse(value, out CheckInType checkInType);

            return checkInType;
        }

        /// <summary>
        /// Провести проверку на корректность данных о типе идентификатора.
        /// </summary>
        private static CheckInType EnsureCheckInTypeIsCorrect(
            IOrder order,
            CheckInType checkInType,
            string phone,
            string card,
            ISafeExternalDataService externalDataService,
            ILogger logger)
        {
            // Whitespace-only phone or card counts as absent.
            var hasPhone = !string.IsNullOrWhiteSpace(phone);
            var hasCard = !string.IsNullOrWhiteSpace(card);

            // A stored Phone is kept while a phone is present. Otherwise it falls back to Card
            // when a card exists, else to Unknown, and the new value is saved. Example: stored
            // Phone, empty phone and card "123" gives Card, which is written and returned.
            if (checkInType == CheckInType.Phone)
            {
                if (hasPhone)
                    return CheckInType.Phone;
                if (hasCard)
                {
                    var newType = CheckInType.Card;
                    logger.Debug("Заказ №{Number}. Значение по ключу {Key} будет изменено на {NewValue}, т.к. номер телефона был пуст", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), newType));
                    SetCheckInType(order, newType, externalDataService, logger);
                    return newType;
                }
                else
                {
                    var newType = CheckInType.Unknown;
                    logger.Debug("Заказ №{Number}. Значение по ключу {Key} будет изменено на {NewValue}, т.к. номер телефона и карты были пусты", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), newType));
                    SetCheckInType(order, newType, externalDataService, logger);
                    return newType;
                }
            }

            // This mirrors the phone branch, with the card checked first.
            if (checkInType == CheckInType.Card)
            {
                if (hasCard)
                    return CheckInType.Card;
                if (hasPhone)
                {
                    var newType = CheckInType.Phone;
                    logger.Debug("Заказ №{Number}. Значение по ключу {Key} будет изменено на {NewValue}, т.к. номер карты был пуст", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), newType));
                    SetCheckInType(order, newType, externalDataService, logger);
                    return newType;
                }
                else
                {
                    var newType = CheckInType.Unknown;
                    logger.Debug("Заказ №{Number}. Значение по ключу {Key} будет изменено на {NewValue}, т.к. номер карты и телефона были пусты", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), newType));
                    SetCheckInType(order, newType, externalDataService, logger);
                    return newType;
                }
            }

            // This is reached when the stored type is neither Phone nor Card, for example Unknown
            // or the zero value from a failed parse. When both identifiers are present, Card wins
            // because it is tested first.
            if (hasCard)
            {
                var newType = CheckInType.Card;
                logger.Debug("Заказ №{Number}. По ключу {Key} будет присвоено значение {NewValue}, т.к. чекин был выполнен без участия плагина.", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), newType));
                SetCheckInType(order, newType, externalDataService, logger);
                return newType;
            }

            if (hasPhone)
            {
                var newType = CheckInType.Phone;
                logger.Debug("Заказ №{Number}. По ключу {Key} будет присвоено значение {NewValue}, т.к. чекин был выполнен без участия плагина.", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), newType));
                SetCheckInType(order, newType, externalDataService, logger);
                return newType;
            }

            // Unlike the branches above, nothing is written here, so the same check and error log
            // repeat on every later call.
            logger.WithoutSentry().Error("Заказ {Number}:{Id}. Не удалось получить тип чекина.", order.Number, order.Id);
            return CheckInType.Unknown;
        }
    }
}
