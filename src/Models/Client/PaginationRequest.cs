/*
 * Generic page request: a page number, a page size under per_page, and a filter of type T
 * serialized under the filter key.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class PaginationRequest<T>
    {
        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("per_page")]
        public int PerPage { get; set; }
        
        [JsonProperty("filter")]
        public T Filter { get; set; }
    }
}
