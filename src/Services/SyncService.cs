/*
 * Keeps coupons and marketing campaigns in step across a remote coupon service, a local storage
 * service and a RabbitMQ exchange, and sends coupon changes made at the terminal. Two DynamicData
 * source caches hold the in-memory state; their change streams are bound to the public read-only
 * collections and mirrored into storage. Creating, using or refunding a coupon calls the remote
 * service first; on failure the request is stored with _db.Enqueue and put on an in-memory retry
 * queue that a timer drains one item per tick. Start loads stored data, restarts the timer,
 * connects to the bus and pulls the remote lists; a configuration change closes the bus connection
 * and calls Start again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Polly;
using Polly.Retry;

namespace Plugin.App.Services
{
    /// <summary>
    /// Nothing syncs until Start runs, either called directly or after a configuration change.
    /// </summary>
    public class SyncService : ISyncService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IClientCouponService _couponService;
        private readonly IStorageService _db;
        private PluginConfiguration _pluginConfiguration;
        private IConnection _rabbitMqConnection;
        private IModel _channel;
        private IConnectionFactory _connectionFactory;
        private EventingBasicConsumer _consumer;
        /// <summary>
        /// Filled by Bind in the constructor and shows only coupons whose status is not None; it
        /// changes whenever _couponsSourceCache changes.
        /// </summary>
        private readonly ReadOnlyObservableCollection<Coupon> _coupons;

        public ReadOnlyObservableCollection<Coupon> Coupons => _coupons;

        /// <summary>
        /// Filled by Bind in the constructor and kept sorted by CreateAt.
        /// </summary>
        private readonly ReadOnlyObservableCollection<MarketingCampaign> _marketingCampaigns;

        public ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns => _marketingCampaigns;
        /// <summary>
        /// Holds the configuration subscription, both cache pipelines and the timer holder, so
        /// disposing it stops all of them.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Assigning a new timer subscription disposes the previous one.
        /// </summary>
        private readonly SerialDisposable _errorQueueTimer = new SerialDisposable();
        private readonly string _exchangeName = "marketing.events";
        private readonly string _exchangeType = "topic";
        /// <summary>
        /// The "{0}" placeholder is filled with SalePointId in ConnectToMq; the terminal group key
        /// below uses the same format with TerminalGroupId, so the queue gets two bindings that
        /// differ only in the id.
        /// </summary>
        private readonly string _salePointRoutingKey = "route.id.{0}";
        private readonly string _terminalGroupRoutingKey = "route.id.{0}";
        /// <summary>
        /// Keyed by Id, so AddOrUpdate with an Id already present replaces the entry and emits an
        /// Update.
        /// </summary>
        private readonly ISourceCache<Coupon, Guid> _couponsSourceCache = new SourceCache<Coupon, Guid>(x => x.Id);
        private readonly ISourceCache<MarketingCampaign, Guid> _marketingCampaignSourceCache = new SourceCache<MarketingCampaign, Guid>(x => x.Id);
        /// <summary>
        /// Requests waiting to be resent; each one also has a record in _db.Queue until
        /// SendErrorEvent dequeues it.
        /// </summary>
        private readonly ConcurrentQueue<QueueItem> _errorQueue = new ConcurrentQueue<QueueItem>();

        /// <summary>
        /// Reads the configuration once and wires the pipelines; no bus connection is made here.
        /// </summary>
        public SyncService(ILogger logger, RemoteConfigurationService<PluginConfiguration> configurationService, IClientCouponService couponService, IStorageService db)
        {
            _logger = logger;
            _pluginConfiguration = configurationService.Get();
            _couponService = couponService;
            _db = db;
            
            // configuration observable
            configurationService.Changed.Throttle(1.Seconds()).Subscribe(ChangeConfigurationPlugin).DisposeWith(_disposables);
            // Registered so that Dispose also stops whichever timer is current.
            _errorQueueTimer.DisposeWith(_disposables);

            // coupon observable
            _couponsSourceCache
                .Connect()
                .Filter(x => x.Status != CouponStatus.None)
                .Bind(out _coupons)
                .DisposeMany()
                .Subscribe(CouponCollectionHandle)
                .DisposeWith(_disposables);

            // marketing campaign observable
            _marketingCampaignSourceCache
                .Connect()
                .SortBy(x => x.CreateAt)
                .Bind(out _marketingCampaigns)
                .DisposeMany()
                .Subscribe(MarketingCampaignCollectionHandle)
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// The new configuration is stored before teardown so that the Start call at the end, and
        /// ConnectToMq inside it, use the new address, credentials and ids. Teardown errors are
        /// only logged; Start runs regardless. Because of the throttle, a burst of changes within
        /// one second causes one reconnect.
        /// </summary>
        private void ChangeConfigurationPlugin(PluginConfiguration config)
        {
            _pluginConfiguration = config;
            try
            {
                if (_consumer != null)
                {
                    _consumer.Registered -= ConsumerOnRegistered;
                    _consumer.Received -= ConsumerOnReceived;
                }

                if (_rabbitMqConnection != null)
                {
                    _rabbitMqConnection.CallbackException -= CallbackException;
                }

                // The channel is aborted before the connection is closed, and Close is only
                // attempted on an open connection.
                _channel?.Abort();
                if (_rabbitMqConnection?.IsOpen == true)
                {
                    _rabbitMqConnection?.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "[{method}] error: {message}", nameof(ChangeConfigurationPlugin), e.Message);
            }

            Start();
        }

        /// <summary>
        /// Runs after the status filter, so coupons with status None are never stored, and a coupon
        /// that changes to None arrives as a Remove and is deleted from storage. Change reasons
        /// other than Add, Update and Remove are ignored.
        /// </summary>
        private void CouponCollectionHandle(IChangeSet<Coupon, Guid> changes)
        {
            foreach (var change in changes)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.Coupons.Upsert(change.Current);
                        break;

                    case ChangeReason.Remove:
                        _db.Coupons.Delete(change.Key);
                        break;
                }
            }
        }

        /// <summary>
        /// Campaigns are not filtered, so every cached campaign is stored; sorting affects only the
        /// bound collection, and reasons other than Add, Update and Remove are ignored.
        /// </summary>
        private void MarketingCampaignCollectionHandle(IChangeSet<MarketingCampaign, Guid> changes)
        {
            foreach (var change in changes)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                    case ChangeReason.Update:
                        _db.Campaigns.Upsert(change.Current);
                        break;

                    case ChangeReason.Remove:
                        _db.Campaigns.Delete(change.Key);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Interval fires its first tick one full period after subscribing.
        /// </summary>
        private void StartErrorQueueTimer(TimeSpan period)
        {
            // A restart replaces the timer, so one timer drains the queue.
            _errorQueueTimer.Disposable = Observable
                .Interval(period)
                .Subscribe(SendErrorEvent, ex => _logger.WithoutSentry().Error(ex, "[{method}] Send error event stream failed", nameof(StartErrorQueueTimer)));
        }
        
        /// <summary>
        /// Handles at most one item per tick; with the 10-second period from Restart, six waiting
        /// items take about a minute to drain. The stored record is deleted before sending, and on
        /// failure the catch block stores a fresh record through _db.Enqueue and adds it to the
        /// back of the queue.
        /// </summary>
        private void SendErrorEvent(long l)
        {
            if (!_errorQueue.TryDequeue(out var item))
            {
                return;
            }

            try
            {
                _db.Queue.Delete(item.Id);
                var record = item.Type switch
                {
                    QueueType.Create => _couponService.SendCoupon(item.GetPayload<CreateCouponRequest>()).GetAwaiter().GetResult(),
                    QueueType.Update => _couponService.UseCoupon(item.GetPayload<UpdateCouponRequest>()).GetAwaiter().GetResult(),
                    QueueType.Refund => _couponService.RefundCoupon(item.GetPayload<RefundCouponRequest>()).GetAwaiter().GetResult(),
                    _ => throw new ArgumentOutOfRangeException()
                };

                // The item is dropped here because its stored record is already deleted and
                // nothing is merged into the cache.
                if (record is null)
                {
                    return;
                }

                // Merging the service's copy writes it to storage through CouponCollectionHandle.
                _couponsSourceCache.AddOrUpdate(record);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "[{method}] Send error event {@event} failed", nameof(SendErrorEvent), item);
                switch (item.Type)
                {
                    case QueueType.Create:
                        _errorQueue.Enqueue(_db.Enqueue(item.GetPayload<CreateCouponRequest>(), QueueType.Create));
                        break;

                    case QueueType.Update:
                        // Если купон был аннулирован в менеджере акций, то ничего не делаем со статистикой.
                        // Сумеречное правило, то что должен делать менеджер акций.
                        var payload = item.GetPayload<UpdateCouponRequest>();
                        // A usage is retried only while the cached coupon is Active or
                        // PartialyUsed; if the coupon is missing from the cache or has another
                        // status, the request is dropped.
                        var coupon = _couponsSourceCache.Lookup(payload.CouponId);
                        if (coupon.HasValue && coupon.Value.Status is CouponStatus.PartialyUsed or CouponStatus.Active)
                        {
                            _errorQueue.Enqueue(_db.Enqueue(payload, QueueType.Update));
                        }

                        break;

                    case QueueType.Refund:
                        _errorQueue.Enqueue(_db.Enqueue(item.GetPayload<RefundCouponRequest>(), QueueType.Refund));
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Counts how many whole times the order meets every trigger: for each trigger the position
        /// quantity is divided by the required count using integer division, and the smallest
        /// result wins. Example: triggers {A: 2, B: 1} with A = 5 and B = 3 give 5/2 = 2 and 3/1 =
        /// 3, so the result is 2. A missing position yields 0. An empty trigger dictionary makes
        /// Min throw InvalidOperationException.
        /// </summary>
        private int CalculateTriggerExecutions(IOrder order, Dictionary<string, int> triggers)
        {
            var positions = order.GetPositionList();
            return triggers.Select(trigger => positions.TryGetValue(trigger.Key, out var quantity) ? quantity / trigger.Value : 0).Min();
        }

        /// <summary>
        /// Campaign ids that are not in the cache are ignored, and null is returned when none
        /// match.
        /// </summary>
        public string CreateCoupon(IOrder order, Guid[] marketingCampaignIds)
        {
            // Применяем все акции, если они одновременно указаны в заказе.
            var campaigns = _marketingCampaignSourceCache.Items.Where(x => marketingCampaignIds.Contains(x.Id)).ToImmutableList();
            if (!campaigns.Any())
            {
                return null;
            }

            // Example: two campaigns with 2 and 1 trigger executions and per-execution amounts 1
            // and 3 give a "MCPN" number and AvailableUsageAmount 2*1 + 1*3 = 5.
            var couponRequest = new CreateCouponRequest
            {
                Number = campaigns.Count > 1 ? CouponHelper.Generate("MCPN") : CouponHelper.Generate("CPN"),
                IssuedOrderNumber = order.Number.ToString(),
                IssuedTerminalId = _pluginConfiguration.TerminalId,
                MarketingCampaignIds = campaigns.Select(s => s.Id).ToArray(),
                AvailableUsageAmount = campaigns.Sum(s => CalculateTriggerExecutions(order, s.TriggerPosition) * s.AvailableUsageAmount)
            };

            try
            {
                _logger.Debug("[{method}] Generate new coupon {@coupon} for marketing campaign {@m}", nameof(CreateCoupon), couponRequest, campaigns.Select(s => s.Name).ToArray());
                var record = _couponService.SendCoupon(couponRequest).GetAwaiter().GetResult();
                // Adding the service's record to the cache also persists it through
                // CouponCollectionHandle.
                _couponsSourceCache.AddOrUpdate(record);

                return record.Number;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);

                // Generate offline coupon
                _errorQueue.Enqueue(_db.Enqueue(couponRequest, QueueType.Create));

                // The locally generated number is returned even though no coupon is cached yet; a
                // cache entry appears only once a retry succeeds.
                return couponRequest.Number;
            }
        }

        /// <summary>
        /// Records a usage remotely, or on failure applies it to the cached coupon and queues it
        /// for resending.
        /// </summary>
        public void UpdateCoupon(Guid couponId, int usageAmount, string orderNumber)
        {
            var updateCoupon = new UpdateCouponRequest
            {
                CouponId = couponId,
                UsageOrderNumber = orderNumber,
                UsageAmount = usageAmount
            };

            try
            {
                _logger.Debug("[{method}] Send update coupon {@coupon}", nameof(UpdateCoupon), updateCoupon);
                var record = _couponService.UseCoupon(updateCoupon).GetAwaiter().GetResult();
                _couponsSourceCache.AddOrUpdate(record);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);

                var lookup = _couponsSourceCache.Lookup(couponId);
                if (lookup.HasValue)
                {
                    // The cached object is changed in place, then passed to AddOrUpdate so that an
                    // Update is emitted and storage is rewritten. Status: with
                    // AvailableUsageAmount 3, a previous 1 plus 2 gives 3 and Used; a previous 1
                    // plus 1 gives 2 and PartialyUsed. Any total other than an exact match gives
                    // PartialyUsed.
                    lookup.Value.UsageAmount += usageAmount;
                    lookup.Value.UsageOrderNumber = orderNumber;
                    lookup.Value.UsageTerminalId = _pluginConfiguration.TerminalId;
                    lookup.Value.Status = lookup.Value.UsageAmount == lookup.Value.AvailableUsageAmount ? CouponStatus.Used : CouponStatus.PartialyUsed;
                    _couponsSourceCache.AddOrUpdate(lookup.Value);
                }

                // The request is queued even when the coupon was not found in the cache.
                _errorQueue.Enqueue(_db.Enqueue(updateCoupon, QueueType.Update));
            }
        }

        /// <summary>
        /// Unlike UpdateCoupon, a failed refund leaves the cached coupon unchanged and is only
        /// queued.
        /// </summary>
        public void RefundCoupon(Guid couponId, string orderNumber)
        {
            var refundCoupon = new RefundCouponRequest
            {
                CouponId = couponId,
                UsageOrderNumber = orderNumber
            };

            try
            {
                _logger.Debug("[{method}] Send update coupon {@coupon}", nameof(RefundCoupon), refundCoupon);
                var record = _couponService.RefundCoupon(refundCoupon).GetAwaiter().GetResult();
                _couponsSourceCache.AddOrUpdate(record);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                _errorQueue.Enqueue(_db.Enqueue(refundCoupon, QueueType.Refund));
            }
        }

        /// <summary>
        /// Loads stored coupons and campaigns so that the collections are filled before any remote
        /// data arrives; AddOrUpdate merges with what is cached and removes nothing.
        /// </summary>
        private void Restart()
        {
            var coupons = _db.Coupons.FindAll();
            _couponsSourceCache.AddOrUpdate(coupons);
            var campaigns = _db.Campaigns.FindAll();
            _marketingCampaignSourceCache.AddOrUpdate(campaigns);

            var queueItems = _db.Queue.FindAll();
            // Items still waiting from an earlier start are not queued twice.
            foreach (var item in queueItems.Where(x => _errorQueue.All(q => q.Id != x.Id)).OrderBy(x => x.CreatedAt))
            {
                _errorQueue.Enqueue(item);
            }

            StartErrorQueueTimer(10.Seconds());
        }
        
        /// <summary>
        /// Restart runs synchronously; the bus connection and remote load run in a task started by
        /// Observable.StartAsync, so the "started" log is written before that work finishes.
        /// </summary>
        public void Start()
        {
            Restart();
            
            try
            {
                Observable.StartAsync(async () =>
                {
                    var retryInterval = 30.Seconds();
                    try
                    {
                        ConnectToMq();
                    }
                    catch (Exception e)
                    {
                        // Without the bus, coupons and campaigns are still loaded below.
                        _logger.Error(e, "[{method}] RabbitMQ {server} connection failed", nameof(ConnectToMq), _pluginConfiguration.MessageBusAddress);
                    }

                    // Retries every 30 seconds without limit until both remote calls succeed in
                    // one pass; if the campaign call fails, the next attempt fetches coupons
                    // again.
                    await Policy
                        .Handle<Exception>()
                        .WaitAndRetryForeverAsync(_ => retryInterval,
                            (ex, count, _) => _logger.Warning(ex, "[{r}][{method}] start plugin failed - {ex}", count, nameof(Start), ex.Message))
                        .ExecuteAsync(async () =>
                        {
                            var coupons = await _couponService.GetCoupons();
                            // An empty remote list leaves the cache as it is, so an empty reply
                            // never clears local data.
                            if (coupons.Any())
                            {
                                // Clear emits Removes that delete every stored coupon, and the
                                // following AddOrUpdate stores the remote set again, so coupons
                                // absent from the remote list also disappear from storage.
                                _couponsSourceCache.Clear();
                                _couponsSourceCache.AddOrUpdate(coupons);
                            }

                            var campaigns = await _couponService.GetMarketingCampaigns();
                            if (campaigns.Any())
                            {
                                _marketingCampaignSourceCache.Clear();
                                _marketingCampaignSourceCache.AddOrUpdate(campaigns);
                            }
                        });
                });
                _logger.Information("[{method}] Sync coupon started", nameof(Start));
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// CreateConnection throws when the broker is unreachable; Start catches that. Automatic
        /// recovery retries every 10 seconds after a lost connection.
        /// </summary>
        private void ConnectToMq()
        {
            _connectionFactory = new ConnectionFactory
            {
                HostName = _pluginConfiguration.MessageBusAddress,
                UserName = _pluginConfiguration.MessageBusLogin,
                Password = _pluginConfiguration.MessageBusPassword,
                Port = _pluginConfiguration.MessageBusPort,
                VirtualHost = "/",
                ClientProperties =
                {
                    {"SalePointId", _pluginConfiguration.SalePointId.ToString()},
                    {"TerminalGroupId", _pluginConfiguration.TerminalGroupId.ToString()},
                    {"TerminalId", _pluginConfiguration.TerminalId.ToString()}
                },
                NetworkRecoveryInterval = 10.Seconds(),
                AutomaticRecoveryEnabled = true,
                ClientProvidedName = $"plugin-{_pluginConfiguration.TerminalId}"
            };

            // The CallbackException handler is attached to each new connection, and
            // ChangeConfigurationPlugin detaches it before reconnecting.
            _rabbitMqConnection = _connectionFactory.CreateConnection();
            _rabbitMqConnection.CallbackException += CallbackException;

            // When the new connection is not open, no channel, queue or consumer is created.
            if (_rabbitMqConnection.IsOpen)
            {
                _logger.Information("[{method}] RabbitMQ {server} connection opened", nameof(ConnectToMq), _pluginConfiguration.MessageBusAddress);

                _channel = _rabbitMqConnection.CreateModel();

                // exchange declare type topic
                _channel.ExchangeDeclare(_exchangeName, _exchangeType, true);

                // declare a server-named queue
                var queueDeclareOk = _channel.QueueDeclare("", false, true, true);
                // The queue is exclusive and auto-deleted, so each connection gets its own queue,
                // and it receives messages for this sale point and this terminal group.
                _channel.QueueBind(queueDeclareOk.QueueName, _exchangeName, string.Format(_salePointRoutingKey, _pluginConfiguration.SalePointId));
                _channel.QueueBind(queueDeclareOk.QueueName, _exchangeName, string.Format(_terminalGroupRoutingKey, _pluginConfiguration.TerminalGroupId));

                _consumer = new EventingBasicConsumer(_channel);
                _consumer.Registered += ConsumerOnRegistered;
                _consumer.Received += ConsumerOnReceived;

                // Auto-acknowledge is on, so a message is acknowledged on delivery; one that fails
                // in ConsumerOnReceived is logged and not redelivered.
                _channel.BasicConsume(queueDeclareOk.QueueName, true, _consumer);
            }
        }

        /// <summary>
        /// Logs without Sentry; the callback details are serialized to JSON for the message.
        /// </summary>
        private void CallbackException(object sender, CallbackExceptionEventArgs @event)
        {
            _logger.WithoutSentry().Error(@event.Exception, "[{method}] Connection failed: {details}", nameof(ConnectToMq), JsonConvert.SerializeObject(@event.Detail));
        }

        private void ConsumerOnRegistered(object sender, ConsumerEventArgs e)
        {
            _logger.Warning("[{method}] {@e}", nameof(ConsumerOnRegistered), e.ConsumerTags);
        }

        /// <summary>
        /// Dispatches on BasicProperties.Type: the two known response types are deserialized and
        /// applied to the matching cache, and any other type is only logged. Deserialization or
        /// handler errors are caught and logged, so the consumer keeps running.
        /// </summary>
        private void ConsumerOnReceived(object sender, BasicDeliverEventArgs @event)
        {
            try
            {
                _logger.Information("[{method}] [{type}] {exchange}:{routingKey}", nameof(ConsumerOnReceived), @event.BasicProperties.Type, @event.Exchange, @event.RoutingKey);
                var message = Encoding.UTF8.GetString(@event.Body.ToArray());

                if (@event.BasicProperties.Type == "SyncExternalCommandMarketingCampaignResponse")
                {
                    var response = JsonConvert.DeserializeObject<SyncExternalCommand<MarketingCampaign>>(message);
                    MarketingCampaignHandler(response);
                }

                if (@event.BasicProperties.Type == "SyncExternalCommandCouponResponse")
                {
                    var response = JsonConvert.DeserializeObject<SyncExternalCommand<Coupon>>(message);
                    CouponHandler(response);
                }

                // The full message body is logged at Information level for every delivery.
                _logger.Information("[DEBUG] [{method}] {msg}", nameof(ConsumerOnReceived), message);
            }
            catch (Exception e)
            {
                _logger.Error(e, "[{method}] {@ex}", nameof(ConsumerOnReceived), e);
            }
        }

        /// <summary>
        /// The entity is read for every event, including Delete, where only its Id is used;
        /// removing a key not in the cache changes nothing.
        /// </summary>
        private void CouponHandler(SyncExternalCommand<Coupon> @event)
        {
            switch (@event.Event)
            {
                // обновляем купоны
                case SyncEvent.Create:
                case SyncEvent.Update:
                    _couponsSourceCache.AddOrUpdate(@event.Entity);
                    break;

                // на случай не доставки
                case SyncEvent.Delete:
                    _couponsSourceCache.Remove(@event.Entity.Id);
                    break;
            }
        }

        /// <summary>
        /// Mirrors CouponHandler for campaigns; events other than Create, Update and Delete are
        /// ignored.
        /// </summary>
        private void MarketingCampaignHandler(SyncExternalCommand<MarketingCampaign> @event)
        {
            // обновляем акции
            if (@event.Event is SyncEvent.Create or SyncEvent.Update)
            {
                _marketingCampaignSourceCache.AddOrUpdate(@event.Entity);
            }

            // на случай не доставки
            if (@event.Event == SyncEvent.Delete)
            {
                _marketingCampaignSourceCache.Remove(@event.Entity.Id);
            }
        }
        
        /// <summary>
        /// Handlers are detached before the channel and connection are aborted, and the
        /// subscriptions, including the retry timer and the configuration listener, are disposed
        /// last.
        /// </summary>
        public void Dispose()
        {
            if (_consumer != null)
            {
                _consumer.Registered -= ConsumerOnRegistered;
                _consumer.Received -= ConsumerOnReceived;
            }

            _channel?.Abort();
            _rabbitMqConnection?.Abort();
            _disposables.Dispose();
        }
    }
}
