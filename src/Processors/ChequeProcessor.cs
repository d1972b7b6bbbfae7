/*
 * Hooks the cash register's cheque flow to handle coupons. BeforeDoCheckAction sends a sale to
 * PaymentHandle and a refund to RefundHandle, and both look up the order by the cheque's order id.
 * On a sale it records coupon usage and adds a printed document built from campaign ids stored on
 * the order. On a refund it reads the coupon number saved in CouponExtData and refunds that
 * coupon. Both handlers skip delivery orders and log any exception, returning the plain result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using Clients.General.HttpClient.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Processors
{
    [Precreation]
    public class ChequeProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        private readonly IMarketingService _marketingService;
        private readonly IOperationService _operationService;
        private readonly Sdk.Interfaces.IExternalDataService _dataService;
        private readonly ILogger _logger;

        public ChequeProcessor(IMarketingService marketingService,
            IOperationService operationService, ILogger logger,
            Sdk.Interfaces.IExternalDataService dataService)
        {
            _marketingService = marketingService;
            _operationService = operationService;
            _dataService = dataService;
            _logger = logger;
        }

        public void BeforePayIn(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sumToPayIn,
            bool isCloseSession,
            Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforePayOut(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal availableSum,
            ref decimal sumToPayOut, bool isCloseSession,
            Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        /// <summary>
        /// Picks the branch by IsRefund alone; the device, cheque extensions and view manager are
        /// not used.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask,
            Resto.Front.Api.Data.Device.ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions,
            Resto.Front.Api.UI.IViewManager viewManager)
        {
            if (!chequeTask.IsRefund)
            {
                return PaymentHandle(chequeTask.OrderId);
            }

            return RefundHandle(chequeTask.OrderId);
        }

        /// <summary>
        /// Returns a result whose AfterCheque holds one extra document to print after the cheque.
        /// The steps run in order: load the order, skip deliveries, record coupon usage, read the
        /// campaign ids, build the markup. If GetCouponChequeData throws after UsageCoupon has
        /// succeeded, the usage stays recorded and the catch returns the result with no
        /// AfterCheque.
        /// </summary>
        private BeforeDoCheckActionResult PaymentHandle(Guid orderId)
        {
            var result = new BeforeDoCheckActionResult();
            try
            {
                var order = _operationService.TryGetOrderById(orderId);

                // Delivery orders get an empty result. No coupon usage is recorded and no extra
                // document is printed.
                if (order is IDeliveryOrder)
                {
                    return result;
                }

                _marketingService.UsageCoupon(order);

                // JSON text stored on the order under MarketingCampaignExtData. It is converted to
                // a Guid array and passed with the order to GetCouponChequeData.
                var campaignIdsJson =
                    _dataService.TryGetOrderExternalData("MarketingCampaignExtData", order);

                result.AfterCheque = new List<Resto.Front.Api.Data.Print.Document>
                {
                    new Resto.Front.Api.Data.Print.Document()
                    {
                        Markup = _marketingService.GetCouponChequeData(
                            order,
                            campaignIdsJson.ConvertTo<Guid[]>()
                        )
                    }
                };

                return result;
            }
            catch (Exception e)
            {
                // Logs with the method name as a structured property, then returns the plain
                // result so the exception does not leave the cheque hook.
                _logger.WithoutSentry().Error(e, "[{method}] Cheque operation failed", nameof(PaymentHandle));
                return result;
            }
        }

        /// <summary>
        /// Refund path. It reads the AddPositionResult saved as JSON in CouponExtData and refunds
        /// that coupon number against the order. The ?. operator turns a null conversion into a
        /// null number. Null, empty or whitespace numbers skip the refund, so an order with no
        /// coupon just returns the empty result.
        /// </summary>
        private BeforeDoCheckActionResult RefundHandle(Guid orderId)
        {
            var result = new BeforeDoCheckActionResult();
            try
            {
                var order = _operationService.TryGetOrderById(orderId);

                if (order is IDeliveryOrder)
                {
                    return result;
                }

                var couponNumber = _dataService.TryGetOrderExternalData("CouponExtData", order).ConvertTo<AddPositionResult>()?.CouponNumber;
                if (!string.IsNullOrWhiteSpace(couponNumber))
                {
                    _marketingService.RefundCoupon(couponNumber, order);
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "[{method}] Cheque operation failed", nameof(RefundHandle));
                return result;
            }
        }

        public void BeforeZReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal cashRest,
            Resto.Front.Api.Data.Security.IUser authUser,
            Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforeXReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device,
            Resto.Front.Api.Data.Security.IUser authUser,
            Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforeOpenSession(Resto.Front.Api.Data.Device.ICashRegisterInfo device,
            Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result,
            ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser,
            IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result,
            IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result,
            IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result,
            IViewManager viewManager)
        {
        }

        /// <summary>
        /// Never assigned, so it always reads false.
        /// </summary>
        public bool IsPrimary { get; }
    }
}
