/*
 * Error body with an ErrorType enum read from the camelCase errorType key and a message mapped to
 * ErrorMessage.
 */
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client
{
    public class ErrorResponse
    {
        [JsonProperty("errorType")]
        public ErrorType ErrorType { get; set; }
        
        [JsonProperty("message")]
        public string ErrorMessage { get; set; }
    }
}
