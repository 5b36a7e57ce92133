using System;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// История заказов
    /// </summary>
    public class OrderHistoryRow
    {
        /// <summary>
        /// Идентификатор 
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Дата
        /// </summary>
        public DateTimeOffset DateTime { get; set; }
        /// <summary>
        /// Код
        /// </summary>
        public string OrderNum { get; set; }
        /// <summary>
        /// Итоговая сумма
        /// </summary>
        public string OrderPrice { get; set; }
    }
}
