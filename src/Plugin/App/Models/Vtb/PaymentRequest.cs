/*
 * Payment request: order id and decimal sum.
 */
using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    public class PaymentRequest
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }
}
