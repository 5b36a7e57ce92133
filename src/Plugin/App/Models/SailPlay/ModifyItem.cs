using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Модификатор продукта
    /// </summary>
    public class ModifyItem : ReactiveObject
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        [Reactive]
        public Guid Id { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        [Reactive]
        public string Name { get; set; }
        /// <summary>
        /// Количество
        /// </summary>
        [Reactive]
        public int Amount { get; set; }
        /// <summary>
        /// Максимальное количество
        /// </summary>
        [Reactive]
        public int MaxAmount { get; set; }
        /// <summary>
        /// Есть всегда полный объем
        /// </summary>
        [Reactive]
        public bool IsFullAmount { get; set; }
    }
}
