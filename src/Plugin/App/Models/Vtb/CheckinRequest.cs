/*
 * Check-in request: order id, an identifier type, and the identifier number.
 */
using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    public class CheckinRequest
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }
        [JsonProperty("type")]
        public CheckinIdentifierType Type { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
    }
}
