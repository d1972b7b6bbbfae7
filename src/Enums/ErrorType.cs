namespace Plugin.App.Enums
{
    /// <summary>The kind of error that the coupon service reports in ErrorResponse.</summary>
    public enum ErrorType
    {
        Unknown,
        Validation,
        Unauthorized,
        NotFound
    }
}
