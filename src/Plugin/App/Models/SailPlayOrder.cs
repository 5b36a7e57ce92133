using Clients.SailPlay.Models;
using Plugin.App.Services.SailPlay;
using System;
using System.Collections.Generic;

namespace Plugin.App.Models
{
    /// <summary>
    /// Заказ SailPlay
    /// </summary>
    public class SailPlayOrder
    {
        /// <summary>
        /// Идентификатор родительского заказа
        /// </summary>
        public Guid ParentOrderId { get; set; }
        /// <summary>
        /// Код Check-in гостя
        /// </summary>
        public Guid CheckInGuest { get; set; }
        /// <summary>
        /// Код заказа
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// Скидка в баллах
        /// </summary>
        public decimal DiscountPoints { get; set; }
        /// <summary>
        /// Продукты
        /// </summary>
        public Dictionary<int, Product> Products { get; set; }
        /// <summary>
        /// Идентификаторы дочерних заказов
        /// </summary>
        public ICollection<Guid> ChildOrderIds { get; set; }
        /// <summary>
        /// Атрибуты
        /// </summary>
        public OrderAttributes Attributes { get; set; }
    }
}
