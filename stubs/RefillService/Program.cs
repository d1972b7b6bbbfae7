/*
 * Stand-in of the coupon service: the calls that the plug-in's ClientCouponService makes, with
 * state in memory. Campaigns come from the JSON file given by --campaigns; a token from
 * /api/auth lives --token-lifetime seconds (3600 by default) and every other call needs it.
 * Start: dotnet RefillService.dll --urls http://127.0.0.1:5080 --campaigns campaigns.json
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
var app = builder.Build();

var campaigns = JsonNode.Parse(File.ReadAllText(app.Configuration["campaigns"] ?? "campaigns.json"))!.AsArray();
var tokenLifetime = int.Parse(app.Configuration["token-lifetime"] ?? "3600");
var tokens = new ConcurrentDictionary<string, DateTime>();
var coupons = new ConcurrentDictionary<Guid, Coupon>();

IResult Error(int status, ErrorType type, string message) =>
    Results.Json(new ErrorResponse(type, message), statusCode: status);

List<T> Page<T>(IEnumerable<T> items, PaginationRequest request) =>
    items.Skip((request.Page - 1) * request.PerPage).Take(request.PerPage).ToList();

app.Use(async (context, next) =>
{
    var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (context.Request.Path != "/api/auth" && !(tokens.TryGetValue(token, out var expiresAt) && expiresAt > DateTime.UtcNow))
    {
        await Error(401, ErrorType.Unauthorized, "Invalid or expired token").ExecuteAsync(context);
        return;
    }

    await next(context);
});

app.MapPost("/api/auth", (AuthRequest request) =>
{
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.UtcNow.AddSeconds(tokenLifetime);
    app.Logger.LogInformation("Token for terminal {terminal}", request.TerminalId);
    return new AuthResponse(token, tokenLifetime);
});

app.MapPost("/api/campaigns/list", (PaginationRequest request) =>
    Page(campaigns.Where(x => request.Filter?["isActive"] is not JsonValue isActive ||
                              (bool)x["is_active"] == isActive.GetValue<bool>()), request));

app.MapPost("/api/coupons/list", (PaginationRequest request) => Page(coupons.Values.OrderBy(x => x.CreateAt), request));

app.MapPost("/api/coupons", (CreateCouponRequest request) =>
{
    var ids = request.MarketingCampaignIds ?? new List<Guid> { request.MarketingCampaignId };
    var names = campaigns.Where(x => ids.Contains((Guid)x["id"])).ToDictionary(x => (string)x["id"], x => (string)x["name"]);
    var coupon = new Coupon
                 {
                     Id = Guid.NewGuid(),
                     Number = request.Number,
                     Status = CouponStatus.ACTIVE,
                     AvailableUsageAmount = request.AvailableUsageAmount,
                     IssuedTerminalId = request.IssuedTerminalId,
                     IssuedOrderNumber = request.IssuedOrderNumber,
                     MarketingCampaignId = request.MarketingCampaignId != Guid.Empty ? request.MarketingCampaignId : ids.FirstOrDefault(),
                     MarketingCampaigns = names,
                     MarketingCampaignName = string.Join(", ", names.Values),
                     CreateAt = DateTimeOffset.UtcNow
                 };
    coupons[coupon.Id] = coupon;
    return Results.Json(coupon);
});

app.MapPost("/api/coupons/use", (UpdateCouponRequest request) =>
{
    if (!coupons.TryGetValue(request.CouponId, out var coupon))
        return Error(404, ErrorType.NotFound, $"Coupon {request.CouponId} not found");
    lock (coupon)
    {
        coupon.Usages[request.UsageOrderNumber] = coupon.Usages.GetValueOrDefault(request.UsageOrderNumber) + request.UsageAmount;
        coupon.Update(request.UsageOrderNumber);
    }

    return Results.Json(coupon);
});

app.MapPost("/api/coupons/refund", (RefundCouponRequest request) =>
{
    if (!coupons.TryGetValue(request.CouponId, out var coupon))
        return Error(404, ErrorType.NotFound, $"Coupon {request.CouponId} not found");
    lock (coupon)
    {
        coupon.Usages.Remove(request.UsageOrderNumber);
        coupon.Update(request.UsageOrderNumber);
    }

    return Results.Json(coupon);
});

app.Run();

internal enum CouponStatus { ACTIVE, OUT_OF_STOCK }

internal enum ErrorType { Unknown, Validation, Unauthorized, NotFound }

internal record ErrorResponse([property: JsonPropertyName("errorType")] ErrorType ErrorType,
                              [property: JsonPropertyName("message")] string Message);

internal record AuthRequest(Guid SalePointId, Guid TerminalGroupId, Guid TerminalId);

internal record AuthResponse(string Token, int LifeTimeToken);

internal record PaginationRequest(int Page, int PerPage, JsonObject Filter);

internal record CreateCouponRequest(string Number, Guid IssuedTerminalId, string IssuedOrderNumber, Guid MarketingCampaignId,
                                    List<Guid> MarketingCampaignIds, int AvailableUsageAmount);

internal record UpdateCouponRequest(Guid CouponId, string UsageOrderNumber, int UsageAmount);

internal record RefundCouponRequest(Guid CouponId, string UsageOrderNumber);

internal class Coupon
{
    public Guid Id { get; set; }
    public string Number { get; set; }
    public CouponStatus Status { get; set; }
    public int AvailableUsageAmount { get; set; }
    public int UsageAmount { get; set; }
    public Guid IssuedTerminalId { get; set; }
    public string IssuedOrderNumber { get; set; }
    public string UsageOrderNumber { get; set; }
    public Guid MarketingCampaignId { get; set; }
    public Dictionary<string, string> MarketingCampaigns { get; set; }
    public string MarketingCampaignName { get; set; }
    public DateTimeOffset CreateAt { get; set; }
    public DateTimeOffset? UpdateAt { get; set; }

    /// <summary>Usage by order number.</summary>
    [JsonIgnore]
    public Dictionary<string, int> Usages { get; } = new();

    public void Update(string orderNumber)
    {
        UsageAmount = Usages.Values.Sum();
        UsageOrderNumber = orderNumber;
        Status = UsageAmount >= AvailableUsageAmount ? CouponStatus.OUT_OF_STOCK : CouponStatus.ACTIVE;
        UpdateAt = DateTimeOffset.UtcNow;
    }
}
