/*
 * Check-in response. It inherits the error flag and message, and adds the client, balance and
 * discount.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    public class CheckinResponse: ErrorResponse
    {
        [JsonProperty("client", NullValueHandling = NullValueHandling.Ignore)]
        public ClientInfo Client { get; set; }
        [JsonProperty("balance", NullValueHandling = NullValueHandling.Ignore)]
        public BalanceInfo Balance { get; set; }
        /// <summary>
        /// The discount is nullable, so a missing value stays null instead of becoming zero.
        /// </summary>
        [JsonProperty("discount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Discount { get; set; }
    }
}
