/*
 * Connects to a named pipe on the local machine (".") and sends and receives over it. Failures and
 * timeouts come back as false, null or empty text, never as thrown exceptions. Overloads without a
 * timeout use DefaultTimeout, ten seconds unless changed. Text uses the same end-marked UTF-8
 * stream helpers that NamedPipeServer reads with. ConnectAsync has to succeed before a send or
 * receive.
 */
using PlatformBridge.Pipes.Extensions;
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace PlatformBridge.Pipes
{
    public class NamedPipeClient : IDisposable
    {
        #region Public Properties

        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(10);

        #endregion

        #region Private Properties

        private NamedPipeClientStream ClientStream { get; }

        #endregion

        #region Construction

        public NamedPipeClient(string pipeName, PipeDirection direction = PipeDirection.InOut)
        {
            ClientStream = new NamedPipeClientStream(".", pipeName, direction, PipeOptions.Asynchronous);
        }

        #endregion

        #region Public Methods

        public async Task<bool> ConnectAsync()
        {
            return await ConnectAsync(DefaultTimeout);
        }

        public async Task<bool> ConnectAsync(TimeSpan timeout)
        {
            if (ClientStream is null) return false;

            return await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => ClientStream.ConnectAsync(ct));
        }

        public async Task<bool> SendRequestAsync(string message)
        {
            return await SendRequestAsync(message, DefaultTimeout);
        }

        public async Task<bool> SendRequestAsync(string message, TimeSpan timeout)
        {
            if (ClientStream is null) return false;

            return await ClientStream.WriteAllTextAsync(message, timeout);
        }

        public async Task<bool> SendRequestAsync(Func<byte[]> requestBuilder)
        {
            return await SendRequestAsync(requestBuilder, DefaultTimeout);
        }

        /// <summary>
        /// An exception from the builder returns false before anything is written. Unlike the
        /// string overload, these bytes go out without the end mark. The receiving read therefore
        /// stops only on a chunk shorter than its 2048-byte buffer.
        /// </summary>
        public async Task<bool> SendRequestAsync(Func<byte[]> requestBuilder, TimeSpan timeout)
        {
            if (ClientStream is null) return false;

            byte[] buffer;
            try { buffer = requestBuilder(); }
            catch (Exception) { return false; }

            return await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => ClientStream.WriteAsync(buffer, 0, buffer.Length, ct));
        }

        public async Task<string> ReceiveResponseAsync()
        {
            return await ReceiveResponseAsync(DefaultTimeout);
        }

        /// <summary>
        /// Returns null, not empty, on a timeout or read failure, because the timeout helper
        /// signals failure with null.
        /// </summary>
        public async Task<string> ReceiveResponseAsync(TimeSpan timeout)
        {
            if (ClientStream is null) return string.Empty;

            return await ClientStream.ReadAllTextAsync(timeout);
        }

        public void Dispose()
        {
            // Closing ends the connection. Later sends and receives on this instance then fail and
            // report false or null through the timeout helper.
            ClientStream.Close();
        }

        #endregion
    }
}
