/*
 * Sends a batch of log objects as one JSON array in an HTTP POST to a fixed service address. The
 * API key is added once as a default header on the shared HttpClient, and Dispose releases that
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    class AnalyticsV1Client : IAnalyticsClient, IDisposable
    {
        private const string SERVICE_BASE_URI = "https://analytics-demo.example";
        private readonly HttpClient _httpClient;

        public AnalyticsV1Client(string apiKey)
        {
            _httpClient = new HttpClient { };
            _httpClient.DefaultRequestHeaders.Add("X-API-KEY", apiKey);
            // Appends a slash unless one is already there, because HttpClient resolves a relative
            // path against a base without a trailing slash by replacing the base's last segment.
            var baseUri = SERVICE_BASE_URI + (SERVICE_BASE_URI.EndsWith("/", StringComparison.OrdinalIgnoreCase) ? "" : "/");
            _httpClient.BaseAddress = new Uri(baseUri);
        }

        public void LogAsJson(IEnumerable<object> messages)
        {
            var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(messages), Encoding.UTF8, "application/json");

            // Returns as soon as the request is started; the task holding the response is not
            // awaited.
            _httpClient.PostAsync("api/Log/LogMany/NovaLog", content);
        }



        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls release the HttpClient only once.
            if(!disposedValue)
            {
                if(disposing)
                {
                    _httpClient.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
