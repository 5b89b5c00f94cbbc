/*
 * Adapts NLog's internal logger to Microsoft.Extensions.Logging's ILogger, so the discovery and
 * forwarder classes can write their diagnostics there. Each level maps to its NLog counterpart,
 * with Critical becoming Fatal, and any other level, including None, falls back to Debug. Scopes
 * are pushed onto NLog's nested diagnostics context.
 */
using Microsoft.Extensions.Logging;
using NLog.Common;
using System;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    class NLogInternalLoggerWrapper : Microsoft.Extensions.Logging.ILogger
    {
        public IDisposable BeginScope<TState>(TState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // Disposing the returned handle pops the pushed scope, so nested scopes unwind in the
            // reverse order of their creation.
            return NestedDiagnosticsContext.Push(state.ToString());
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // LogLevel.None maps to Debug, so that level counts as enabled exactly when the
            // internal logger's Debug level is.
            var nlogLevel = mapLogLevel(logLevel);

            if (nlogLevel == NLog.LogLevel.Debug)
                return InternalLogger.IsDebugEnabled;

            if (nlogLevel == NLog.LogLevel.Error)
                return InternalLogger.IsErrorEnabled;

            if (nlogLevel == NLog.LogLevel.Fatal)
                return InternalLogger.IsFatalEnabled;

            if (nlogLevel == NLog.LogLevel.Info)
                return InternalLogger.IsInfoEnabled;

            if (nlogLevel == NLog.LogLevel.Trace)
                return InternalLogger.IsTraceEnabled;

            if (nlogLevel == NLog.LogLevel.Warn)
                return InternalLogger.IsWarnEnabled;
            return true;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The formatter runs without an IsEnabled check; for event id 5 with no name and no
            // exception, the text reads "evendId: 5. <message> Exception: .".
            NLog.Common.InternalLogger.Log(mapLogLevel(logLevel), string.Format("evendId: {0}. {1} Exception: {2}.", eventId, formatter(state, exception), exception));
        }

        private NLog.LogLevel mapLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Critical: return NLog.LogLevel.Fatal;
                case Microsoft.Extensions.Logging.LogLevel.Debug: return NLog.LogLevel.Debug;
                case Microsoft.Extensions.Logging.LogLevel.Error: return NLog.LogLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Information: return NLog.LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.Trace: return NLog.LogLevel.Trace;
                case Microsoft.Extensions.Logging.LogLevel.Warning: return NLog.LogLevel.Warn;
            }

            // The fallback for None and for any value outside the named cases.
            return NLog.LogLevel.Debug;
        }
    }
}
