/*
 * Serializes and deserializes JSON with Json.NET, building new settings from the two static
 * defaults on every call. A change to those defaults therefore reaches every instance, but only
 * calls made after the change.
 */
using AppCore.Interfaces;
using Newtonsoft.Json;
using System;

namespace AppCore.XamAnd.Implementations
{
    /// <summary>
    /// Json.NET with the date handling set process-wide by EnableAndroidDefaultModules.
    /// </summary>
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// Dates are written as ISO 8601 text and converted to UTC unless these are changed. The
        /// setters are static, so one assignment changes them for the whole process.
        /// </summary>
        public static DateFormatHandling DefaultDateFormatHandling { get; set; } = DateFormatHandling.IsoDateFormat;
        public static DateTimeZoneHandling DefaultDateTimeZoneHandling { get; set; } = DateTimeZoneHandling.Utc;

        public IAppCoreContext Context { get; set; }

        static JsonSerializerSettings settings()
        {
            return new JsonSerializerSettings
            {
                DateFormatHandling = DefaultDateFormatHandling,
                DateTimeZoneHandling = DefaultDateTimeZoneHandling
            };
        }

        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, settings());
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings());
        }

        public object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type, settings());
        }
    }
}
