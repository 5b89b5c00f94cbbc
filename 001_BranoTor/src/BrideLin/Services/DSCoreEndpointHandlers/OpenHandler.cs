/*
 * Serves the Open endpoint. HandleRequest validates a request and produces a DownloadInfo, which
 * is the input DownloadFileAndStart takes. DownloadFileAndStart downloads the file into a
 * downloads folder beside the assembly and opens it in the target application. WebClient events
 * record progress in a DownloadStatus object that the async method polls, while a toast shows
 * progress and is closed before each return, each of which also reports the outcome through
 * SignalOpenProcessEnded. Separate helpers delete files older than a day, or the whole download
 * folder.
 */
using SharedUtility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using VelbeTra;
using BranoTor.BrideLin.Helper;
using BranoTor.Toast;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;

namespace BranoTor.BrideLin.Services.DSCoreEndpointHandlers
{
    internal static class OpenHandler
    {
        /// <summary>
        /// Lazy so that IBrideLinClientFactory.Create runs only when the client is first needed;
        /// the default Lazy mode creates it once even across threads.
        /// </summary>
        private static readonly Lazy<IBrideLinClient> _dsCoreClient = new Lazy<IBrideLinClient>(() => IBrideLinClientFactory.Create());

        /// <summary>
        /// Resolves to a downloads folder next to the executing assembly. On any failure it logs
        /// and returns null, and Lazy caches that null, so every later caller sees null and stops
        /// early.
        /// </summary>
        private static readonly Lazy<string> _downloadDirectory = new Lazy<string>(() =>
        {
            try
            {
                string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(currentDirectory, "downloads");
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return null;
            }
        });

        private static IBrideLinClient DSCoreClient => _dsCoreClient.Value;
        private static string DownloadDirectory => _downloadDirectory.Value;

        /// <summary>
        /// The order of checks decides the reply. A type mismatch is an internal error, a null Data
        /// forwards castedMessage.Error, and a missing GUID, unknown application, missing or
        /// malformed URL or missing extension each give a 400. downloadInfo stays null on every
        /// failure and is set only just before the success reply.
        /// </summary>
        public static DSCoreInternalMessage<OpenResponse> HandleRequest(DSCoreInternalMessage<object> message, out DownloadInfo downloadInfo)
        {
            downloadInfo = null;

            var castedMessage = RequestHandling.GetTypedRequestMessage<OpenRequest>(message, DSCoreEndpoint.Open);
            if (castedMessage == null)
            {
                Logging.LogError($"Incoming message had unexpected type.");
                return DSCoreInternalMessage<OpenResponse>.InternalError(DSCoreEndpoint.Open, "Incoming message was invalid.");
            }

            OpenRequest openRequest = castedMessage.Data;
            if (openRequest == null)
            {
                Logging.LogError(castedMessage.Error.Message);
                return new DSCoreInternalMessage<OpenResponse>
                {
                    Endpoint = DSCoreEndpoint.Open,
                    Data = null,
                    Error = castedMessage.Error
                };
            }

            Logging.LogInfo($"Received request on endpoint {DSCoreEndpoint.Open.Url()}.");

            string softwareGuid = openRequest.SoftwareGuid;
            if (softwareGuid == null)
            {
                Logging.LogError("Request is missing software GUID.");
                return DSCoreInternalMessage<OpenResponse>.ClientError(DSCoreEndpoint.Open, "Missing softwareGUID", 400);
            }

            // Resolves through SoftwareService. An unknown GUID gives an empty path, which the
            // same check catches as it does a path that no longer exists on disk.
            string applicationPath = GetExecutablePathFromSoftwareGuid(softwareGuid);
            if (string.IsNullOrEmpty(applicationPath) || !File.Exists(applicationPath))
            {
                Logging.LogError("Could not find application for given GUID.");
                return DSCoreInternalMessage<OpenResponse>.ClientError(DSCoreEndpoint.Open, "Could not find application for given GUID", 400);
            }

            string downloadUrl = openRequest.DownloadUrl;
            if (string.IsNullOrEmpty(downloadUrl))
            {
                return DSCoreInternalMessage<OpenResponse>.ClientError(DSCoreEndpoint.Open, "Missing downloadURL", 400);
            }

            Uri downloadUri;
            try
            {
                // The Uri constructor throws on relative or malformed text such as "files/a.blc",
                // which becomes a 400 carrying the parser's message.
                downloadUri = new Uri(downloadUrl);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return DSCoreInternalMessage<OpenResponse>.ClientError(DSCoreEndpoint.Open, $"Invalid downloadURL: {ex.Message}", 400);
            }

            string fileExtension = openRequest.Extension;
            // Turns ".blc" into "blc" so the later "." join does not double the dot and the
            // existing-instance check can match; a null extension stays null.
            if (fileExtension?.StartsWith(".") == true)
            {
                fileExtension = fileExtension.Remove(0, 1);
            }

            string destinationPath = GetDownloadDestination(fileExtension);
            // An empty result has several causes, so the extension is checked again. A missing
            // extension is the client's error; anything else (no download folder, a failure
            // creating it, or an extension with path parts) is reported as internal.
            if (string.IsNullOrEmpty(destinationPath))
            {
                if (string.IsNullOrEmpty(fileExtension))
                {
                    Logging.LogError("Missing fileExtension");
                    return DSCoreInternalMessage<OpenResponse>.ClientError(DSCoreEndpoint.Open, $"Missing fileExtension", 400);
                }
                else
                {
                    return DSCoreInternalMessage<OpenResponse>.InternalError(DSCoreEndpoint.Open, $"Failed to get destination path for download.");
                }
            }

            // The request's FileName is used only in toast text, logs and the end signal; the file
            // on disk gets a GUID name.
            downloadInfo = new DownloadInfo(applicationPath, destinationPath, downloadUri, openRequest.FileName, fileExtension, softwareGuid);

            OpenResponse response = new OpenResponse()
            {
                State = true,
                SoftwareGuid = softwareGuid,
            };
            return DSCoreInternalMessage<OpenResponse>.Payload(DSCoreEndpoint.Open, response);
        }

        /// <summary>
        /// Filters only top-level files by age. An exception from any delete ends the whole pass,
        /// because the loop shares one catch.
        /// </summary>
        public static void DeleteOldDownloadedFiles()
        {
            if (DownloadDirectory == null)
            {
                Logging.LogError("Could not determine the download directory.");
                return;
            }

            if (!Directory.Exists(DownloadDirectory))
            {
                Logging.LogInfo("The download directory does not exist.");
                return;
            }

            try
            {
                // One day: a file last written 25 hours ago is deleted, and one written 23 hours
                // ago is kept.
                var accessTimeLimit = new TimeSpan(1, 0, 0, 0);
                string[] oldFiles = Directory.GetFiles(DownloadDirectory).Where(file => FileWasLastModifiedPriorToLimit(file, accessTimeLimit)).ToArray();
                oldFiles.ForEach((file) =>
                {
                    File.Delete(file);
                });
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
        }

        public static void DeleteDownloadDirectory()
        {
            if (DownloadDirectory == null)
            {
                Logging.LogError("Could not determine location of download directory.");
                return;
            }

            if (!Directory.Exists(DownloadDirectory))
            {
                Logging.LogInfo("Download directory does not seem to exist.");
                return;
            }

            try
            {
                // Deletes recursively; an open or locked file can make this throw, and the error
                // is only logged.
                Directory.Delete(DownloadDirectory, true);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: show the toast, download while polling, update the
        /// toast, try an existing instance for "blc" files, and otherwise start the application
        /// with the file path and wait up to two minutes for a new instance.
        /// </summary>
        public static async Task<OpenResult> DownloadFileAndStart(DownloadInfo info)
        {
            Logging.LogDebug("Opening file " + info.FileName + ".", "DS Core");

            // Joins the GUID and the current UTC time's default string form as "{guid};{time}".
            // The toast is identified by this id for every later update and close, and the
            // non-empty id also satisfies the DownloadStatus constructor.
            var downloadId = $"{info.SoftwareGuid};{DateTime.UtcNow}";
            var downloadStatus = new DownloadStatus(downloadId, info.FileName);
            Logging.LogDebug("ID of the download: " + downloadId + ".", "DS Core");

            SiCToastManager.Instance.Show(
                messageId: downloadId,
                header: VelbeTraWrapper.GetStringResource("String_IDS_BrideLinNotificationHeader"),
                text: string.Format(VelbeTraWrapper.GetStringResource("String_IDS_DSCoreDownloadNotificationText"), info.FileName),
                initialProgress: 0);

            // Download file
            using (WebClient webClient = new WebClient())
            {
                // The handlers are static and receive downloadStatus as UserState, which is how
                // progress and completion reach this call's own status object.
                webClient.DownloadProgressChanged += OnDownloadProgressChanged;
                webClient.DownloadFileCompleted += OnDownloadCompleted;

                try
                {
                    // This only starts the transfer. Errors during the transfer arrive later
                    // through OnDownloadCompleted, so this catch covers only failures raised while
                    // starting.
                    webClient.DownloadFileAsync(info.DownloadUrl, info.DestinationPath, downloadStatus);
                }
                catch (Exception ex)
                {
                    Logging.LogError("Failed to download file: " + ex.Message, "DS Core");
                    SiCToastManager.Instance.CloseToast(downloadId);
                    await DSCoreClient.SignalOpenProcessEnded(false, info.SoftwareGuid, info.FileName);
                    return OpenResult.Failed;
                }

                // Polls the shared state once a second for up to an hour, until a handler moves it
                // away from InProgress. A false result from the helper is treated as a timeout,
                // after which the transfer is cancelled and the state set to Cancelled.
                bool timedOut = !await PlatformBridge.Pipes.TimeoutHelper.AttemptCallWithTimeoutAsync(
                    timeout: TimeSpan.FromHours(1),
                    asyncCall: async (cancellationToken) =>
                    {
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            if (downloadStatus.State != DownloadState.InProgress)
                            {
                                break;
                            }

                            await Task.Delay(1000);
                        }
                    });
                if (timedOut)
                {
                    webClient.CancelAsync();
                    downloadStatus.State = DownloadState.Cancelled;
                }

                // The handlers are detached before the WebClient is disposed, so a completion
                // event arriving after this point no longer changes downloadStatus.
                webClient.DownloadProgressChanged -= OnDownloadProgressChanged;
                webClient.DownloadFileCompleted -= OnDownloadCompleted;

                // Only Cancelled and Failed stop here, and in those cases the file is never
                // opened.
                if (downloadStatus.State == DownloadState.Cancelled || downloadStatus.State == DownloadState.Failed)
                {
                    Logging.LogError("Failed to download file.", "DS Core");
                    SiCToastManager.Instance.CloseToast(downloadId);
                    await DSCoreClient.SignalOpenProcessEnded(false, info.SoftwareGuid, info.FileName);
                    return OpenResult.Failed;
                }
            }

            // Name and version only fill the toast text; a missing software record leaves them
            // empty instead of failing.
            var software = SoftwareService.GetSoftwareByGuid(info.SoftwareGuid);
            var softwareName = software?.Name ?? string.Empty;
            var softwareVersion = software?.Version ?? string.Empty;
            try
            {
                // A toast failure is logged and does not stop the file from opening.
                SiCToastManager.Instance.UpdateToast(downloadId, string.Format(VelbeTraWrapper.GetStringResource("String_IDS_DSCoreOpeningNotificationText"), info.FileName, softwareName, softwareVersion), null);
            }
            catch (ArgumentException ae)
            {
                Logging.LogError("Failed to update toast. Parameter '" + ae.ParamName + "' must not be null or empty.");
                Logging.LogError(ae.ToString());
            }

            // Open newly downloaded file
            if (info.CanFileBeOpenedInExistingInstance())
            {
                // For "blc" files the file is first handed to a running instance. A false result
                // falls through to starting a new process.
                bool openInExistingInLabCamInstance = await InLabCamHelper.OpenInExistingInLabCamInstanceAsync(info.DestinationPath, info.ApplicationPath);
                if (openInExistingInLabCamInstance)
                {
                    SiCToastManager.Instance.CloseToast(downloadId);
                    await DSCoreClient.SignalOpenProcessEnded(true, info.SoftwareGuid, info.FileName);
                    return OpenResult.OpenedInExistingInstance;
                }
            }

            // Quotes the path so that spaces in the assembly folder do not split it into several
            // arguments.
            string parameterString = $"\"{info.DestinationPath}\"";
            ProcessStartInfo processStartInfo = new ProcessStartInfo(info.ApplicationPath, parameterString)
            {
                UseShellExecute = true
            };
            using Process process = new Process
            {
                StartInfo = processStartInfo
            };

            // Taken before Start so that any instance created by this launch has a later creation
            // time, which lets WaitForInstanceToOpenAsync ignore older instances.
            var startTime = DateTime.UtcNow;
            try
            {
                // Both a false return and an exception count as failure and end the request with a
                // failed signal.
                bool started = process.Start();
                if (!started)
                {
                    Logging.LogError("Failed to start software with downloaded file.", "DS Core");
                    SiCToastManager.Instance.CloseToast(downloadId);
                    await DSCoreClient.SignalOpenProcessEnded(false, info.SoftwareGuid, info.FileName);
                    return OpenResult.Failed;
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Failed to start software with downloaded file: " + ex.Message, "DS Core");
                SiCToastManager.Instance.CloseToast(downloadId);
                await DSCoreClient.SignalOpenProcessEnded(false, info.SoftwareGuid, info.FileName);
                return OpenResult.Failed;
            }

            Logging.LogInfo("Process started successfully.", "DS Core");

            // Check if file has been opened in new instance
            string applicationName = GetSoftwareNameFromSoftwareGuid(info.SoftwareGuid);
            // Polls every 2.5 seconds for up to two minutes, roughly 48 checks at most (120 /
            // 2.5).
            var timeout = new TimeSpan(0, 2, 0);
            var waitInterval = new TimeSpan(0, 0, 0, 2, 500);
            // A null result is handled the same way as an opening that was not observed.
            InstanceOpenedInfo instanceOpened = await PlatformBridge.Pipes.TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, async (cancellationToken) =>
            {
                return await ApplicationHelper.WaitForInstanceToOpenAsync(info.ApplicationPath, applicationName, startTime, waitInterval, cancellationToken);
            });

            if (instanceOpened?.Opened == true)
            {
                // Time is the moment of detection, so this figure includes up to one 2.5-second
                // polling interval of lag.
                TimeSpan timeBetweenStartingProcessAndOpeningClient = instanceOpened.Time - startTime;
                Logging.LogInfo($"New instance opened after {timeBetweenStartingProcessAndOpeningClient.TotalSeconds} seconds.", "DS Core");
            }
            else
            {
                Logging.LogError("No new instance was opened or the opening could not be observed.", "DS Core");
            }

            SiCToastManager.Instance.CloseToast(downloadId);
            await DSCoreClient.SignalOpenProcessEnded(instanceOpened?.Opened == true, info.SoftwareGuid, info.FileName);
            // Even if the process started, the result is Failed unless a new instance was
            // observed.
            return instanceOpened?.Opened == true ? OpenResult.OpenedInNewInstance : OpenResult.Failed;
        }

        private static string GetExecutablePathFromSoftwareGuid(string guid)
        {
            // Returns empty instead of null, so HandleRequest's single IsNullOrEmpty check covers
            // both an unknown GUID and a record without a path.
            return SoftwareService.GetSoftwareByGuid(guid)?.ExecutablePath ?? string.Empty;
        }

        private static string GetSoftwareNameFromSoftwareGuid(string guid)
        {
            // The name is passed as the main-window text to HasInstanceBeenOpened, and is empty
            // for an unknown GUID.
            return SoftwareService.GetSoftwareByGuid(guid)?.Name ?? string.Empty;
        }

        /// <summary>
        /// Returns empty for a missing extension or folder and null on failure; HandleRequest
        /// treats both as empty. Creates the folder when it is missing.
        /// </summary>
        private static string GetDownloadDestination(string fileExtension)
        {
            if (string.IsNullOrEmpty(fileExtension) || DownloadDirectory == null)
            {
                return string.Empty;
            }

            try
            {
                if (!Directory.Exists(DownloadDirectory))
                {
                    Directory.CreateDirectory(DownloadDirectory);
                }

                // A fresh GUID keeps concurrent downloads apart and keeps the client-supplied file
                // name out of the path.
                var fileNameBase = Guid.NewGuid().ToString();
                var fileName = fileNameBase + "." + fileExtension;
                // An extension with folder parts would place the file outside the download directory.
                if (Path.GetFileName(fileName) != fileName)
                {
                    // Example: the extension "blc/../x" gives "<guid>.blc/../x", whose GetFileName
                    // is "x", so the names differ and null is returned.
                    return null;
                }
                return Path.Combine(DownloadDirectory, fileName);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// ProgressPercentage (0–100) drives the toast's progress bar for the download named by
        /// status.Id.
        /// </summary>
        private static void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.UserState is DownloadStatus status)
            {
                try
                {
                    SiCToastManager.Instance.UpdateToast(status.Id, string.Format(VelbeTraWrapper.GetStringResource("String_IDS_DSCoreDownloadNotificationText"), status.FileName), e.ProgressPercentage);
                }
                catch (ArgumentException ae)
                {
                    Logging.LogError("Failed to update toast. Parameter '" + ae.ParamName + "' must not be null or empty.");
                    Logging.LogError(ae.ToString());
                }
            }
        }

        /// <summary>
        /// Error is checked before Cancelled, so if both were set the download would be recorded as
        /// Failed. Setting the state here is what ends the polling loop in DownloadFileAndStart.
        /// </summary>
        private static void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.UserState is DownloadStatus status)
            {
                Logging.LogDebug("Download of " + status.Id + " completed.", "DS Core");
                if (e.Error != null)
                {
                    status.State = DownloadState.Failed;
                }
                else if (e.Cancelled)
                {
                    status.State = DownloadState.Cancelled;
                }
                else
                {
                    status.State = DownloadState.Finished;
                }

                Logging.LogDebug($"Result of the download: {status.State}.", "DS Core");
            }
        }

        /// <summary>
        /// Compares UTC now with the UTC last-write time, which avoids daylight-saving shifts.
        /// Missing paths and errors return false, so those files are kept.
        /// </summary>
        private static bool FileWasLastModifiedPriorToLimit(string path, TimeSpan limit)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (!File.Exists(path))
            {
                return false;
            }

            var timeNow = DateTime.UtcNow;
            try
            {
                var lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                TimeSpan elapsedTime = timeNow - lastWriteTimeUtc;
                return elapsedTime > limit;
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The polling loop waits only while the state is InProgress; any of the other three ends
        /// it.
        /// </summary>
        internal enum DownloadState
        {
            InProgress,
            Finished,
            Cancelled,
            Failed
        }

        /// <summary>
        /// Shared between the WebClient handlers and the polling loop. State starts as InProgress
        /// and is the only member that changes afterwards.
        /// </summary>
        internal class DownloadStatus
        {
            public string Id { get; }
            public string FileName { get; }
            public DownloadState State { get; set; }

            public DownloadStatus(string id, string fileName)
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ArgumentNullException(nameof(id));
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ArgumentNullException(nameof(fileName));
                }

                Id = id;
                FileName = fileName;
                State = DownloadState.InProgress;
            }
        }

        /// <summary>
        /// Read-only description of one accepted Open request, built by HandleRequest.
        /// </summary>
        internal class DownloadInfo
        {
            public string ApplicationPath { get; }
            public string DestinationPath { get; }
            public Uri DownloadUrl { get; }
            public string FileName { get; }
            public string FileExtension { get; }
            public string SoftwareGuid { get; }

            public DownloadInfo(string applicationPath, string destinationPath, Uri downloadUrl, string fileName, string fileExtension, string softwareGuid)
            {
                ApplicationPath = applicationPath;
                DestinationPath = destinationPath;
                DownloadUrl = downloadUrl;
                FileName = fileName;
                FileExtension = fileExtension;
                SoftwareGuid = softwareGuid;
            }

            /// <summary>
            /// An exact, case-sensitive match: "blc" qualifies and "BLC" does not. HandleRequest
            /// has already removed any leading dot.
            /// </summary>
            public bool CanFileBeOpenedInExistingInstance()
            {
                return FileExtension == "blc";
            }
        }

        internal enum OpenResult
        {
            Unknown,
            Failed,
            OpenedInNewInstance,
            OpenedInExistingInstance
        }
    }
}
