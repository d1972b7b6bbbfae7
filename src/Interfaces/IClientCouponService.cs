/*
 * The coupon service's calls as tasks: reading every coupon and marketing campaign, and creating,
 * using and refunding a coupon, where each of the last three yields a coupon.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// The coupon service's HTTP API.
    /// </summary>
    public interface IClientCouponService
    {
        Task<ICollection<Coupon>> GetCoupons();

        Task<ICollection<MarketingCampaign>> GetMarketingCampaigns();

        Task<Coupon> SendCoupon(CreateCouponRequest request);

        Task<Coupon> UseCoupon(UpdateCouponRequest request);

        Task<Coupon> RefundCoupon(RefundCouponRequest request);
    }
}
