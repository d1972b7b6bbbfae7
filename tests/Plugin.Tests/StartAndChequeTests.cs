/*
 * Checks the plug-in's start-up and cheque handling through a host running it. It covers the
 * cheque processor and buttons registered at start and removed on dispose, and the coupon QR block
 * printed for a paid order that triggers a campaign. It also covers coupon usage reported on
 * payment and taken back on refund. Coupon state is read back from the sync service after each
 * printed cheque.
 */
using System;
using System.Globalization;
using System.Linq;
using Plugin.App.Extensions;
using Plugin.App.Models.Sync;
using Plugin.App.Processors;
using Plugin.Sdk.Interfaces;
using Autofac;
using Xunit;

namespace Plugin.Tests
{
    [Collection("host")]
    public class StartAndChequeTests
    {
        [Fact]
        public void Start_registers_the_cheque_processor_and_starts_both_services_until_disposed()
        {
            // No using here: the test disposes the host itself, then checks that what start
            // registered is gone.
            var test = new TestHost().WaitForCampaigns();
            Assert.IsType<ChequeProcessor>(Assert.Single(test.Host.ChequeTaskProcessors));
            Assert.Contains(test.Sync.MarketingCampaigns, x => x.Id == RefillService.CoffeeRefill);

            var order = test.Order("1001");
            // The order's campaign external data is a JSON array of the ids of the campaigns its
            // items match.
            Assert.Equal($"[\"{RefillService.CoffeeRefill}\"]", order.ExternalData["MarketingCampaignExtData"]);

            test.Dispose();
            Assert.Empty(test.Host.ChequeTaskProcessors);
            Assert.Empty(test.Host.Buttons);
        }

        [Fact]
        public void Paid_order_whose_items_trigger_a_campaign_prints_the_coupon_qr_code()
        {
            using var test = new TestHost().WaitForCampaigns();
            var order = test.Order("1001");

            // A false second argument prints a payment cheque. The single returned block is the
            // coupon printout.
            var block = Assert.Single(test.Host.PrintCheque(order, false));

            Assert.Equal("center", block.Name.LocalName);
            // The wrap text ends with an expiry one day ahead in dd-MM-yyyy HH:mm. The two-minute
            // lower bound allows for the dropped seconds and the time the test takes.
            var until = block.Element("wrap").Value.Substring("Free coffee refill until ".Length);
            Assert.InRange(DateTime.ParseExact(until, "dd-MM-yyyy HH:mm", CultureInfo.CurrentCulture),
                           DateTime.Now.AddDays(1).AddMinutes(-2), DateTime.Now.AddDays(1));
            // The QR code is cpn:: plus the coupon number. It must match exactly one synced
            // coupon, which has a balance of 2 and names its campaign.
            var number = block.Element("qrcode").Value.Substring("cpn::".Length);
            var coupon = test.Sync.Coupons.Single(x => x.Number == number);
            Assert.Equal(2, coupon.AvailableUsageAmount);
            Assert.Equal("Coffee refill", coupon.MarketingCampaigns[RefillService.CoffeeRefill]);
        }

        [Fact]
        public void Payment_reports_usage_only_with_a_redeem_sku_and_refund_takes_it_back()
        {
            using var test = new TestHost().WaitForCampaigns();
            var coupon = test.IssueCoupon(RefillService.CoffeeRefill);
            var externalData = test.EntryPoint.Container.Resolve<IExternalDataService>();
            // Builds the CouponExtData that a scan would have stored, claiming one use of the
            // coupon.
            var scanned = new AddPositionResult { CouponNumber = coupon.Number, UsageAmount = 1 }.ToJson();

            var withoutRefill = test.Order("3001");
            externalData.SetOrderExternalData("CouponExtData", scanned, withoutRefill);
            // Order 3001 holds no redeem SKU, so paying it leaves usage at 0. Paying order 2001
            // raises it to 1, and printing that order again with true refunds it back to 0.
            test.Host.PrintCheque(withoutRefill, false);
            Assert.Equal(0, test.Sync.Coupons.Single(x => x.Id == coupon.Id).UsageAmount);

            var withRefill = test.Order("2001");
            externalData.SetOrderExternalData("CouponExtData", scanned, withRefill);
            test.Host.PrintCheque(withRefill, false);
            Assert.Equal(1, test.Sync.Coupons.Single(x => x.Id == coupon.Id).UsageAmount);

            test.Host.PrintCheque(withRefill, true);
            Assert.Equal(0, test.Sync.Coupons.Single(x => x.Id == coupon.Id).UsageAmount);
        }
    }
}
