/*
 * Exposes coupons and marketing campaigns as read-only observable collections, and takes coupon
 * changes: creating one for an order and campaigns, which returns a string, and using or refunding
 * one under an order number.
 */
using System;
using System.Collections.ObjectModel;
using Plugin.App.Models.Client;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface ISyncService
    {
        ReadOnlyObservableCollection<Coupon> Coupons { get; }

        ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns { get; }

        void Start();

        string CreateCoupon(IOrder order, Guid[] marketingCampaignIds);

        void UpdateCoupon(Guid couponId, int usageAmount, string orderNumber);

        void RefundCoupon(Guid couponId, string orderNumber);
    }
}
