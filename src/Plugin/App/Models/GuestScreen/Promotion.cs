/*
 * JSON model of one promotion, made up of its name, tags, image URL and decimal price, each under
 * a lowercase key.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    public class Promotion
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }
        [JsonProperty("price")]
        public decimal Price { get; set; }
    }
}
