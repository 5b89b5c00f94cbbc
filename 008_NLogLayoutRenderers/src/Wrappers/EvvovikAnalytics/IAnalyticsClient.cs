using System;
using System.Collections.Generic;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    /// <summary>
    /// Sends log messages, each an object that serializes to JSON, to Evvovik Analytics.
    /// </summary>
    interface IAnalyticsClient : IDisposable
    {
        void LogAsJson(IEnumerable<object> messages);
    }
}
