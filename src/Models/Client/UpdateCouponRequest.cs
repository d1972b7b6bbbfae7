/*
 * Body of the use call: the coupon id, the order number it is used on and the amount used, as
 * snake_case JSON.
 */
using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class UpdateCouponRequest
    {
        [JsonProperty("coupon_id")]
        public Guid CouponId { get; set; }

        [JsonProperty("usage_order_number")]
        public string UsageOrderNumber { get; set; }

        [JsonProperty("usage_amount")]
        public int UsageAmount { get; set; }
    }
}
