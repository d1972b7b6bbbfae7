/*
 * Stand-in of the plug-in SDK's extensions and of Clients.General.HttpClient's string
 * conversion.
 */
using Newtonsoft.Json;
using Serilog;

namespace Plugin.Sdk.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>Marks the events of the returned logger as not for Sentry, which has no stand-in here.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}

namespace Clients.General.HttpClient.Extensions
{
    public static class StringExtensions
    {
        /// <summary>Reads a JSON string; a null or empty one gives default.</summary>
        public static T ConvertTo<T>(this string json) =>
            string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);
    }
}
