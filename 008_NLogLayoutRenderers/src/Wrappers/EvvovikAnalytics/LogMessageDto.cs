/*
 * Holds the fixed part of each entry that is sent; the JsonProperty attributes give
 * JObject.FromObject the keys header, msg_time and logger.
 */
using Newtonsoft.Json;
using System;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    public class LogMessageDto
    {
        [JsonProperty("header")]
        public object Header { get; set; }
        [JsonProperty("msg_time")]
        public DateTime Timestamp { get; set; }
        [JsonProperty("logger")]
        public string LoggerName { get; set; }
    }
}
