/*
 * JSON model of a recommended item, with the same fields as a promotion plus a weight and a weight
 * type.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    public class Recomendation
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }
        [JsonProperty("price")]
        public decimal Price { get; set; }
        /// <summary>
        /// The weight is a string, not a number, and its unit is held separately in weightType.
        /// </summary>
        [JsonProperty("weight")]
        public string Weight { get; set; }
        [JsonProperty("weightType")]
        public string WeightType { get; set; }
    }
}
