/*
 * String and object helpers that call Newtonsoft.Json's JsonConvert with its default settings to
 * read and write JSON.
 */
using Newtonsoft.Json;

namespace Plugin.App.Extensions
{
    public static class JsonExtensions
    {
        public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static string ToJson(this object obj) => JsonConvert.SerializeObject(obj);
    }
}
