/*
 * Gives LiteDB collections of coupons, campaigns and queue items, and Enqueue, which turns a
 * request and its QueueType into a QueueItem.
 */
using LiteDB;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces
{
    public interface IStorageService
    {
        ILiteCollection<Coupon> Coupons { get; }

        ILiteCollection<MarketingCampaign> Campaigns { get; }

        ILiteCollection<QueueItem> Queue { get; }

        QueueItem Enqueue<T>(T request, QueueType type);
    }
}
