namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Информация по клиенту
    /// </summary>
    public class ClientData
    {
        /// <summary>
        /// Ключ для кеширования
        /// </summary>
        public string CacheKey { get; set; }
        /// <summary>
        /// Телефон
        /// </summary>
        public string Phone { get; set; }
        /// <summary>
        /// Карта
        /// </summary>
        public string Card { get; set; }
        /// <summary>
        /// Использовать карту
        /// </summary>
        public bool IsUseCard { get; set; }
    }
}
