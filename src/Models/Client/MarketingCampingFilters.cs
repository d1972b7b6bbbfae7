/*
 * Campaign search filter that adds a name to the base IsActive and ShowDeleted flags.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public record MarketingCampingFilters : Filters
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
