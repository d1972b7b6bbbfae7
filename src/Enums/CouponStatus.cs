namespace Plugin.App.Enums
{
    /// <summary>
    /// ACTIVE and OUT_OF_STOCK are the coupon service's statuses; Active, PartialyUsed and Used are
    /// set here while usage waits in the offline queue.
    /// </summary>
    public enum CouponStatus
    {
        None,
        ACTIVE,
        OUT_OF_STOCK,
        Active,
        PartialyUsed,
        Used
    }
}
