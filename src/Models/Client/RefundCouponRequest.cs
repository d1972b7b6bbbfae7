/*
 * Body of the refund call: the coupon id and the order number of its usage, as snake_case JSON.
 */
using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class RefundCouponRequest
    {
        [JsonProperty("coupon_id")]
        public Guid CouponId { get; set; }

        [JsonProperty("usage_order_number")]
        public string UsageOrderNumber { get; set; }
    }
}
