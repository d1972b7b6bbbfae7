using System;

namespace Plugin.App.Helpers
{
    public static class CouponHelper
    {
        /// <summary>
        /// A new unique coupon number: the prefix followed by twelve upper-case hex digits.
        /// </summary>
        public static string Generate(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }
    }
}
