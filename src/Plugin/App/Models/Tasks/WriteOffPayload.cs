/*
 * Payload for a bonus write-off task, holding the order id, the amount, and a flag for the
 * maximum.
 */
using Newtonsoft.Json;
using System;
namespace Plugin.App.Models.Tasks
{
    /// <inheritdoc />
    public class WriteOffPayload
    {
        [JsonProperty("order_id")]
        public Guid OrderId { get; set; }
        [JsonProperty("bonuses_spend")]
        public decimal BonusesSpend { get; set; }
        [JsonProperty("is_bonuses_spend_max")]
        public bool IsBonusesSpendMax { get; set; }
    }
}
