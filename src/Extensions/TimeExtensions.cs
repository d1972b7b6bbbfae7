/*
 * Turns an int count of seconds into a TimeSpan, as in 5.Seconds().
 */
using System;

namespace Plugin.App.Extensions
{
    public static class TimeExtensions
    {
        public static TimeSpan Seconds(this int seconds) => TimeSpan.FromSeconds(seconds);
    }
}
