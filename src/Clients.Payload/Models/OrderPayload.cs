/*
 * Carries one order's identifiers and calculation data as a JSON object, with each property mapped
 * to a snake_case key through Newtonsoft attributes.
 */
using System;
using System.Collections.Generic;
using Clients.SailPlay.Params;
using Newtonsoft.Json;

namespace Clients.Payload.Models
{
    public class OrderPayload
    {
        [JsonProperty("store_department_id")]
        public string StoreDepartmentId { get; set; }
		
		[JsonProperty("terminal_id")]
        public Guid TerminalId { get; set; }
		
        [JsonProperty("component_key")]
        public string ComponentKey { get; set; }

		[JsonProperty("iiko_order_id")]
        public Guid OrderId { get; set; }

        [JsonProperty("sailplay_order_id")]
        public string OrderIdSailPlay { get; set; }

        /// <summary>
        /// Keys are CalcParam values; Newtonsoft writes each dictionary key as a string, so every
        /// entry becomes one property inside order_info.
        /// </summary>
        [JsonProperty("order_info")]
        public Dictionary<CalcParam,object> OrderInfo { get; set; }
    }
}
