namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Предпочтение клиента
    /// </summary>
    public class PreferenceItem
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Промокод
        /// </summary>
        public string PromoCode { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Алиас
        /// </summary>
        public string Alias { get; set; }
        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }
    }
}
