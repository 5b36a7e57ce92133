/*
 * Result of a write-off, holding the bonuses spent and an optional warning.
 */
using Newtonsoft.Json;
namespace Plugin.App.Models.Tasks
{
    /// <inheritdoc />
    public class WriteOffResult
    {
        [JsonProperty("bonuses_spend")]
        public decimal BonusesSpend { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string WarnMessage { get; set; }
    }
}
