/*
 * Provides the shared fixtures for the tests. A collection starts the coupon service process once,
 * and a host wrapper writes a plug-in configuration into a data folder, starts the plug-in, and
 * exposes its container, log and helpers. Parallelization is disabled, so tests run one at a time
 * and share one service on port 5080. TestHost construction waits for the plug-in's two buttons
 * and its sync start message. Callers then chain WaitForCampaigns before relying on campaign data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autofac;
using Host;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// Every test class tagged with the host collection shares one RefillService, which xUnit
    /// creates before the first such test and disposes after the last.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<RefillService>
    {
    }

    /// <summary>The coupon service stand-in, started once for all tests.</summary>
    public sealed class RefillService : IDisposable
    {
        /// <summary>
        /// Address is where the shared service listens. Nothing listens on DownAddress, which tests
        /// use for an unreachable service.
        /// </summary>
        public const string Address = "http://127.0.0.1:5080";
        public const string DownAddress = "http://127.0.0.1:5089";
        public static readonly Guid CoffeeRefill = Guid.Parse("c0ffee00-0000-4000-8000-000000000001");
        public static readonly Guid CoffeeLover = Guid.Parse("c0ffee00-0000-4000-8000-000000000003");
        public static readonly Guid InactiveLemonade = Guid.Parse("1e404ade-0000-4000-8000-000000000004");
        public static readonly Guid PastryNotInOutlet = Guid.Parse("9a575000-0000-4000-8000-000000000005");
        private readonly Process _process;

        /// <summary>
        /// The shared instance uses port 5080 and a token life time of 3600.
        /// </summary>
        public RefillService()
            : this(5080, 3600)
        {
        }

        /// <summary>
        /// Walks up from the test binary folder to the one holding Plugin.sln, then runs the first
        /// built RefillService.dll under dotnet with the port, token life time and campaigns file.
        /// It returns only once a TCP connect to the port succeeds, so the service is usable as
        /// soon as construction ends.
        /// </summary>
        internal RefillService(int port, int tokenLifetime)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Plugin.sln")))
                root = Path.GetDirectoryName(root);
            var folder = Path.Combine(root, "stubs", "RefillService");
            var dll = Directory.GetFiles(Path.Combine(folder, "bin"), "RefillService.dll", SearchOption.AllDirectories).First();
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port} --token-lifetime {tokenLifetime} --campaigns \"{Path.Combine(folder, "campaigns.json")}\"")
                        {
                            UseShellExecute = false
                        };
            // The service process logs only warnings and above.
            start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            _process = Process.Start(start);
            TestHost.WaitUntil(() =>
                               {
                                   try
                                   {
                                       using var client = new TcpClient("127.0.0.1", port);
                                       return true;
                                   }
                                   catch (SocketException)
                                   {
                                       return false;
                                   }
                               });
        }

        /// <summary>
        /// Kills the process rather than asking it to stop.
        /// </summary>
        public void Dispose() => _process.Kill();
    }

    /// <summary>The host stand-in with the plug-in started in it, on a data folder of its own or a given one.</summary>
    public sealed class TestHost : IDisposable
    {
        /// <summary>
        /// The plug-in writes the log from other threads. It therefore writes through a
        /// synchronized wrapper, and Log locks that same wrapper to read a consistent snapshot.
        /// </summary>
        private readonly StringWriter _text = new StringWriter();
        private readonly TextWriter _log;

        public TestHost(string address = RefillService.Address, string dataFolder = null, int busPort = 5672)
        {
            _log = TextWriter.Synchronized(_text);
            // Without a given folder, each host gets a fresh temporary folder. State carries over
            // only when a test passes the same folder to a new host.
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
            Host = new FrontHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "menu.json"), DataFolder, _log);
            var terminal = Host.GetHostTerminal();
            // The configuration is written before EntryPoint is created, so the plug-in reads it
            // at start. The sale point, terminal group and terminal ids are taken from the host
            // terminal.
            File.WriteAllText(Path.Combine(DataFolder, "coupon_service_conf.json"),
                              new PluginConfiguration
                              {
                                  HostName = address,
                                  MessageBusAddress = "127.0.0.1",
                                  MessageBusPort = busPort,
                                  MessageBusLogin = "guest",
                                  MessageBusPassword = "guest",
                                  SalePointId = terminal.DepartmentId.Value,
                                  TerminalGroupId = terminal.TerminalsGroupId,
                                  TerminalId = terminal.Id
                              }.ToJson());
            EntryPoint = new EntryPoint();
            // Start counts as complete once both plug-in buttons are registered and sync has
            // logged that it started.
            WaitUntil(() => Host.Buttons.Count == 2 && Log.Contains("Sync coupon started"));
        }

        public string DataFolder { get; }

        public FrontHost Host { get; }

        public EntryPoint EntryPoint { get; }

        /// <summary>
        /// Resolved from the container on each access.
        /// </summary>
        public ISyncService Sync => EntryPoint.Container.Resolve<ISyncService>();

        public IMarketingService Marketing => EntryPoint.Container.Resolve<IMarketingService>();

        public string Log
        {
            get
            {
                lock (_log)
                    return _text.ToString();
            }
        }

        /// <summary>
        /// Returns this so it can chain onto the constructor.
        /// </summary>
        public TestHost WaitForCampaigns()
        {
            WaitUntil(() => Sync.MarketingCampaigns.Count > 0);
            return this;
        }

        /// <summary>
        /// A new host order holding the given amount of one SKU.
        /// </summary>
        public Order Order(string sku, int amount = 1)
        {
            var order = Host.NewOrder();
            Host.AddProduct(order, sku, amount);
            return order;
        }

        /// <summary>A coupon issued at the service, as a payment cheque issues it.</summary>
        public Coupon IssueCoupon(Guid campaignId)
        {
            // Fills an order with exactly the campaign's trigger items and quantities, issues a
            // coupon for it, then finds the coupon by the returned number. Single throws if that
            // coupon is not in the local list.
            var order = Host.NewOrder();
            foreach (var trigger in Sync.MarketingCampaigns.Single(x => x.Id == campaignId).TriggerPosition)
                Host.AddProduct(order, trigger.Key, trigger.Value);
            var number = Sync.CreateCoupon(order, new[] { campaignId });
            return Sync.Coupons.Single(x => x.Number == number);
        }

        /// <summary>A campaign message on the bus, as the coupon service sends it.</summary>
        public void PublishCampaign(SyncEvent @event, MarketingCampaign campaign)
        {
            // Waits for the plug-in's consumer to register before publishing, so the message is
            // not sent before anything listens.
            WaitUntil(() => Log.Contains("ConsumerOnRegistered"));
            using var connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection();
            using var channel = connection.CreateModel();
            var properties = channel.CreateBasicProperties();
            properties.Type = "SyncExternalCommandMarketingCampaignResponse";
            var message = new SyncExternalCommand<MarketingCampaign> { Event = @event, Entity = campaign }.ToJson();
            // Publishes to the marketing.events exchange with a routing key carrying the
            // terminal's department id and the message type set above.
            channel.BasicPublish("marketing.events", $"route.id.{Host.GetHostTerminal().DepartmentId}", properties, Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// Polls every 100 ms and fails the test with timed out once the limit passes, 20 seconds
        /// by default.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            // The plug-in changes its collections on other threads: a read that meets a change is tried again.
            bool Holds()
            {
                try
                {
                    return condition();
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            var stopwatch = Stopwatch.StartNew();
            while (!Holds())
            {
                Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Disposes only the plug-in and leaves the data folder on disk, which the restart test
        /// reuses.
        /// </summary>
        public void Dispose() => EntryPoint.Dispose();
    }
}
