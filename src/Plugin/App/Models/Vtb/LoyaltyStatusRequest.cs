/*
 * Request holding only the order id.
 */
using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    public class LoyaltyStatusRequest
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }
    }
}
