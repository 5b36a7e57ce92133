using Newtonsoft.Json;
using Plugin.App.Extensions;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Идентификация гостя
    /// </summary>
    public class GuestInfo
    {
        /// <summary>
        /// Номер телефона
        /// </summary>
        [JsonProperty("p_n")]
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Нормализованный номер телефона
        /// </summary>
        public string PhoneNumberNormalize => PhoneNumber.NormalizePhoneNumber();
        /// <summary>
        /// Номер кода
        /// </summary>
        [JsonProperty("c_n")]
        public string CodeNumber { get; set; }
    }
}
