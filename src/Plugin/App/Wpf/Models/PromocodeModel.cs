namespace Plugin.App.Wpf.Models
{
    /// <summary>
    /// Модель для промокода.
    /// </summary>
    public class PromocodeModel
    {
        /// <summary>
        /// Имя промокода
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Массив имён акций
        /// </summary>
        public string[] MarketingActionsNames { get; set; }
    }
}
