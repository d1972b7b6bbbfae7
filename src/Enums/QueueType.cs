namespace Plugin.App.Enums
{
    /// <summary>The coupon service request that a queue item holds.</summary>
    public enum QueueType
    {
        Create,
        Update,
        Refund
    }
}
