/*
 * Exercises the marketing service through a host running the plug-in. It covers scanning a coupon
 * at the order button, the reasons a scan is refused, which campaigns an order's items trigger,
 * and adding refill positions without an operation caller. Each test starts its own host and waits
 * for campaigns to sync. Results are read from the order's external data, the host log or the
 * returned values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Plugin.App.Enums;
using Plugin.App.Models.Client;
using Xunit;

namespace Plugin.Tests
{
    [Collection("host")]
    public class MarketingServiceTests
    {
        [Fact]
        public void Order_button_scan_of_a_valid_coupon_stores_refill_data_and_coupon_data()
        {
            using var test = new TestHost().WaitForCampaigns();
            var coupon = test.IssueCoupon(RefillService.CoffeeRefill);
            var order = test.Order("3001");

            // The host hands this barcode to the plug-in when the order button is pressed. Coupon
            // scans are the cpn:: prefix followed by the coupon number.
            test.Host.BarcodeAtReader = "cpn::" + coupon.Number;
            test.Host.PressOrderButton(order);

            // The order holds only product 3001, so refill_data records the coupon with items_qty
            // 0, while CouponExtData carries the coupon's own data.
            Assert.Equal($"{{\"coupon\":\"{coupon.Number}\",\"items_qty\":0}}", order.ExternalData["refill_data"]);
            Assert.Contains($"\"CouponNumber\":\"{coupon.Number}\"", order.ExternalData["CouponExtData"]);
            // Scanning the same coupon again at the host returns false.
            Assert.False(test.Host.ScanBarcode("cpn::" + coupon.Number));
        }

        [Fact]
        public void Scan_that_cannot_be_applied_shows_why_and_stores_nothing()
        {
            using var test = new TestHost().WaitForCampaigns();
            var order = test.Order("3001");
            // Calls the scanner handler directly against one order, so each refusal can be matched
            // with its log message.
            bool Scan(string code) => test.Marketing.ProcessScannerResult(code, order);

            // Each case fails a different check in turn: a code without the cpn:: prefix, an
            // unknown number, a coupon from an inactive campaign, and one whose SKU the outlet
            // does not sell.
            Assert.False(Scan("2001"));
            Assert.Contains("This scan result is not a valid coupon.", test.Log);

            Assert.False(Scan("cpn::CPN000000000000"));
            Assert.Contains("Coupon [CPN000000000000] not found", test.Log);

            Assert.False(Scan("cpn::" + test.IssueCoupon(RefillService.InactiveLemonade).Number));
            Assert.Contains("This coupon can’t be applied to the order.", test.Log);

            Assert.False(Scan("cpn::" + test.IssueCoupon(RefillService.PastryNotInOutlet).Number));
            Assert.Contains("Dishes with SKU `4001` are not available in the outlet.", test.Log);

            // None of the refused scans leaves coupon data on the order.
            Assert.False(order.ExternalData.ContainsKey("CouponExtData"));
        }

        [Fact]
        public void Newer_campaigns_consume_trigger_items_first()
        {
            using var test = new TestHost().WaitForCampaigns();
            // Builds a fresh order holding the given number of 1001 items and returns the names of
            // the campaigns it triggers, in the order returned.
            string[] Campaigns(int coffees) => test.Marketing.GetMarketingCampaign(test.Order("1001", coffees)).Select(x => x.Name).ToArray();

            // One item matches only Coffee refill. Two are claimed by Coffee lover alone. Three
            // leave one over for Coffee refill. An order with no trigger item yields null, not an
            // empty list.
            Assert.Equal(new[] { "Coffee refill" }, Campaigns(1));
            Assert.Equal(new[] { "Coffee lover" }, Campaigns(2));
            Assert.Equal(new[] { "Coffee lover", "Coffee refill" }, Campaigns(3));
            Assert.Null(test.Marketing.GetMarketingCampaign(test.Order("2001")));

            // A newer inactive campaign with the same trigger claims nothing.
            test.PublishCampaign(SyncEvent.Create, new MarketingCampaign
                                                   {
                                                       Id = Guid.NewGuid(),
                                                       Name = "Coffee, inactive",
                                                       TriggerPosition = new Dictionary<string, int> { ["1001"] = 1 },
                                                       CreateAt = DateTimeOffset.UtcNow
                                                   });
            // The campaign arrives over the bus, so the check waits until sync has stored it
            // before counting again.
            TestHost.WaitUntil(() => test.Sync.MarketingCampaigns.Any(x => x.Name == "Coffee, inactive"));
            Assert.Equal(new[] { "Coffee refill" }, Campaigns(1));
        }

        [Fact]
        public void Public_calls_without_a_caller_find_campaigns_and_add_refill_positions()
        {
            using var test = new TestHost().WaitForCampaigns();
            var coupon = test.IssueCoupon(RefillService.CoffeeRefill);
            // Looking up by coupon number returns that coupon's single campaign, and an unknown
            // number gives null.
            var campaign = Assert.Single(test.Marketing.GetMarketingCampaign(coupon.Number));
            Assert.Null(test.Marketing.GetMarketingCampaign("CPN000000000000"));

            var positions = test.Marketing.GetPositionList(campaign);
            var order = test.Order("3001");
            // The first call adds the refill and returns the campaign name. A second call with the
            // same positions adds nothing and returns an empty list.
            Assert.Equal(new[] { "Coffee refill" }, test.Marketing.AddPositionToOrder(positions, order));
            Assert.Empty(test.Marketing.AddPositionToOrder(positions, order));

            // The added position is product 2001, amount 1, with the comment refill.
            var refill = Assert.Single(order.ItemList, x => x.Product.Number == "2001");
            Assert.Equal("refill", refill.Comment);
            Assert.Equal(1, refill.Amount);
        }
    }
}
