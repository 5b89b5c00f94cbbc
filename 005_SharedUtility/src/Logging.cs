/*
 * Managed front end to a native logging library. The extern functions take file, line, member,
 * message and logger. The managed overloads of the same names take the message first and let the
 * compiler fill file, line and member through caller-info attributes. Each level wrapper swallows
 * a missing library or entry point, so logging calls stay harmless when the native library is
 * absent. Log selects a level at run time, and LogAnalytics sends an object serialized to JSON.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace SharedUtility
{
    public static class Logging
    {
        const string DllPath = @"BaseUtility.dll";

        /// <summary>
        /// Extern and managed overloads share names and are told apart by parameter types: the
        /// externs take the int line as their second argument, the managed ones take a string
        /// there.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "InitializeWithCustomConfig")]
        private extern static void InitializeWithCustomConfig(string pathToConfig);

        [DllImport(DllPath, EntryPoint = "LogTrace")]
        public extern static void LogTrace(string cFileName, int line, string cFunctionName, string cMessage, string cLogger);

        [DllImport(DllPath, EntryPoint = "LogDebug")]
        public extern static void LogDebug(string cFileName, int line, string cFunctionName, string cMessage, string cLogger);

        [DllImport(DllPath, EntryPoint = "LogInfo")]
        public extern static void LogInfo(string cFileName, int line, string cFunctionName, string cMessage, string cLogger);

        [DllImport(DllPath, EntryPoint = "LogWarn")]
        public extern static void LogWarn(string cFileName, int line, string cFunctionName, string cMessage, string cLogger);

        [DllImport(DllPath, EntryPoint = "LogError")]
        public extern static void LogError(string cFileName, int line, string cFunctionName, string cMessage, string cLogger);

        [DllImport(DllPath, EntryPoint = "LogFatal")]
        public extern static void LogFatal(string cFileName, int line, string cFunctionName, string cMessage, string cLogger);

        [DllImport(DllPath, EntryPoint = "LogAnalytics")]
        public extern static void LogAnalytics(string cFileName, int line, string cFunctionName, string cMessage);

        /// <summary>
        /// Every exception from the native initializer is ignored, so a missing library or a bad
        /// path leaves logging uninitialized without any signal.
        /// </summary>
        public static void InitializeWithCustomConfiguration(string pathToConfig)
        {
            try
            {
                InitializeWithCustomConfig(pathToConfig);
            }
            catch (Exception)
            {
                // can happen designer mode only
            }
        }

        /// <summary>
        /// Passes its own caller info on explicitly, so the recorded file, line and member are
        /// those of Log's caller, not of Log itself. The argument order, with an int fourth,
        /// resolves each call to the managed overload. A level value not listed below logs nothing.
        /// </summary>
        public static void Log(LogLevels level, string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            switch (level)
            {
                case LogLevels.Trace:
                    LogTrace(message, logger, filePath, line, functionName);
                    break;
                case LogLevels.Debug:
                    LogDebug(message, logger, filePath, line, functionName);
                    break;
                case LogLevels.Info:
                    LogInfo(message, logger, filePath, line, functionName);
                    break;
                case LogLevels.Warn:
                    LogWarn(message, logger, filePath, line, functionName);
                    break;
                case LogLevels.Error:
                    LogError(message, logger, filePath, line, functionName);
                    break;
                case LogLevels.Fatal:
                    LogFatal(message, logger, filePath, line, functionName);
                    break;
            }
        }

        /// <summary>
        /// Reorders the arguments into the extern's order. Only a missing library or entry point is
        /// swallowed; any other exception from the native call reaches the caller. The same holds
        /// for the Debug, Info, Warn, Error and Fatal wrappers below.
        /// </summary>
        public static void LogTrace(string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                LogTrace(filePath, line, functionName, message, logger);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public static void LogDebug(string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                LogDebug(filePath, line, functionName, message, logger);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public static void LogInfo(string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                LogInfo(filePath, line, functionName, message, logger);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public static void LogWarn(string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                LogWarn(filePath, line, functionName, message, logger);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public static void LogError(string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                LogError(filePath, line, functionName, message, logger);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public static void LogFatal(string message, string logger = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                LogFatal(filePath, line, functionName, message, logger);
            }
            catch (DllNotFoundException)
            { }
            catch (EntryPointNotFoundException)
            { }
        }

        /// <summary>
        /// Serializes with Json.NET default settings and passes the JSON as the message; the native
        /// analytics call takes no logger name. Any exception, from serialization or the native
        /// call, is caught and reported as two error lines. Those go through LogError, which itself
        /// swallows a missing library, so this method does not throw.
        /// </summary>
        public static void LogAnalytics<T>(T objectToSerialize, [CallerFilePath] string filePath = "", [CallerLineNumber] int line = 0, [CallerMemberName] string functionName = "")
        {
            try
            {
                string serializedObject = JsonConvert.SerializeObject(objectToSerialize);
                LogAnalytics(filePath, line, functionName, serializedObject);
            }
            catch (Exception ex)
            {
                // Caller info here points at LogAnalytics in this file, not at the original caller
                // whose object failed to log.
                LogError("Logging to analytics failed:");
                LogError(ex.Message);
            }
        }
    }
}
