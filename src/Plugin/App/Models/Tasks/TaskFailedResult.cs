/*
 * Error message returned when a task fails.
 */
using Newtonsoft.Json;
namespace Plugin.App.Models.Tasks
{
    /// <inheritdoc />
    public class TaskFailedResult
    {
        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }
    }
}
