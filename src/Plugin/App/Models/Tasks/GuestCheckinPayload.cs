/*
 * Payload for a guest check-in task, with snake_case JSON keys. It carries the order id, the
 * guest's phone or card, and the bonus amount to spend with a flag for spending the maximum.
 */
using Newtonsoft.Json;
using System;
namespace Plugin.App.Models.Tasks
{
    /// <inheritdoc />
    public class GuestCheckinPayload
    {
        [JsonProperty("order_id")]
        public Guid OrderId { get; set; }

        [JsonProperty("guest_phone")]
        public string GuestPhone { get; set; }

        [JsonProperty("guest_card")]
        public string GuestCard { get; set; }

        [JsonProperty("bonuses_spend")]
        public decimal BonusesSpend { get; set; }

        [JsonProperty("is_bonuses_spend_max")]
        public bool IsBonusesSpendMax { get; set; }
    }
}
