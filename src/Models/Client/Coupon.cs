/*
 * Coupon record exchanged as JSON and also stored with LiteDB, where BsonIgnore keeps the derived
 * campaign map out of storage. It holds the issuing and using terminals and order numbers, usage
 * counts, campaign links and timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client
{
    public class Coupon
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("number")]
        public string Number { get; set; }
        
        [JsonProperty("status")]
        public CouponStatus Status { get; set; }

        [JsonProperty("available_usage_amount")]
        public int AvailableUsageAmount { get; set; }

        [JsonProperty("usage_amount")]
        public int UsageAmount { get; set; }

        [JsonProperty("issued_terminal_id")]
        public Guid IssuedTerminalId { get; set; }
        
        /// <summary>
        /// Nullable, unlike IssuedTerminalId, so a coupon can be held with no usage terminal set.
        /// </summary>
        [JsonProperty("usage_terminal_id")]
        public Guid? UsageTerminalId { get; set; }
        
        [JsonProperty("issued_order_number")]
        public string IssuedOrderNumber { get; set; }
        
        [JsonProperty("usage_order_number")]
        public string UsageOrderNumber { get; set; }

        [JsonProperty("marketing_campaign_id")]
        public Guid MarketingCampaignId { get; set; }
        
        [JsonProperty("marketing_campaigns")]
        public Dictionary<string, string> MarketingCampaignData { get; set; }
        
        /// <summary>
        /// Rebuilt on every read from MarketingCampaignData by parsing each string key as a Guid.
        /// It is null when that data is null, and Guid.Parse throws FormatException on any key that
        /// is not a Guid. Both serializers ignore it, so only the raw string map is written.
        /// </summary>
        [JsonIgnore]
        [BsonIgnore]
        public IReadOnlyDictionary<Guid, string> MarketingCampaigns =>
            MarketingCampaignData?.ToDictionary(
                x => Guid.Parse(x.Key),
                x => x.Value
            );
        
        [JsonProperty("marketing_campaign_name")]
        public string MarketingCampaignName { get; set; }

        [JsonProperty("create_at")]
        public DateTimeOffset CreateAt { get; set; }
        
        [JsonProperty("update_at")]
        public DateTimeOffset? UpdateAt { get; set; }
    }
}
