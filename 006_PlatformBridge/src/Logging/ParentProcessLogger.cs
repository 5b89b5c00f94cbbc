/*
 * Writes log entries as one JSON object per line: info to standard output, errors to standard
 * error. When callers omit the trailing arguments, the caller attributes fill in the calling file
 * path, line and member name at the call site. Both public methods build a LogInfo through the
 * same private Log.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PlatformBridge.Logging
{
    public static class ParentProcessLogger
    {
        public static void LogInfo(string message,
                                   [CallerFilePath] string filePath = "",
                                   [CallerLineNumber] int line = 0,
                                   [CallerMemberName] string functionName = "")
        {
            // A call LogInfo("x") from method Run writes a line like
            // {"Message":"x","File":"...","Line":12,"Method":"Run"}.
            Log(Console.Out, message, filePath, line, functionName);
        }

        public static void LogError(string message,
                                   [CallerFilePath] string filePath = "",
                                   [CallerLineNumber] int line = 0,
                                   [CallerMemberName] string functionName = "")
        {
            Log(Console.Error, message, filePath, line, functionName);
        }

        private static void Log(TextWriter logger,
                                string message,
                                string filePath,
                                int line,
                                string functionName)
        {
            var logInfo = new LogInfo(message, filePath, line, functionName);
            try
            {
                var logInfoJson = JsonConvert.SerializeObject(logInfo);
                logger.WriteLine(logInfoJson);
            }
            catch (Exception e)
            {
                // We couldn't log the error, make sure there's a record of it anyway.
                Console.Error.WriteLine("Error while trying to log: " + e.Message);
                // The fallback writes the raw message to the same writer, so the text survives
                // even when serialization fails.
                logger.WriteLine("Original message: " + message);
            }
        }
    }
}
