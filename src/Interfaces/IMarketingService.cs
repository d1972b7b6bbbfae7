/*
 * The marketing side of order handling: starting, listing a campaign's positions and adding them
 * to an order, using and refunding a coupon on an order, handling a scanned value, finding
 * campaigns by scan or by order, and building cheque markup for chosen campaigns.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface IMarketingService
    {
        void Start();

        ICollection<PositionEntity> GetPositionList(MarketingCampaign marketingCampaign);

        List<string> AddPositionToOrder(ICollection<PositionEntity> positions, IOrder order, IOperationService os = null);

        bool UsageCoupon(IOrder order);

        void RefundCoupon(string couponNumber, IOrder order);

        bool ProcessScannerResult(string scanValue, IOrder order, IOperationService os = null);

        IReadOnlyList<MarketingCampaign> GetMarketingCampaign(string scanResult);

        IReadOnlyList<MarketingCampaign> GetMarketingCampaign(IOrder order);

        XElement GetCouponChequeData(IOrder order, Guid[] marketingCampaignIds);
    }
}
