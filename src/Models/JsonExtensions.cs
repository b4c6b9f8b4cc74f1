using Newtonsoft.Json;

namespace MovieMaker.Models
{
    /// <summary>
    /// JSON
    /// </summary>
    public static class JsonExtensions
    {
        /// <summary>
        /// Uses Json.NET's default settings; malformed JSON throws rather than giving a default.
        /// </summary>
        public static T FromJSON<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
