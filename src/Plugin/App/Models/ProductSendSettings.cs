namespace Plugin.App.Models
{
    /// <summary>
    /// Настройки отправки
    /// </summary>
    public class ProductSendSettings
    {
        /// <summary>
        /// Товары отправлять по идентификатору
        /// </summary>
        public bool SendingById { get; set; }
        /// <summary>
        /// Бренд
        /// </summary>
        public string Brand { get; set; }
    }
}
