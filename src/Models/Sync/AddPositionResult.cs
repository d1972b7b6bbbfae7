/*
 * Outcome of adding positions: the product names added, the coupon number and a usage amount.
 * ChequeProcessor reads it back from CouponExtData on refund.
 */
using System.Collections.Generic;

namespace Plugin.App.Models.Sync
{
    public class AddPositionResult
    {
        public List<string> ProductName { get; set; }
        
        public string CouponNumber { get; set; }
        
        public int UsageAmount { get; set; }
    }
}
