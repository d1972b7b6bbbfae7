/*
 * Queue entry holding a type tag and a JSON payload string. GetPayload turns the payload into a
 * caller-chosen type such as RefillOrderData.
 */
using System;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models
{
    public class QueueItem
    {
        public Guid Id { get; set; }
        
        public QueueType Type { get; set; }
        
        public string Payload { get; set; }

        public DateTime CreatedAt { get; set; }
        
        /// <summary>
        /// Parses Payload again on each call. A null Payload makes JsonConvert throw
        /// ArgumentNullException.
        /// </summary>
        public T GetPayload<T>() => JsonConvert.DeserializeObject<T>(Payload);
    }
    
    public class RefillOrderData
    {
        [JsonProperty("coupon")]
        public string Coupon { get; set; }
        
        [JsonProperty("items_qty")]
        public int ItemsQty { get; set; }
    }
}
