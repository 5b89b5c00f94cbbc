using System;
using Microsoft.Extensions.Logging;
using PlatformBridge.Logging;

namespace BranoTorServer
{
    /// <summary>
    /// Hands ASP.NET Core's log messages to ParentProcessLogger: errors and worse to stderr, the
    /// rest to stdout, one JSON line each. The category stands in the File field.
    /// </summary>
    public class ParentProcessLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Logger(categoryName);

        public void Dispose() { }

        private class Logger : ILogger
        {
            private readonly string _category;

            public Logger(string category) { _category = category; }

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                                    Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;

                var message = formatter(state, exception);
                if (exception != null)
                    message += Environment.NewLine + exception;

                if (logLevel >= LogLevel.Error)
                    ParentProcessLogger.LogError(message, _category, 0, eventId.Name ?? "");
                else
                    ParentProcessLogger.LogInfo(message, _category, 0, eventId.Name ?? "");
            }
        }
    }
}
