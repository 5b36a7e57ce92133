using Newtonsoft.Json;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Быстрый чек-ин
    /// </summary>
    public class QuickCheckinData
    {
        /// <summary>
        /// Данные гостя
        /// </summary>
        [JsonProperty("gst")]
        public GuestInfo GuestInfo { get; set; }
        /// <summary>
        /// Промокод
        /// </summary>
        [JsonProperty("p_code")]
        public string Promocode { get; set; }
    }
}
