using System;
using Newtonsoft.Json;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Field names in JSON come from the JsonProperty keys, not the property names, so a key string
    /// must be kept exactly as written or the output changes. Members marked
    /// NullValueHandling.Ignore are left out of the JSON entirely when null. Members without it are
    /// always written. OpenDateTime, WriteOff and NotDiscount are value types, so they always carry
    /// a value: the default DateTime or false when never set. The unmarked strings (PaymentMethod,
    /// DeliveryType, PluginVersion, OrderStatus, RestaurantName, TerminalGroupName, TerminalName)
    /// are written as explicit nulls when unset. The nullable flags such as IsOrderSplit, Timeout
    /// and CheckInByHand therefore have three states: absent, false or true. Turning one into a
    /// plain bool would make it always present and default to false.
    /// </summary>
    public class OrderAttributes
    {
        /// <summary>
        /// Способ оплаты
        /// </summary>
        [JsonProperty("payment_method")]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Способ заказа
        /// </summary>
        [JsonProperty("delivery_type")]
        public string DeliveryType { get; set; }

        /// <summary>
        /// Время создания заказа
        /// </summary>
        [JsonProperty("open_date_time")]
        public DateTime OpenDateTime { get; set; }

        /// <summary>
        /// Время закрытия заказа
        /// </summary>
        [JsonProperty("close_sate_time", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? CloseDateTime { get; set; }

        /// <summary>
        /// Идентификатор кассира
        /// </summary>
        [JsonProperty("cashier_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? CashierId { get; set; }

        /// <summary>
        /// Имя кассира
        /// </summary>
        [JsonProperty("cashier_name", NullValueHandling = NullValueHandling.Ignore)]
        public string CashierName { get; set; }

        /// <summary>
        /// Идентификатор официанта
        /// </summary>
        [JsonProperty("waiter_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? WaiterId { get; set; }

        /// <summary>
        /// Имя официанта
        /// </summary>
        [JsonProperty("waiter_name", NullValueHandling = NullValueHandling.Ignore)]
        public string WaiterName { get; set; }

        /// <summary>
        /// Баланс баллов на момент оформления заказа
        /// </summary>
        [JsonProperty("before_total_points", NullValueHandling = NullValueHandling.Ignore)]
        public int? BeforeTotalPoints { get; set; }

        /// <summary>
        /// Источник заказа
        /// </summary>
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        /// <summary>
        /// Признак списания баллов
        /// </summary>
        [JsonProperty("write_off")]
        public bool WriteOff { get; set; }

        /// <summary>
        /// Признак проставления
        /// </summary>
        [JsonProperty("check_in_by_hand", NullValueHandling = NullValueHandling.Ignore)]
        public bool? CheckInByHand { get; set; }

        /// <summary>
        /// Признак действия "Не начислять баллы"
        /// </summary>
        [JsonProperty("not_discount")]
        public bool NotDiscount { get; set; }

        /// <summary>
        /// Размер скидки (-)
        /// </summary>
        [JsonProperty("external_discount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? ExternalDiscount { get; set; }

        /// <summary>
        /// Сумма оплат заказа внешними скидками (iikoCard, списание)
        /// </summary>
        [JsonProperty("external_discount_payment", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? ExternalDiscountPayment { get; set; }

        /// <summary>
        /// Версия плагина
        /// </summary>
        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; }

        /// <summary>
        /// Статус заказа из iiko
        /// </summary>
        [JsonProperty("order_status")]
        public string OrderStatus { get; set; }

        /// <summary>
        /// Имя ресторана
        /// </summary>
        [JsonProperty("restaurant_name")]
        public string RestaurantName { get; set; }

        /// <summary>
        /// Имя группы рабочих мест
        /// </summary>
        [JsonProperty("terminal_group_name")]
        public string TerminalGroupName { get; set; }

        /// <summary>
        /// Имя рабочего места
        /// </summary>
        [JsonProperty("terminal_name")]
        public string TerminalName { get; set; }

        /// <summary>
        /// Признак заказов у которых был произведен сплит
        /// </summary>
        [JsonProperty("is_order_split", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsOrderSplit { get; set; }

        /// <summary>
        /// Гуиды чайлдов, разделённые либо запятой, либо точкой с запятой
        /// </summary>
        [JsonProperty("child_orders", NullValueHandling = NullValueHandling.Ignore)]
        public string ChildOrders { get; set; }
        /// <summary>
        /// Признак таймаута при отправке заказа в иику
        /// </summary>
        [JsonProperty("timeout", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Timeout { get; set; }

        /// <summary>
        /// Признак баг с таймаутом 
        /// </summary>
        [JsonProperty("expected_discount_missing", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ExpectedDiscountMissing { get; set; }



    }
}
