/*
 * Coupon search filter that adds number, order number and campaign name text plus a set of
 * statuses. As a derived record it also carries IsActive and ShowDeleted from Filters.
 */
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client
{
    public record CouponFilters : Filters
    {
        [JsonProperty("number")]
        public string Number { get; set; }
        
        [JsonProperty("order_number")]
        public string OrderNumber { get; set; }
        
        [JsonProperty("marketing_campaign_name")]
        public string MarketingCampaignName { get; set; }
        
        [JsonProperty("status")]
        public CouponStatus[] Status { get; set; }
    }
}
