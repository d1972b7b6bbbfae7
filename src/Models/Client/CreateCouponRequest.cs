/*
 * Body for creating a coupon: its number, the issuing terminal and order, an available usage
 * count, and campaign links given both as a single id and as a collection of ids.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class CreateCouponRequest
    {
        [JsonProperty("number")]
        public string Number { get; set; }
        
        [JsonProperty("issued_terminal_id")]
        public Guid IssuedTerminalId { get; set; }
        
        [JsonProperty("issued_order_number")]
        public string IssuedOrderNumber { get; set; }
        
        [JsonProperty("marketing_campaign_id")]
        public Guid MarketingCampaignId { get; set; }
        
        /// <summary>
        /// Written under its own key next to marketing_campaign_id. With Newtonsoft's default
        /// settings a null collection is still written, as null.
        /// </summary>
        [JsonProperty("marketing_campaign_ids")]
        public ICollection<Guid> MarketingCampaignIds { get; set; }
        
        [JsonProperty("available_usage_amount")]
        public int AvailableUsageAmount { get; set; }
    }
}
