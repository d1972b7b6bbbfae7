/*
 * Covers the sync service's resilience and configuration. It restores campaigns and coupons from
 * the local store while the coupon service is unreachable, and replays queued requests once it
 * returns. It also loads without the message bus, renews an expiring token, and applies campaign
 * create, update and delete messages from the bus. Configuration is built from the terminal or
 * saved from the configuration window. Where state must survive a restart, successive hosts share
 * one data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Xunit;

namespace Plugin.Tests
{
    [Collection("host")]
    public class SyncServiceTests
    {
        [Fact]
        public void Restart_restores_from_litedb_while_the_service_is_down_and_sends_queued_requests_once_it_is_back()
        {
            string dataFolder;
            Coupon coupon;
            // The online host fills the data folder with synced campaigns and an issued coupon. It
            // is disposed before the offline host reuses the folder.
            using (var online = new TestHost().WaitForCampaigns())
            {
                dataFolder = online.DataFolder;
                coupon = online.IssueCoupon(RefillService.CoffeeRefill);
            }

            string offlineNumber;
            // Nothing listens on DownAddress, so whatever this host shows must come from the local
            // store.
            using (var offline = new TestHost(RefillService.DownAddress, dataFolder))
            {
                // The test expects five campaigns restored, along with the coupon issued online.
                TestHost.WaitUntil(() => offline.Sync.MarketingCampaigns.Count == 5 && offline.Sync.Coupons.Any(x => x.Id == coupon.Id));

                // Creating a coupon offline still returns a CPN number. The coupon stays out of
                // the local list until the service has it.
                offlineNumber = offline.Sync.CreateCoupon(offline.Order("1001"), new[] { RefillService.CoffeeRefill });
                Assert.StartsWith("CPN", offlineNumber);
                Assert.DoesNotContain(offline.Sync.Coupons, x => x.Number == offlineNumber);

                // The offline update changes the local coupon at once to partly used with usage 1.
                offline.Sync.UpdateCoupon(coupon.Id, 1, "7");
                var used = offline.Sync.Coupons.Single(x => x.Id == coupon.Id);
                Assert.Equal((CouponStatus.PartialyUsed, 1), (used.Status, used.UsageAmount));
            }

            using var back = new TestHost(RefillService.Address, dataFolder);
            // A configuration change while the requests wait does not queue them twice.
            var configuration = back.EntryPoint.Container.Resolve<RemoteConfigurationService<PluginConfiguration>>();
            configuration.Save(configuration.Get());
            // Waits up to 40 seconds for both queued requests to land: the offline coupon exists
            // and is active, and the online coupon shows usage 1 and is active.
            TestHost.WaitUntil(() => back.Sync.Coupons.Any(x => x.Number == offlineNumber && x.Status == CouponStatus.ACTIVE) &&
                                     back.Sync.Coupons.Any(x => x.Id == coupon.Id && x.UsageAmount == 1 && x.Status == CouponStatus.ACTIVE),
                                 40);
            Thread.Sleep(11000); // a request queued twice would go out again one 10 s tick later
            // Exactly one coupon with the offline number shows that its create request went out
            // once.
            Assert.Single(back.Sync.Coupons, x => x.Number == offlineNumber);
        }

        [Fact]
        public void Coupons_and_campaigns_load_while_the_message_bus_is_down()
        {
            // Port 5673 has no message bus, so the connection failure is logged, yet campaigns
            // still load from the service address.
            using var test = new TestHost(busPort: 5673).WaitForCampaigns();
            Assert.Contains("connection failed", test.Log);
        }

        [Fact]
        public void Coupon_service_client_renews_its_token_when_its_life_time_runs_out()
        {
            // A second service on port 5081 issues tokens that live one second. The 1.5 second
            // sleep lets the first token expire before the second call.
            using var shortTokens = new RefillService(5081, 1);
            using var test = new TestHost("http://127.0.0.1:5081").WaitForCampaigns();
            var client = test.EntryPoint.Container.Resolve<IClientCouponService>();
            Assert.NotEmpty(client.GetMarketingCampaigns().Result);

            Thread.Sleep(1500);

            Assert.NotEmpty(client.GetMarketingCampaigns().Result);
        }

        [Fact]
        public void Campaign_messages_on_the_bus_create_update_and_delete_campaigns()
        {
            using var test = new TestHost().WaitForCampaigns();
            // One campaign object is published with Create, Update and Delete in turn, and each
            // step waits for sync to reflect it.
            var campaign = new MarketingCampaign { Id = Guid.NewGuid(), Name = "Bus campaign", IsActive = true };

            test.PublishCampaign(SyncEvent.Create, campaign);
            TestHost.WaitUntil(() => test.Sync.MarketingCampaigns.Any(x => x.Name == "Bus campaign"));

            campaign.Name = "Bus campaign, renamed";
            test.PublishCampaign(SyncEvent.Update, campaign);
            TestHost.WaitUntil(() => test.Sync.MarketingCampaigns.Any(x => x.Name == "Bus campaign, renamed"));

            test.PublishCampaign(SyncEvent.Delete, campaign);
            TestHost.WaitUntil(() => test.Sync.MarketingCampaigns.All(x => x.Id != campaign.Id));
        }

        [Fact]
        public void Without_a_configuration_file_the_default_configuration_comes_from_the_terminal()
        {
            using var test = new TestHost();
            // Deleting the file the TestHost constructor wrote makes Get build a default
            // configuration.
            File.Delete(Path.Combine(test.DataFolder, "coupon_service_conf.json"));

            var configuration = test.EntryPoint.Container.Resolve<RemoteConfigurationService<PluginConfiguration>>().Get();

            var terminal = test.Host.GetHostTerminal();
            // The default host name is fixed, while the sale point, terminal group and terminal
            // ids come from the host terminal.
            Assert.Equal("https://refill-service.example", configuration.HostName);
            Assert.Equal((terminal.DepartmentId.Value, terminal.TerminalsGroupId, terminal.Id),
                         (configuration.SalePointId, configuration.TerminalGroupId, configuration.TerminalId));
        }

        [Fact]
        public void Configuration_window_saves_the_service_address_and_sync_picks_it_up()
        {
            // Starting against DownAddress leaves the campaign list empty until the window changes
            // the address.
            using var test = new TestHost(RefillService.DownAddress);
            Assert.Empty(test.Sync.MarketingCampaigns);
            var window = test.EntryPoint.Container.Resolve<ConfigurationPluginViewModel>(new TypedParameter(typeof(IScreen), new AppRouterScreen()));
            Assert.Equal(RefillService.DownAddress, window.Address);

            window.Address = RefillService.Address;
            // Apply writes the new address to coupon_service_conf.json. WaitForCampaigns then
            // shows that sync has reconnected with it.
            window.ApplyCommand.Execute().Subscribe();

            Assert.Contains(RefillService.Address, File.ReadAllText(Path.Combine(test.DataFolder, "coupon_service_conf.json")));
            test.WaitForCampaigns();
        }
    }
}
