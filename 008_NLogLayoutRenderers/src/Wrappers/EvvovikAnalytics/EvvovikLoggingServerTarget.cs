/*
 * An NLog network target that sends each log event as a JSON document to a discovered log
 * forwarder, but only when the user has opted in and an API key is configured. InitializeTarget
 * decides participation, reads the key, builds the AnalyticsV2Client and sets _configured. It then
 * gathers machine details (hardware fingerprint, product version, PC type); any detail whose
 * lookup fails stays "<undefined>". ToLogMessageDto merges the event's JSON message with a header
 * holding those details, caller info, the thread id and scanner values from the global diagnostics
 * context. Every Write overload returns without sending while _configured is false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.Targets;
using Evvovik.Cryptography;
using Evvovik.HardwareInfo;
using Evvovik.Logging;
using Evvovik.Net;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Thinktecture.Net.NetworkInformation.Adapters;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    [Target("EvvovikLoggingService")]
    public sealed class EvvovikLoggingServerTarget : NLog.Targets.NetworkTarget
    {
        private IAnalyticsClient _client;
        /// <summary>
        /// The placeholder for machine details whose lookup fails or never runs.
        /// </summary>
        private static string _undefinedStringConstant = "<undefined>";

        private string _hardwareFingerprint = _undefinedStringConstant;
        private string _productVersion = _undefinedStringConstant;
        private string _processName = "";

        private string _pcTypeName = _undefinedStringConstant;
        private string _pcTypeVersion = _undefinedStringConstant;
        private string _pcTypeIdentifyingNumber = _undefinedStringConstant;

        /// <summary>
        /// Keys looked up in NLog's GlobalDiagnosticsContext to fill the header's scanner fields;
        /// each field is empty when its key is not set.
        /// </summary>
        private static string _scannerSerialNumberKey = "ScannerSerialNumber";
        private static string _scannerElectronicsSerialNumberKey = "ScannerElectronicsSerialNumber";
        private static string _scannerTypeKey = "ScannerType";

        /// <summary>
        /// True only after a client was built; every Write overload checks it.
        /// </summary>
        private bool _configured = false;

        /// <summary>
        /// The native id of the calling OS thread, written into each header as threadName.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern int GetCurrentThreadId();

        /// <summary>
        /// Set from NLog configuration; when it parses as an absolute URI, its scheme, host and
        /// port are passed to AnalyticsV2Client.
        /// </summary>
        public string LoggingServiceUri { get; set; }

        private string ApiKey { get; set; }
        /// <summary>
        /// Null means app.config gave no value, so ParticipateInSoftwareImprovement falls back to
        /// the registry.
        /// </summary>
        private bool? _participationEnabled { get; set; } = null;

        /// <summary>
        /// Returns null unless the client is an AnalyticsV2Client, which includes the time before
        /// initialization and the case where setup failed.
        /// </summary>
        public Evvovik.LoggingForwarderService.ILoggingForwarderClient GetForwarder()
        {
            if (_client == null)
                return null;

            if (_client is AnalyticsV2Client)
                return ((AnalyticsV2Client)_client).GetForwarder();

            return null;
        }

        protected override void InitializeTarget()
        {
            base.InitializeTarget();

            // Trims the name, removes its spaces and lower-cases it: a process named "My Tool "
            // becomes "mytool".
            _processName = Process.GetCurrentProcess()?.ProcessName?.Trim()?.Replace(" ", "")?.ToLowerInvariant();

            // When present, the app.config setting overrides the registry; any value other than
            // "true" or "1" turns participation off.
            var participationEnabled = System.Configuration.ConfigurationManager.AppSettings?["ParticipationEnabled"]?.Trim();
            if (string.IsNullOrWhiteSpace(participationEnabled) == false)
            {
                NLog.Common.InternalLogger.Info("Using ParticipationEnabled from app.config: " + participationEnabled);
                _participationEnabled = IsSwitchedOn(participationEnabled);
            }

            // On opt-out, returns before any client is built, leaving _configured false so every
            // write is dropped.
            if (!ParticipateInSoftwareImprovement())
            {
                return;
            }

            // check if the APIKEY is there ... otherwise logging is disabled.
            var appconfigKey = System.Configuration.ConfigurationManager.AppSettings?["AnalyticsAPIKey"]?.Trim();
            // A key from app.config replaces any ApiKey set earlier; with neither present,
            // analytics stays off.
            if (string.IsNullOrWhiteSpace(appconfigKey) == false)
            {
                NLog.Common.InternalLogger.Info("Using AnalyticsAPIKey from app.config.");
                ApiKey = appconfigKey;
            }
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                NLog.Common.InternalLogger.Error($"{nameof(EvvovikLoggingServerTarget)}: APIKey ist null or whitespace. Analytics logging will be disabled.");
                return;
            }

            string serverAddress = null;
            int serverPort = 0;
            if (!string.IsNullOrEmpty(LoggingServiceUri))
            {
                Uri loggingServiceUriObj;
                if (Uri.TryCreate(LoggingServiceUri, UriKind.Absolute, out loggingServiceUriObj))
                {
                    // Keeps only the scheme and host, dropping path and query. When no port is
                    // written, Uri.Port gives the scheme's default, 443 for https. An empty or
                    // unparsable URI leaves the address null and the port 0.
                    serverAddress = $"{loggingServiceUriObj.Scheme}{Uri.SchemeDelimiter}{loggingServiceUriObj.Host}";
                    serverPort = loggingServiceUriObj.Port;
                }
            }

            try
            {
                // May block while discovery runs; a failure arrives as TypeInitializationException
                // and leaves _client null and _configured false.
                _client = new AnalyticsV2Client(serverAddress, serverPort, ApiKey);
            }
            catch (TypeInitializationException ex)
            {
                NLog.Common.InternalLogger.Error("Cannot log to Evvovik Analytics because initialization of logging client failed: " + ex);
                return;
            }

            _configured = _client != null;

            if (!_configured)
            {
                NLog.Common.InternalLogger.Error($"{nameof(EvvovikLoggingServerTarget)}: Logging client for Evvovik Analytics could not be configured, logging to Analytics will be disabled. ");
                return;
            }

            try
            {
                // From here on, a failure only leaves the matching field at "<undefined>"; it does
                // not stop sending.
                var networkInterfaceInfo =
                    new NetworkInterfaceInformation();
                var subnet = new Evvovik.Net.Subnet(networkInterfaceInfo);
                var hardwareFingerprint = new Evvovik.HardwareInfo.HardwareFingerprint(networkInterfaceInfo);
                _hardwareFingerprint = hardwareFingerprint.Fingerprint;
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error($"{nameof(EvvovikLoggingServerTarget)}: Could not calculate hardware fingerprint due to exception: {ex}");
            }

            try
            {
                // Reads the version of the entry executable; GetEntryAssembly returns null when
                // called from unmanaged code, and that case lands in the catch.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                _productVersion = versionInfo.ProductVersion;
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error("Cannot retrieve version of running product due to exception: " + ex);
            }

            try
            {
                // Runs an external wmic process and parses its output; see PCType.
                var pcType = new PCType();
                _pcTypeName = pcType.Name;
                _pcTypeVersion = pcType.Version;
                _pcTypeIdentifyingNumber = pcType.IdentifyingNumber;
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error($"{nameof(EvvovikLoggingServerTarget)}: Could not estimate PC-Type due to exception: {ex}");
            }
        }

        protected override void CloseTarget()
        {
            // Releases the client before the base class closes its network resources.
            if (_client != null)
            {
                _client.Dispose();
            }

            base.CloseTarget();
        }

        private JObject ToLogMessageDto(NLog.LogEventInfo logEvent)
        {
            object message = null;
            try
            {
                // FormattedMessage is parsed as JSON; on a parse error, the error is logged
                // internally and message stays null.
                message = JsonConvert.DeserializeObject(logEvent.FormattedMessage);
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error($"{nameof(EvvovikLoggingServerTarget)}: Could not deserialize logEvent.Message as JSON: {logEvent.Message} {ex}");
            }

            // Anonymous properties keep their C# names as JSON keys, so the first three appear as
            // _hardwareFingerprint, _processName and _productVersion.
            var header = new { _hardwareFingerprint, _processName, _productVersion, methodName = logEvent.CallerMemberName, logLine = logEvent.CallerLineNumber, file = logEvent.CallerFilePath, threadName = GetCurrentThreadId().ToString(CultureInfo.InvariantCulture), pcType = new { name = _pcTypeName, version = _pcTypeVersion, identifyingNumber = _pcTypeIdentifyingNumber }, scannerType = new { serialNumber = NLog.GlobalDiagnosticsContext.Contains(_scannerSerialNumberKey) ? NLog.GlobalDiagnosticsContext.Get(_scannerSerialNumberKey) : "", electronicsSerialNumber = NLog.GlobalDiagnosticsContext.Contains(_scannerElectronicsSerialNumberKey) ? NLog.GlobalDiagnosticsContext.Get(_scannerElectronicsSerialNumberKey) : "", type = NLog.GlobalDiagnosticsContext.Contains(_scannerTypeKey) ? NLog.GlobalDiagnosticsContext.Get(_scannerTypeKey) : "" } };
            var dto = JObject.FromObject(new LogMessageDto()
            {
                Header = header,
                LoggerName = logEvent.LoggerName,
                Timestamp = logEvent.TimeStamp
            });
            // When the message parsed to a JSON object, its properties join the DTO at top level,
            // beside header, msg_time and logger.
            dto.Merge(message);

            return dto;
        }

        /// <summary>
        /// The synchronous path builds and sends one DTO; any exception propagates to NLog.
        /// </summary>
        protected override void Write(NLog.LogEventInfo logEvent)
        {
            if (!_configured) return;

            var json = ToLogMessageDto(logEvent);
            _client.LogAsJson(new[] { json });
        }

        protected override void Write(NLog.Common.AsyncLogEventInfo logEvent)
        {
            // When the target is not configured, the event is completed at once with no error, so
            // NLog does not wait on it.
            if (!_configured) { logEvent.Continuation(null); return; }

            Write(new[] { logEvent });
        }

        protected override void Write(NLog.Common.AsyncLogEventInfo[] logEvents)
        {
            // post multiple logs at once

            Exception exception = null;
            if (_configured)
            {
                try
                {
                    // Select is lazy, so ToLogMessageDto runs while the client enumerates inside
                    // LogAsJson, which is still within this try.
                    var dtolist = logEvents.Select(x => ToLogMessageDto(logEvent: x.LogEvent));
                    _client.LogAsJson(dtolist);
                }
                catch (Exception ex)
                {
                    // Exceptions that ExceptionHelper.MustBeRethrown selects propagate before any
                    // continuation runs; all others are passed to the continuations.
                    if (ExceptionHelper.MustBeRethrown(ex))
                        throw;

                    exception = ex;
                }
            }

            // Every event gets the same outcome: null on success or when not configured, otherwise
            // the one caught exception.
            foreach (var e in logEvents)
                e.Continuation(exception);
        }

        /// <summary>
        /// "true" in any case or "1", as the app setting and the registry value write it.
        /// </summary>
        private static bool IsSwitchedOn(string value)
        {
            // Any other value, such as "yes", "on" or "0", counts as off.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
        }

        /// <summary>
        /// Decides opt-in. An app.config value wins; otherwise a value under the current user's
        /// registry hive must read "true" or "1". A missing value, or an error while reading the
        /// registry, means no participation.
        /// </summary>
        private bool ParticipateInSoftwareImprovement()
        {
            if (_participationEnabled != null) return _participationEnabled == true;

            try
            {
                var participate = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Evvovik Dental Systems\\CADCAM\\Common\\Settings", "ParticipateSoftwareImprovement2022", null);
                return participate != null && IsSwitchedOn(participate.ToString());
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error("Cannot read registry key ParticipateSoftwareImprovement due to exception: " + ex);
                return false;
            }
        }
    }
}
