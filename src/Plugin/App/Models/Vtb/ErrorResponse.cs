/*
 * Error flag and optional message; CheckinResponse inherits from this class.
 */
using Newtonsoft.Json;
namespace Plugin.App.Models.Vtb
{
    public class ErrorResponse
    {
        [JsonProperty("error")]
        public bool Error { get; set; }

        [JsonProperty("error_message", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }
    }
}
