/*
 * Client personal data. The birthday is nullable, so an absent date stays null.
 */
using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    public class ClientInfo
    {
        [JsonProperty("surname")]
        public string Surname { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("birthday")]
        public DateTime? Birthday { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
    }
}
