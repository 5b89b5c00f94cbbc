/*
 * Serves one pipe name with up to a fixed number of instances, each waiting for a client
 * asynchronously. On a connection, HandleRequest reads one end-marked UTF-8 request and raises
 * RequestReceived, with the connected stream as sender so a handler can reply on it. By default
 * the server then disconnects and waits again. With UserHandlesDisconnect, a handler releases the
 * instance through SignalConnectionCanBeClosed. ServerStreams is shared by Start, Stop and that
 * signal: Start fills it, Stop empties it, and the signal only acts on streams still in it.
 */
using PlatformBridge.Pipes.Extensions;
using System;
using System.IO.Pipes;

namespace PlatformBridge.Pipes
{
    public class NamedPipeServer
    {
        #region Public Events

        /// <summary>
        /// Raised on a thread-pool callback, once per non-empty request.
        /// </summary>
        public event EventHandler<RequestReceivedEventArgs> RequestReceived;

        #endregion

        #region Private Properties

        private string PipeName { get; }
        private int MaxNumberOfServerInstances { get; }
        /// <summary>
        /// Indexed by instance. A slot stays null when that instance could not be started, and Stop
        /// resets every slot to null.
        /// </summary>
        private NamedPipeServerStream[] ServerStreams { get; }

        /// <summary>
        /// When true, a handled request keeps its connection open until SignalConnectionCanBeClosed
        /// is called for that stream.
        /// </summary>
        public bool UserHandlesDisconnect { get; }

        #endregion

        #region Construction

        public NamedPipeServer(string pipeName, int maxNumberOfServerInstances, bool? userHandlesDisconnect = null)
        {
            if (string.IsNullOrEmpty(pipeName))
                throw new ArgumentException("String was null or empty", nameof(pipeName));
            if (maxNumberOfServerInstances < 1)
                throw new ArgumentOutOfRangeException(nameof(maxNumberOfServerInstances));

            PipeName = pipeName;
            MaxNumberOfServerInstances = maxNumberOfServerInstances;

            ServerStreams = new NamedPipeServerStream[maxNumberOfServerInstances];

            // A null argument means the server disconnects by itself after each request.
            UserHandlesDisconnect = userHandlesDisconnect ?? false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns how many instances are waiting, not whether all started. With four instances and
        /// one failed creation it returns 3, and that slot stays null.
        /// </summary>
        public int Start()
        {
            var numServerWaiting = 0;

            for (var i = 0; i < MaxNumberOfServerInstances; ++i)
            {
                var serverStream = CreateServerStream();
                if (serverStream is null)
                    continue;

                try
                {
                    serverStream.BeginWaitForConnection(HandleRequest, serverStream);
                    ServerStreams[i] = serverStream;
                    ++numServerWaiting;
                }
                catch (Exception)
                {
                    serverStream.Close();
                }
            }

            return numServerWaiting;
        }

        public void Stop()
        {
            // Connected instances are disconnected before being closed. Closing wakes pending
            // waits, whose callbacks then fail inside HandleRequest's catch.
            for (var i = 0; i < MaxNumberOfServerInstances; ++i)
            {
                var serverStream = ServerStreams[i];

                if (serverStream?.IsConnected == true)
                {
                    try { serverStream.Disconnect(); }
                    catch (Exception) { }
                }

                serverStream?.Close();

                ServerStreams[i] = null;
            }
        }

        /// <summary>
        /// Does nothing unless UserHandlesDisconnect is set and the stream belongs to this server.
        /// Streams from another server, or any stream after Stop, are ignored. Exceptions from the
        /// disconnect or re-arm reach the caller, unlike in HandleRequest.
        /// </summary>
        public void SignalConnectionCanBeClosed(NamedPipeServerStream serverStream)
        {
            if (!UserHandlesDisconnect)
                return;

            if (!IsOwnServerStream(serverStream))
                return;

            serverStream.Disconnect();
            // Re-arming makes the same instance accept the next client.
            serverStream.BeginWaitForConnection(HandleRequest, serverStream);
        }

        #endregion

        #region Helper Methods

        private NamedPipeServerStream CreateServerStream()
        {
            try
            {
                // MaxNumberOfServerInstances is also the instance limit for the pipe name. Any
                // exception, such as when the name already has that many instances, yields null.
                return new NamedPipeServerStream(PipeName,
                    PipeDirection.InOut, MaxNumberOfServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Callback for a new connection: read one request, raise the event, then recycle the
        /// instance unless the user owns the disconnect. Every exception is swallowed, because this
        /// runs on a thread-pool callback, and the instance is recycled after it as well.
        /// </summary>
        private void HandleRequest(IAsyncResult asyncOperation)
        {
            var serverStream = asyncOperation.AsyncState as NamedPipeServerStream;
            if (serverStream is null)
                return;

            try
            {
                serverStream.EndWaitForConnection(asyncOperation);
                if (!serverStream.IsConnected)
                    return;

                // ReadAllText returns empty on a read failure, so a failed read is handled like an
                // empty request.
                var request = serverStream.ReadAllText();
                if (!string.IsNullOrEmpty(request))
                {
                    var args = new RequestReceivedEventArgs(PipeName, MaxNumberOfServerInstances, request);
                    // The stream itself is the sender. A handler can write its response on it and
                    // later pass it back to SignalConnectionCanBeClosed.
                    RequestReceived?.Invoke(serverStream, args);
                }

                // If no handler is attached or the request was empty, the server disconnects itself
                // even when UserHandlesDisconnect is set, so the instance is not left hanging.
                if (UserHandlesDisconnect && !string.IsNullOrEmpty(request) && RequestReceived?.GetInvocationList()?.Length > 0)
                    return;

                // Disconnect has to come first, since a stream that is still connected cannot wait
                // for another client.
                serverStream.Disconnect();
                serverStream.BeginWaitForConnection(HandleRequest, serverStream);
            }
            catch (Exception)
            {
                // Disconnect throws when no client is connected, so its failure is ignored.
                // On a stream closed by Stop the re-arm throws again and ends here.
                try
                {
                    try { serverStream.Disconnect(); }
                    catch (Exception) { }
                    serverStream.BeginWaitForConnection(HandleRequest, serverStream);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Compares by reference, not by equality. Returns -1 for null or for a stream not held in
        /// any slot.
        /// </summary>
        private int IndexOfServerStream(NamedPipeServerStream serverStream)
        {
            if (serverStream is null)
                return -1;

            for (var i = 0; i < ServerStreams.Length; ++i)
            {
                if (ReferenceEquals(serverStream, ServerStreams[i]))
                    return i;
            }

            return -1;
        }

        private bool IsOwnServerStream(NamedPipeServerStream serverStream)
        {
            return IndexOfServerStream(serverStream) >= 0;
        }

        #endregion
    }
}
