/*
 * Wraps a LiteDB database holding coupons, marketing campaigns and a queue of requests. Each
 * collection property fetches its named collection on every access, with ObjectId auto ids.
 * Enqueue serializes a request to JSON into a queue item stamped with a new Guid and UTC time.
 */
using LiteDB;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using System;

namespace Plugin.App.Services;

public class StorageService : IStorageService, IDisposable
{
    private readonly LiteDatabase _db;

    public StorageService(string connectionString)
    {
        _db = new LiteDatabase(connectionString);
    }

    public ILiteCollection<Coupon> Coupons =>
        _db.GetCollection<Coupon>("coupons", BsonAutoId.ObjectId);

    public ILiteCollection<MarketingCampaign> Campaigns =>
        _db.GetCollection<MarketingCampaign>("campaigns", BsonAutoId.ObjectId);

    public ILiteCollection<QueueItem> Queue =>
        _db.GetCollection<QueueItem>("queue", BsonAutoId.ObjectId);

    /// <summary>
    /// Returns the inserted item so the caller has its Id; only the QueueType is stored to tell
    /// payload types apart.
    /// </summary>
    public QueueItem Enqueue<T>(T request, QueueType type)
    {
        var item = new QueueItem
                   {
                       Id = Guid.NewGuid(),
                       Type = type,
                       Payload = JsonConvert.SerializeObject(request),
                       CreatedAt = DateTime.UtcNow,
                   };

        Queue.Insert(item);
        return item;
    }

    public void Dispose() => _db.Dispose();
}
