using System;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// История баллов
    /// </summary>
    public class PointsHistoryRow
    {
        /// <summary>
        /// Идентификатор 
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Дата
        /// </summary>
        public DateTime? DateTime { get; set; }
        /// <summary>
        /// Имя торговой точки
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Вид начисления/списания
        /// </summary>
        public string Action { get; set; }
        /// <summary>
        /// Код
        /// </summary>
        public string OrderNum { get; set; }
        /// <summary>
        /// Начисленные/списанные бонусы
        /// </summary>
        public int? DeltaPoints { get; set; }
        /// <summary>
        /// Название операции
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Описание операции
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Текущий баланс
        /// </summary>
        public int? CurrentPointBalance { get; set; }
    }
}
