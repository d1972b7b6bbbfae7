/*
 * Bundles an order, a coupon and the candidate positions with two callbacks. ViewService fills
 * Result and OnError so the add-position dialog can hand its outcome or failure back.
 */
using System;
using System.Collections.Generic;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Models
{
    public class AddedProductAggregate
    {
        public IOrder Order { get; set; }
     
        public Coupon Coupon { get; set; }
        
        public ICollection<PositionEntity> PositionList { get; set; }
        
        public Action<AddPositionResult> Result { get; set; }
        
        public Action<Exception> OnError { get; set; }
    }
}
