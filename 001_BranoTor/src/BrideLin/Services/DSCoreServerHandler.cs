/*
 * Runs a named pipe server on a fixed pipe name that reads JSON requests, passes each to a handler
 * chosen by endpoint, and writes that handler's JSON reply back. Start must come before Stop.
 * Start throws if the server is already running and undoes its event subscription when no pipe
 * instance is waiting. For open requests, the connection is closed right after the reply. The file
 * is then either downloaded and started at once or placed in a queue for its software GUID. Each
 * queue is created once and drained by its own thread-pool worker, which spaces out successive
 * opens with delays.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.IO.Pipes;
using PlatformBridge.Pipes;
using PlatformBridge.DSCore;
using Newtonsoft.Json;
using BranoTor.BrideLin.Services.DSCoreEndpointHandlers;
using System.Threading;
using PlatformBridge.Pipes.Extensions;
using PlatformBridge.DSCore.Models;

namespace BranoTor.BrideLin.Services
{
    internal class DSCoreServerHandler
    {
        /// <summary>
        /// Applied to every response write; a write that does not finish within ten seconds is
        /// logged as unsent.
        /// </summary>
        private static TimeSpan ResponseTimeout { get; } = new TimeSpan(0, 0, 10);
        /// <summary>
        /// One queue per software GUID; this class only adds entries, so the worker started for a
        /// GUID keeps serving every later request for it.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<OpenHandler.DownloadInfo>> DownloadQueuesBySoftware { get; } = new();

        private NamedPipeServer NamedPipeServer { get; }
        private bool Running { get; set; }

        public DSCoreServerHandler()
        {
            NamedPipeServer = new NamedPipeServer(DSCoreConstants.DSCorePipeName, 3, true);
        }

        public bool Start()
        {
            if (Running)
            {
                throw new InvalidOperationException("Is already running.");
            }

            // Clears earlier downloads before any request can arrive; the Open case repeats this
            // after each request.
            OpenHandler.DeleteOldDownloadedFiles();
            NamedPipeServer.RequestReceived += OnRequestReceived;
            int waitingInstances = NamedPipeServer.Start();
            // With no waiting instance, no client can connect, so the subscription is removed and
            // Running stays false, letting Start be called again.
            if (waitingInstances < 1)
            {
                NamedPipeServer.RequestReceived -= OnRequestReceived;
                return false;
            }
            Running = true;
            return true;
        }

        public void Stop()
        {
            if (!Running)
            {
                return;
            }

            NamedPipeServer.RequestReceived -= OnRequestReceived;
            NamedPipeServer.Stop();
            Running = false;
        }

        /// <summary>
        /// This is an async void event handler, so the raiser does not observe exceptions; every
        /// rejected request still signals that its connection can be closed.
        /// </summary>
        private async void OnRequestReceived(object sender, RequestReceivedEventArgs args)
        {
            NamedPipeServerStream? serverStream = sender as NamedPipeServerStream;

            // check if the sender and the message are valid
            if (serverStream == null || args.PipeName != DSCoreConstants.DSCorePipeName || string.IsNullOrEmpty(args.Request))
            {
                SharedUtility.Logging.LogInfo("Invalid request received.");
                NamedPipeServer.SignalConnectionCanBeClosed(serverStream);
                return;
            }

            // verify if message can be parsed
            DSCoreInternalMessage<object>? message;
            try
            {
                // The payload is typed as object so the endpoint can be read first; each handler
                // interprets the message for its own endpoint.
                message = JsonConvert.DeserializeObject<DSCoreInternalMessage<object>>(args.Request);
            }
            catch (Exception e)
            {
                SharedUtility.Logging.LogError(e.Message);
                NamedPipeServer.SignalConnectionCanBeClosed(serverStream);
                return;
            }

            await HandleRequest(serverStream, message);
        }

        private async Task HandleRequest(NamedPipeServerStream serverStream, DSCoreInternalMessage<object> message)
        {
            bool connectionClosed = false;
            switch (message.Endpoint)
            {
                case DSCoreEndpoint.Open:
                    {
                        // Builds the reply and may output download details; a null downloadInfo
                        // means there is nothing to open.
                        DSCoreInternalMessage<OpenResponse> response = OpenHandler.HandleRequest(message, out OpenHandler.DownloadInfo downloadInfo);
                        await SendResponse(serverStream, response, ResponseTimeout);

                        // Closes before downloading so the client is not kept waiting; the flag in
                        // closeConnection stops the call after the switch from signalling again.
                        closeConnection();

                        if (downloadInfo != null)
                        {
                            // Only files that can go to an already running instance are queued;
                            // others start a new instance right away without pacing.
                            if (downloadInfo.CanFileBeOpenedInExistingInstance())
                            {
                                try
                                {
                                    // Throws InvalidOperationException when the queue for this
                                    // GUID cannot be read or created, and the catch falls back to
                                    // downloading directly.
                                    EnqueueOpenRequest(downloadInfo);
                                }
                                catch (InvalidOperationException)
                                {
                                    // Needs to start a new DS Core instance, no need to wait before downloading the next file
                                    await OpenHandler.DownloadFileAndStart(downloadInfo);
                                }
                            }
                            else
                            {
                                // Needs to start a new DS Core instance, no need to wait before downloading the next file
                                await OpenHandler.DownloadFileAndStart(downloadInfo);
                            }
                        }
                        OpenHandler.DeleteOldDownloadedFiles();
                    }
                    break;
                case DSCoreEndpoint.DeviceName:
                    {
                        DSCoreInternalMessage<DeviceNameResponse> response = await DeviceNameHandler.HandleRequest(message);
                        await SendResponse(serverStream, response, ResponseTimeout);
                    }
                    break;
                case DSCoreEndpoint.OpenPatient:
                    {
                        DSCoreInternalMessage<OpenPatientResponse> response = OpenPatientHandler.HandleRequest(message);
                        await SendResponse(serverStream, response, ResponseTimeout);
                    }
                    break;
                case DSCoreEndpoint.Logout:
                    {
                        DSCoreInternalMessage<LogoutResponse> response = await LogoutHandler.HandleRequest(message);
                        await SendResponse(serverStream, response, ResponseTimeout);
                    }
                    break;
                default:
                    SharedUtility.Logging.LogInfo("Received request on invalid endpoint.");
                    await SendInternalErrorResponse(serverStream, message.Endpoint, "Unknown endpoint", ResponseTimeout);
                    break;
            }
            // Closes the connection for every endpoint except Open, which has already closed it;
            // this includes the error reply for an unknown endpoint.
            closeConnection();

            // prevents multiple calls to SignalConnectionCanBeClosed on the same server stream
            void closeConnection()
            {
                if (!connectionClosed)
                {
                    NamedPipeServer.SignalConnectionCanBeClosed(serverStream);
                    connectionClosed = true;
                }
            }
        }

        private void EnqueueOpenRequest(OpenHandler.DownloadInfo downloadInfo)
        {
            string softwareGuid = downloadInfo.SoftwareGuid;
            // Example: the first request for GUID A creates a queue, enqueues the file and starts
            // one worker; a second request for A only enqueues, and the running worker dequeues it
            // within about 200 ms.
            if (DownloadQueuesBySoftware.ContainsKey(softwareGuid))
            {
                if (!DownloadQueuesBySoftware.TryGetValue(softwareGuid, out ConcurrentQueue<OpenHandler.DownloadInfo>? downloadQueue))
                {
                    SharedUtility.Logging.LogError($"There is no queue for software with GUID {softwareGuid}.");
                    throw new InvalidOperationException();
                }

                downloadQueue.Enqueue(downloadInfo);
                SharedUtility.Logging.LogInfo($"Enqueued file {downloadInfo.FileName} in queue of software with GUID {softwareGuid}.");
            }
            else
            {
                ConcurrentQueue<OpenHandler.DownloadInfo> downloadQueue = new ConcurrentQueue<OpenHandler.DownloadInfo>();
                downloadQueue.Enqueue(downloadInfo);

                // Fails if another request added a queue for the same GUID after the ContainsKey
                // check; this new queue is then dropped and the caller downloads the file
                // directly.
                if (!DownloadQueuesBySoftware.TryAdd(softwareGuid, downloadQueue))
                {
                    SharedUtility.Logging.LogError($"A queue for software with GUID {softwareGuid} has already been created.");
                    throw new InvalidOperationException();
                }
                SharedUtility.Logging.LogInfo($"Created queue for software with GUID {softwareGuid}.");
                SharedUtility.Logging.LogInfo($"Enqueued file {downloadInfo.FileName} in queue of software with GUID {softwareGuid}.");
                // A worker starts only when TryAdd succeeds, so each GUID gets exactly one worker.
                ThreadPool.QueueUserWorkItem(ProcessDownloadQueue, downloadQueue);
            }
        }

        /// <summary>
        /// Never returns once it has a queue. When the queue is empty, it polls every 200 ms. After
        /// a file, it waits 5 s if a new instance was opened or 2 s if an existing one was used.
        /// Any other result moves on with no wait.
        /// </summary>
        private static async void ProcessDownloadQueue(object? state)
        {
            if (state is not ConcurrentQueue<OpenHandler.DownloadInfo> queue)
            {
                return;
            }

            while (true)
            {
                if (queue.TryDequeue(out OpenHandler.DownloadInfo? downloadInfo))
                {
                    switch (await OpenHandler.DownloadFileAndStart(downloadInfo))
                    {
                        case OpenHandler.OpenResult.OpenedInNewInstance:
                            // Opening a new DS Core instance takes some time, so we need to wait before opening the next file
                            await Task.Delay(new TimeSpan(0, 0, 5));
                            break;
                        case OpenHandler.OpenResult.OpenedInExistingInstance:
                            // Pace the download to DS Core
                            await Task.Delay(new TimeSpan(0, 0, 0, 0, 2000));
                            break;
                    }
                }
                else
                {
                    await Task.Delay(new TimeSpan(0, 0, 0, 0, 200));
                }
            }
        }

        private static async Task SendInternalErrorResponse(NamedPipeServerStream serverStream, DSCoreEndpoint endpoint, string errorMessage, TimeSpan timeout)
        {
            DSCoreInternalMessage<object> response = DSCoreInternalMessage<object>.InternalError(endpoint, errorMessage);
            await SendResponse(serverStream, response, timeout);
        }

        private static async Task SendResponse<T>(NamedPipeServerStream serverStream, DSCoreInternalMessage<T> message, TimeSpan timeout) where T : class
        {
            // Null input is logged and skipped without throwing, so the caller goes on to close
            // the connection.
            if (serverStream == null || message == null)
            {
                SharedUtility.Logging.LogError("Invalid input.");
                return;
            }

            // Stays false when serialization or the write throws, or when WriteAllTextAsync
            // reports no completed write within the timeout; each of these cases is only logged.
            bool sent = false;
            try
            {
                // serialize response
                string serializedMessage = JsonConvert.SerializeObject(message);

                // send response
                sent = await StreamExtensions.WriteAllTextAsync(serverStream, serializedMessage, timeout);

            }
            catch (Exception e)
            {
                SharedUtility.Logging.LogError(e.Message);
            }
            if (!sent)
            {
                SharedUtility.Logging.LogError("Failed to send response to BranoTorServer.");
            }
        }
    }
}
