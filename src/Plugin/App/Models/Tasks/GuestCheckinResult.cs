/*
 * Result of a guest check-in task: the calculation data and, optionally, a warning message and a
 * write-off result.
 */
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;

namespace Plugin.App.Models.Tasks
{
    /// <inheritdoc />
    public class GuestCheckinResult
    {
        [JsonProperty("calc_data")]
        public CalcData CalcData { get; set; }
        /// <summary>
        /// With NullValueHandling.Ignore, a null message is left out when this object is
        /// serialized.
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string WarnMessage { get; set; }
        [JsonProperty("write_off_result", NullValueHandling = NullValueHandling.Ignore)]
        public WriteOffResult WriteOffResult { get; set; }
    }
}
