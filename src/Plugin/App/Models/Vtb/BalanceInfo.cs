/*
 * Bonus balance, the maximum that may be applied, and whether SMS confirmation is needed.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    public class BalanceInfo
    {
        [JsonProperty("bonus")]
        public decimal Bonus { get; set; }
        [JsonProperty("max_to_apply")]
        public decimal MaxToApply { get; set; }
        [JsonProperty("sms_confirmation")]
        public bool SmsConfirmation { get; set; }
    }
}
