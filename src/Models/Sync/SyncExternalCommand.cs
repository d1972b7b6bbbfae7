/*
 * Sync message that wraps an entity of type T with a request id, an optional terminal id and the
 * sync event kind.
 */
using System;
using Plugin.App.Enums;

namespace Plugin.App.Models.Sync
{
    public class SyncExternalCommand<T>
    {
        public Guid RequestId { get; set; }
        
        public Guid? TerminalId { get; set; }
        
        public SyncEvent Event { get; set; }
        
        public T Entity { get; set; }
    }
}
