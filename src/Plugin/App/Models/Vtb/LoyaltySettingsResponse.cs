/*
 * Loyalty settings. If a key is missing from the JSON, the value keeps its default: phone and card
 * enabled, name "Sailplay".
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    public class LoyaltySettingsResponse
    {
        [JsonProperty("phone")]
        public bool Phone { get; set; } = true;

        [JsonProperty("card")]
        public bool Card { get; set; } = true;

        [JsonProperty("loyalty_name")]
        public string LoyaltyName { get; set; } = "Sailplay";
    }
}
