/*
 * The coupon service's HTTP client at PluginConfiguration.HostName. Every call is a JSON POST
 * with a bearer token from the auth route, renewed when its life time runs out or the address
 * changes; lists are read page by page, and an ErrorResponse becomes an exception with its
 * message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Services
{
    public class ClientCouponService : IClientCouponService
    {
        /// <summary>
        /// Page size for list calls; a page shorter than this ends the paging in GetPages.
        /// </summary>
        private const int PerPage = 100;
        /// <summary>
        /// One HttpClient shared by all instances; each request carries its own address and
        /// Authorization header, so nothing is set on the client itself.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly ILogger _logger;
        private readonly RemoteConfigurationService<PluginConfiguration> _configurationService;
        /// <summary>
        /// Cached bearer token, the HostName it was issued for and its UTC expiry; GetToken renews
        /// all three together.
        /// </summary>
        private string _token;
        private string _tokenHostName;
        private DateTime _tokenExpiresAt;

        /// <summary>
        /// Маршруты сервиса купонов
        /// </summary>
        private static class Routes
        {
            public const string Auth = "api/auth";
            public const string CouponList = "api/coupons/list";
            public const string MarketingCampaignList = "api/campaigns/list";
            public const string CreateCoupon = "api/coupons";
            public const string UseCoupon = "api/coupons/use";
            public const string RefundCoupon = "api/coupons/refund";
        }

        public ClientCouponService(ILogger logger, RemoteConfigurationService<PluginConfiguration> configurationService)
        {
            _logger = logger;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Both lists send an unset filter object and are read page by page.
        /// </summary>
        public Task<ICollection<Coupon>> GetCoupons() =>
            GetPages<Coupon, CouponFilters>(Routes.CouponList, new CouponFilters());

        public Task<ICollection<MarketingCampaign>> GetMarketingCampaigns() =>
            GetPages<MarketingCampaign, MarketingCampingFilters>(Routes.MarketingCampaignList, new MarketingCampingFilters());

        /// <summary>
        /// Create, use and refund each post their request object as JSON and return the coupon
        /// deserialized from the response.
        /// </summary>
        public Task<Coupon> SendCoupon(CreateCouponRequest request) => Post<Coupon>(Routes.CreateCoupon, request);

        public Task<Coupon> UseCoupon(UpdateCouponRequest request) => Post<Coupon>(Routes.UseCoupon, request);

        public Task<Coupon> RefundCoupon(RefundCouponRequest request) => Post<Coupon>(Routes.RefundCoupon, request);

        /// <summary>
        /// Requests pages from 1 upwards and concatenates them: 250 items arrive as 100, 100 and
        /// 50, and the short third page stops the loop; with exactly 200, a third, empty page is
        /// fetched to stop.
        /// </summary>
        private async Task<ICollection<T>> GetPages<T, TFilter>(string route, TFilter filter)
        {
            var result = new List<T>();
            for (var page = 1;; page++)
            {
                var items = await Post<List<T>>(route, new PaginationRequest<TFilter> { Page = page, PerPage = PerPage, Filter = filter });
                result.AddRange(items);
                if (items.Count < PerPage)
                    return result;
            }
        }

        /// <summary>
        /// Reads the configuration on every call, so a HostName saved from the configuration window
        /// applies to the next request.
        /// </summary>
        private async Task<T> Post<T>(string route, object body, bool authorized = true)
        {
            var configuration = _configurationService.Get();
            // The route is relative, so it replaces the host's last path segment unless the host
            // ends with a slash: a host path of /svc gives /api/auth, while /svc/ gives
            // /svc/api/auth.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(configuration.HostName), route))
                                {
                                    Content = new StringContent(body.ToJson(), Encoding.UTF8, "application/json")
                                };
            // The token request itself passes authorized as false, which keeps GetToken from
            // calling itself.
            if (authorized)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken(configuration));

            using var response = await HttpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // An empty body deserializes to null, so the exception falls back to the HTTP
                // reason phrase.
                var error = json.GetObjectFromJson<ErrorResponse>();
                _logger.Warning("[{method}] {route} failed: {status} {@error}", nameof(Post), route, response.StatusCode, error);
                throw new HttpRequestException(error?.ErrorMessage ?? response.ReasonPhrase);
            }

            return json.GetObjectFromJson<T>();
        }

        private async Task<string> GetToken(PluginConfiguration configuration)
        {
            // A token issued for another HostName is not reused, so a changed address always
            // triggers a new token request to the new service.
            if (_token is null || _tokenHostName != configuration.HostName || DateTime.UtcNow >= _tokenExpiresAt)
            {
                var auth = await Post<AuthResponse>(Routes.Auth,
                                                    new AuthRequest
                                                    {
                                                        SalePointId = configuration.SalePointId,
                                                        TerminalGroupId = configuration.TerminalGroupId,
                                                        TerminalId = configuration.TerminalId
                                                    },
                                                    false);
                _token = auth.Token;
                _tokenHostName = configuration.HostName;
                // Expiry counts from when the response is handled: ExpiresIn 3600 keeps the token
                // for an hour from then, measured in UTC like the check above.
                _tokenExpiresAt = DateTime.UtcNow.AddSeconds(auth.ExpiresIn);
            }

            return _token;
        }
    }
}
