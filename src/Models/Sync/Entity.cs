/*
 * Abstract base for synced entities: an id of type TId, a soft-delete flag, and a creation time
 * with an optional update time.
 */
using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Sync
{
    public abstract class Entity<TId>
    {
        public TId Id { get; set; }
        
        public bool IsDeleted { get; set; }
        
        public DateTimeOffset CreatedAt { get; set; }
        
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}
