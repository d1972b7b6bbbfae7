/*
 * Response carrying a token string and its lifetime, read from the life_time_token key into
 * ExpiresIn.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class AuthResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        
        [JsonProperty("life_time_token")]
        public int ExpiresIn { get; set; }
    }
}
