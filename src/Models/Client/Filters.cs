/*
 * Base filter record with nullable flags. IsActive starts as null and ShowDeleted starts as false,
 * and derived filters add their own fields.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public record Filters
    {
        [JsonProperty("isActive")] 
        public bool? IsActive { get; set; } = null;
        
        [JsonProperty("show_deleted")]
        public bool? ShowDeleted { get; set; } = false;
    }
}
