/*
 * Finds the marketing campaigns an order's items trigger, prints a coupon QR code for them on the
 * receipt, and handles the later scan of that code. A scan is matched to a recent coupon and its
 * active campaigns. The campaigns' redeem SKUs are looked up in the assortment through a cache,
 * and a window lets staff add them to the order. The outcome is stored on the order as external
 * data. UsageCoupon later reads that data back to report coupon usage to the sync service, and
 * RefundCoupon reports a refund for a coupon number. Order edits go through an operation service
 * and the stored credentials, and a caller may pass its own operation service instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Plugin.Sdk.Extensions;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services
{


    public class MarketingService : IMarketingService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly ISyncService _syncService;
        private readonly IAssortmentService _assortmentService;
        private readonly IAppCache _appCache;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Credentials passed to every SubmitChanges in this class and to the add-position window,
        /// so all order edits made here run under the same identity.
        /// </summary>
        private readonly ICredentials _credentials;
        private readonly CompositeDisposable _disposables = new();
        private readonly IExternalDataService _externalDataService;
        private readonly IViewService _viewService;

        public MarketingService(ILogger logger,
                                ISyncService syncService,
                                IAssortmentService assortmentService,
                                IAppCache appCache,
                                IOperationService operationService,
                                ICredentials credentials,
                                IExternalDataService externalDataService,
                                IViewService viewService)
        {
            _logger = logger;
            _syncService = syncService;
            _assortmentService = assortmentService;
            _appCache = appCache;
            _operationService = operationService;
            _credentials = credentials;
            _externalDataService = externalDataService;
            _viewService = viewService;
        }

        public void Start()
        {
            // Кнопка сканирования купона на экране заказа
            PluginContext.Operations.AddButtonToOrderEditScreen("Coupon", x =>
                                                                {
                                                                    try
                                                                    {
                                                                        ProcessScannerResult(_viewService.ShowScanWindow(), x.order, x.os);
                                                                    }
                                                                    catch (CancelOperationException c)
                                                                    {
                                                                        _logger.Information(c, "[{method}] User cancelled scan", nameof(Start));
                                                                    }
                                                                })
                         .DisposeWith(_disposables);

            // Акции, которые запускают позиции заказа, для печати купона в чеке оплаты
            PluginContext.Notifications.OrderChanged
                         .Subscribe(args =>
                                    {
                                        var order = args.Entity;
                                        try
                                        {
                                            var campaignIds = GetMarketingCampaign(order)?.Select(x => x.Id).ToJson();
                                            if (campaignIds != _externalDataService.TryGetOrderExternalData("MarketingCampaignExtData", order))
                                                _externalDataService.SetOrderExternalData("MarketingCampaignExtData", campaignIds, order);
                                        }
                                        catch (Exception e)
                                        {
                                            _logger.Error(e, "[{method}] Order campaigns failed", nameof(Start));
                                        }
                                    })
                         .DisposeWith(_disposables);

            PluginContext.Operations.AddButtonToPluginsMenu("Coupon service", _ => _viewService.ShowConfigurationWindow())
                         .DisposeWith(_disposables);
        }

        /// <summary>
        /// Список позиции для добавления
        /// </summary>
        /// <param name="marketingCampaign"></param>
        /// <returns></returns>
        public ICollection<PositionEntity> GetPositionList(MarketingCampaign marketingCampaign)
        {
            var result = new List<PositionEntity>();
            foreach (var redeem in marketingCampaign.RedeemPosition)
            {
                // Each redeem SKU is cached under its own "mc_" key, so campaigns that share a SKU
                // reuse one assortment lookup.
                var info = _appCache.GetOrAdd($"mc_{redeem}", entry =>
                                                              {
                                                                  try
                                                                  {
                                                                      var product = _assortmentService.GetProductByNumber(redeem);
                                                                      if (product is null)
                                                                      {
                                                                          _logger.Debug("[{method}] Redeem position {item} not found in a restaurant",
                                                                                        nameof(GetPositionList), redeem);
                                                                          // A SKU missing from the assortment is kept for only
                                                                          // 100 ms, so the next call queries the assortment
                                                                          // again instead of reusing the miss for long.
                                                                          entry.AbsoluteExpiration =
                                                                              DateTime.Now.AddMilliseconds(100);
                                                                          return null;
                                                                      }

                                                                      // A found product is reused for 30 minutes; a
                                                                      // product added to the assortment later has no
                                                                      // effect on a SKU cached as found, but it does on a
                                                                      // missed SKU after 100 ms.
                                                                      entry.AbsoluteExpiration = DateTime.Now.AddMinutes(30);
                                                                      return new PositionEntity
                                                                             {
                                                                                 Id = product.Id,
                                                                                 Sku = redeem,
                                                                                 Name = product.Name,
                                                                                 IsSelected = false
                                                                             };
                                                                  }
                                                                  catch (Exception ex)
                                                                  {
                                                                      _logger.Warning(ex,
                                                                                      "[{method}] Find position [{sku}] is failed",
                                                                                      nameof(GetPositionList), redeem);
                                                                      entry.AbsoluteExpiration = DateTime.Now.AddMilliseconds(100);
                                                                      return null;
                                                                  }
                                                              });
                // Missing or failed SKUs are dropped, so the result can be shorter than
                // RedeemPosition or empty; ProcessScannerResult treats an empty list as "not
                // available in the outlet".
                if (info is not null) result.Add(info);
            }

            _logger.Debug(
                "[{method}] Find redeem position for MC [{actionId}:{actionName}]:{@item}",
                nameof(GetPositionList),
                marketingCampaign.Id,
                marketingCampaign.Name,
                result.Select(s => new { s.Id, s.Name }).ToList());
            return result;
        }

        /// <summary>
        /// Adds one unit of each given product to the order in a single edit session and returns
        /// the names of the products actually added; products that cannot be found, or that are
        /// already in the order, are left out of the returned list.
        /// </summary>
        public List<string> AddPositionToOrder(ICollection<PositionEntity> positions, IOrder order, IOperationService os = null)
        {
            // A caller inside another operation context can pass its own operation service;
            // otherwise the injected one is used for both lookup and submit.
            if (os is null) os = _operationService;
            var addedProductNames = new List<string>();
            // All positions share one session, so they are submitted together by the single
            // SubmitChanges at the end.
            var session = os.CreateEditSession();
            foreach (var positionEntity in positions)
            {
                try
                {
                    var product = os.GetProductById(positionEntity.Id);
                    if (product is null) continue;
                    // A product whose Number already appears among the order's position keys is
                    // skipped, so scanning the same coupon twice does not add a second refill of
                    // that product.
                    if (order.GetPositionList().Keys.Any(x => x.Equals(product.Number))) continue;
                    
                    // Quantity is always 1, the item goes to the first guest (or null when the
                    // order has no guests), and weighed products get their scale's default size.
                    var item = session.AddOrderProductItem(1,
                                                           product,
                                                           order,
                                                           order.Guests?.FirstOrDefault(),
                                                           product?.Scale?.DefaultSize);
                    // Every added item is marked with the "refill" comment.
                    session.ChangeOrderItemComment("refill", order, item);
                    addedProductNames.Add(product.Name);
                }
                catch (Exception e)
                {
                    // A failure on one product is logged and the loop moves on; items already
                    // added to the session stay in it and are still submitted.
                    _logger.Error(e, "[{view}] failed add position {name}",
                                  nameof(AddPositionToOrder),
                                  positionEntity.Name);
                }
            }

            // Nothing is submitted when every product was skipped or failed.
            if (session.HasChanges)
                os.SubmitChanges(session, credentials: _credentials);
            return addedProductNames;
        }

        /// <summary>
        /// UC обновления списания купона
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public bool UsageCoupon(IOrder order)
        {
            try
            {
                // Reads the JSON that SetExternalDataToOrder stored under "CouponExtData" after a
                // scan; an order that was never scanned has none, and the method returns false.
                var couponExtData = _externalDataService.TryGetOrderExternalData("CouponExtData", order);
                if (string.IsNullOrWhiteSpace(couponExtData))
                    return false;
                var exData = couponExtData.GetObjectFromJson<AddPositionResult>();
                // The same lookup rules as a scan apply, so a coupon that is no longer ACTIVE or
                // OUT_OF_STOCK, or is older than the window in GetCoupon, raises here and ends in
                // the catch below.
                var coupon = GetCoupon(exData.CouponNumber);
                if (coupon is null)
                    throw new EntityNotFoundException(exData.CouponNumber, typeof(Coupon));
                _logger.Information("[{method}] marked update coupon {@coupon}",
                                    nameof(UsageCoupon),
                                    coupon);

                // Collects the redeem SKUs of every active campaign linked to the coupon. If two
                // campaigns share a SKU, it appears twice in the list, which only affects the
                // check below, not the amount sent.
                var redeemPositions = _syncService.MarketingCampaigns.Where(x => coupon.MarketingCampaigns.Keys
                                                                                  .Contains(x.Id) &&
                                                                           x.IsActive)
                                            .SelectMany(s => s.RedeemPosition)
                                            .ToList();

                if (!redeemPositions.Any())
                {
                    throw new EntityNotFoundException(coupon.MarketingCampaignId, typeof(MarketingCampaign));
                }

                // Usage is reported only if at least one order position key matches a redeem SKU.
                // For example, if the refill item was removed before this runs, nothing is sent.
                if (order.GetPositionList().Keys.Any(redeemPositions.Contains))
                {
                    _syncService.UpdateCoupon(coupon.Id, exData.UsageAmount, order.Number.ToString());
                }

                // True means the stored data was processed, not that usage was reported; the
                // no-match case above also reaches here.
                return true;
            }
            catch (Exception e)
            {
                // Every failure, including missing coupons or campaigns and JSON errors, is logged
                // as a warning, and the method returns false.
                _logger.WithoutSentry()
                       .Warning("[{method}] marketing usage coupon is failed: {ex}", nameof(UsageCoupon), e.Message);
                return false;
            }
        }

        /// <summary>
        /// UC всвязи с отменой производства возвращение суммы на виртульный баланс
        /// </summary>
        /// <param name="couponNumber"></param>
        /// <param name="order"></param>
        public void RefundCoupon(string couponNumber, IOrder order)
        {
            try
            {
                // The number is matched case-insensitively, with no status or age filter, so an
                // older or used coupon can still be found here. A null couponNumber throws inside
                // the try and is only logged.
                var coupon = _syncService.Coupons.FirstOrDefault(x => (x.Number.ToLower()).Equals(couponNumber.ToLower())) ??
                             throw new EntityNotFoundException(couponNumber, typeof(Coupon));
                _logger.Information("[{method}] marked update coupon {@coupon}",
                                    nameof(RefundCoupon),
                                    coupon);

                // Only the campaign in the coupon's MarketingCampaignId is checked, not its
                // MarketingCampaigns map; a refund is sent only while that campaign is active.
                var campaign = _syncService.MarketingCampaigns.FirstOrDefault(x => x.Id == coupon.MarketingCampaignId && x.IsActive);

                if (campaign is not null)
                {
                    _syncService.RefundCoupon(coupon.Id, order.Number.ToString());
                }
            }
            catch (Exception e)
            {
                _logger.WithoutSentry()
                       .Warning("[{method}] refund coupon is failed: {ex}", nameof(RefundCoupon), e.Message);
            }
        }

        private Coupon GetCoupon(string couponNumber)
        {
            // A coupon matches if its number is equal ignoring case, its status is ACTIVE or
            // OUT_OF_STOCK, and it was created no more than 23 h 50 min before the current UTC
            // time. For example, a coupon created 24 hours ago returns null.
            var coupon = _syncService.Coupons.FirstOrDefault(x => string.Equals(x.Number, couponNumber, StringComparison.CurrentCultureIgnoreCase) &&
                                                                  x.Status is CouponStatus.ACTIVE or CouponStatus.OUT_OF_STOCK
                                                                  && x.CreateAt >= DateTime.UtcNow.AddHours(-23).AddMinutes(-50));
            return coupon;
        }

        /// <summary>
        /// Метод прорабатывает сработку сканера штрихкодов
        /// </summary>
        /// <param name="scanValue"></param>
        /// <param name="order"></param>
        /// <param name="os"></param>
        public bool ProcessScannerResult(string scanValue, IOrder order, IOperationService os = null)
        {
            try
            {
                if (os is null)
                    os = _operationService;
                _logger.Information("[{method}] barcode scan: {scan}", nameof(ProcessScannerResult), scanValue);
                // An empty scan returns false without showing any window.
                if (string.IsNullOrWhiteSpace(scanValue))
                    return false;
                // Only values carrying the "cpn::" prefix that GetCouponChequeData puts into the
                // QR code are treated as coupons.
                if (!scanValue.StartsWith("cpn::"))
                {
                    _viewService.ShowErrorWindow("This scan result is not a valid coupon.");
                    return false;
                }

                scanValue = scanValue.Substring("cpn::".Length);

                var coupon = GetCoupon(scanValue);

                if (coupon is null)
                {
                    // Thrown rather than shown to the user; the general catch below logs it as an
                    // error, and the method returns false.
                    throw new EntityNotFoundException(scanValue, typeof(Coupon));
                }
                
                _logger.Information("[{method}] [{orderNum}:{orderId}] find coupon {@coupon}",
                                    nameof(ProcessScannerResult),
                                    order.Number,
                                    order.Id,
                                    coupon);

                // Campaigns are taken from the coupon's MarketingCampaigns keys, and only those
                // still active count.
                var campaigns = _syncService.MarketingCampaigns.Where(x => coupon.MarketingCampaigns.Keys
                                                                                  .Contains(x.Id) &&
                                                                           x.IsActive)
                                            .ToList();

                if (!campaigns.Any())
                {
                    _viewService.ShowErrorWindow("This coupon can’t be applied to the order.\nRequired items are missing from the order.");
                    return false;
                }

                // GetPositionList resolves each campaign's SKUs through the cache; campaigns whose
                // SKUs are all missing add nothing.
                var redeemList = campaigns.SelectMany(GetPositionList)
                                          .ToList();

                if (!redeemList.Any())
                {
                    //информативное окно об отсутсвтие блюда в ресторане
                    var notFoundItems = campaigns
                                        .SelectMany(s => s.RedeemPosition)
                                        .Where(x => !redeemList.Select(s => s.Sku)
                                                               .Contains(x));
                    _viewService.ShowErrorWindow("Dishes with SKU `" + string.Join(";", notFoundItems) +
                                                 "` are not available in the outlet.");
                    return false;
                }

                // окно выбора и добавления блюда, ожидание решения
                var result = _viewService.ShowAddPositionWindow(os, order, _credentials, redeemList, coupon);
                // The coupon number is set here so that UsageCoupon can find the coupon again from
                // the stored result.
                result.CouponNumber = coupon.Number;
                _logger.Information("[{method}] User add position list {@result}]", nameof(ProcessScannerResult),
                                    result.ProductName);
                // Runs only after a confirmed choice, so cancelled scans leave no coupon data on
                // the order.
                SetExternalDataToOrder(order, result, os);
                return true;
            }
            catch (CancelOperationException c)
            {
                _logger.Information(c,
                                    "[{method}] User cancelled operation",
                                    nameof(ProcessScannerResult));
                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e,
                              "[{method}] Error",
                              nameof(ProcessScannerResult));
                return false;
            }
        }

        /// <summary>
        /// подстановка external data для согласованности в ККМ
        /// </summary>
        /// <param name="order"></param>
        /// <param name="result"></param>
        /// <param name="os"></param>
        private void SetExternalDataToOrder(IOrder order, AddPositionResult result, IOperationService os)
        {
            // The "refill_data" value holds only the coupon number and the item count, unlike the
            // full result stored under "CouponExtData" below.
            var refillData = new RefillOrderData
                             {
                                 Coupon = result.CouponNumber,
                                 ItemsQty = result.UsageAmount
                             }.ToJson();
            var session = os.CreateEditSession();
            // The order is re-read by Id so the session and the external-data call work on its
            // current state. This includes items the add-position window may have added, rather
            // than the snapshot passed in.
            order = os.TryGetOrderById(order.Id);

            session.AddOrderExternalData("refill_data",
                                         refillData,
                                         true,
                                         order);
            // The order's external data is submitted before the service-side data is written, so
            // if submitting throws, "CouponExtData" is not set and UsageCoupon will later return
            // false for this order.
            os.SubmitChanges(session, _credentials);

            // This is the entry that UsageCoupon later reads back and deserializes as
            // AddPositionResult.
            _externalDataService.SetOrderExternalData("CouponExtData", result.ToJson(), order);
        }


        /// <summary>
        /// Находим маркетинговые акции по штрих-коду купона
        /// </summary>
        /// <param name="scanResult"></param>
        /// <returns></returns>
        public IReadOnlyList<MarketingCampaign> GetMarketingCampaign(string scanResult)
        {
            try
            {
                // The coupon number must be passed without the "cpn::" prefix, because GetCoupon
                // compares it against Number as is.
                var coupon = GetCoupon(scanResult);
                // Null means no matching coupon or an error; a coupon whose campaigns are all
                // inactive gives an empty list instead.
                return coupon is null
                           ? null
                           : _syncService.MarketingCampaigns
                                         .Where(x => coupon
                                                            .MarketingCampaigns.Keys
                                                            .Contains(x.Id) &&
                                                     x.IsActive)
                                         .ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Coupon not found");
                return null;
            }
        }

        /// <summary>
        /// Генерируем купоны маркетинговой компании
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public IReadOnlyList<MarketingCampaign> GetMarketingCampaign(IOrder order)
        {
            var position = order.GetPositionList();
            _logger.Information("[{method}] Order processing:\r\n" +
                                "{@obj}\r\n" +
                                "Access {mcCount} marketing campaign",
                                nameof(GetMarketingCampaign),
                                new
                                {
                                    order.Id,
                                    order.Number,
                                    order.Status,
                                    position
                                },
                                _syncService.MarketingCampaigns.Count);

            // Works on a copy, so the decrements below do not change the position data that was
            // just logged.
            var positionList = new Dictionary<string, int>(position);
            var results = new List<MarketingCampaign>();

            // Newest active campaigns are tried first and claim order items before older ones;
            // inactive ones claim nothing.
            foreach (var marketingCampaign in _syncService.MarketingCampaigns.Where(x => x.IsActive).OrderByDescending(x => x.CreateAt))
            {
                var isValidMarketCampaign = true;
                // A campaign qualifies only if every trigger SKU still has at least the required
                // remaining quantity. A campaign with no trigger positions always qualifies.
                foreach (var kv in marketingCampaign.TriggerPosition)
                {
                    if (!positionList.TryGetValue(kv.Key, out var value) ||
                        value < kv.Value)
                    {
                        isValidMarketCampaign = false;
                        break;
                    }
                }

                if (isValidMarketCampaign)
                {
                    _logger.Information("[{method}] marketing campaign found: {@c}",
                                        nameof(GetMarketingCampaign),
                                        marketingCampaign);
                    results.Add(marketingCampaign);

                    //убираем открученный акциями товар
                    foreach (var kv in marketingCampaign.TriggerPosition)
                    {
                        // Qualifying campaigns consume their trigger quantities, so the same item
                        // cannot trigger two campaigns. For example, an order with 3 of a SKU and
                        // two campaigns each needing 2 yields only the newer one, leaving 1.
                        positionList[kv.Key] -= kv.Value;
                    }
                }
            }

            if (!results.Any())
            {
                // No match gives null rather than an empty list.
                return null;
            }

            return results;
        }

        /// <summary>
        /// Добавление в чек информацию о купоне
        /// </summary>
        /// <param name="order"></param>
        /// <param name="marketingCampaignIds"></param>
        /// <returns></returns>
        public XElement GetCouponChequeData(IOrder order, Guid[] marketingCampaignIds)
        {
            // The result is receipt markup inside a "center" element; the early returns give an
            // empty center, and no coupon is created.
            var element = new XElement("center");

            if (marketingCampaignIds == null)
            {
                return element;
            }

            // Inactive or unknown ids are dropped for printing; if none remain, no coupon is
            // created.
            var marketingCampaigns = _syncService.MarketingCampaigns
                                                 .Where(x => marketingCampaignIds.Contains(x.Id) &&
                                                             x.IsActive)
                                                 .ToList();

            if (!marketingCampaigns.Any())
            {
                return element;
            }

            foreach (var campaign in marketingCampaigns)
            {
                // Each campaign block starts with a "line" element, followed by its description
                // wrapped when it has one.
                element.Add(new XElement("line"));
                // "%t" in a description is replaced with the local time one day after printing,
                // formatted as dd-MM-yyyy HH:mm, so a text such as "valid until %t" shows the
                // moment 24 hours ahead.
                if (!string.IsNullOrWhiteSpace(campaign.Description))
                    element.Add(new XElement("wrap",
                                             campaign.Description.Replace("%t", DateTime.Now.AddDays(1).ToString("dd-MM-yyyy HH:mm"))));
            }

            // The QR payload is "cpn::" followed by the number CreateCoupon returns, which is the
            // form ProcessScannerResult accepts. CreateCoupon receives the full id array passed
            // in, not only the active campaigns kept above.
            var qr = new XElement("qrcode",
                                  new XAttribute("size", "normal"),
                                  new XAttribute("correction", "medium"),
                                  new XAttribute("align", "center"),
                                  $"cpn::{_syncService.CreateCoupon(order, marketingCampaignIds)}");
            element.Add(qr);

            return element;
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
