/*
 * Marketing campaign as read from JSON: the owning organization, the sale points and terminal
 * groups it lists, an active flag, a usage count and position rules keyed by string ids.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class MarketingCampaign
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("description")]
        public string Description {get; set; }
        
        [JsonProperty("organization_id")]
        public Guid OrganizationId { get; set; }
        
        [JsonProperty("sale_points")]
        public ICollection<Guid> SalePoints { get; set; }
        
        [JsonProperty("terminal_groups")]
        public ICollection<Guid> TerminalGroups { get; set; }
        
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }
        
        [JsonProperty("available_usage_amount")]
        public int AvailableUsageAmount { get; set; }
        
        /// <summary>
        /// Положительное число - позиция: сколько баллов начислить за данную позицию. К примеру {"1":10} - за позицию с ид 1 начислять 10 баллов.
        /// </summary>
        [JsonProperty("trigger_position")]
        public Dictionary<string, int> TriggerPosition { get; set; }
        
        /// <summary>
        /// Unlike TriggerPosition, this is a plain list of position ids with no point values
        /// attached.
        /// </summary>
        [JsonProperty("redeem_position")]
        public ICollection<string> RedeemPosition { get; set; }
        
        /// <summary>
        /// UpdateAt is nullable, so it stays null when the key is absent or null in the JSON.
        /// </summary>
        [JsonProperty("create_at")]
        public DateTimeOffset CreateAt { get; set; }
        
        [JsonProperty("update_at")]
        public DateTimeOffset? UpdateAt { get; set; }
    }
}
