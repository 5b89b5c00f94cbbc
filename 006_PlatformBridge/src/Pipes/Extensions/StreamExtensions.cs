using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PlatformBridge.Pipes.Extensions
{
    /// <summary>
    /// UTF-8 text helpers for pipe streams. A read ends at the first chunk shorter than the buffer.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// A single decoder shared by all streams and threads. It keeps a split multi-byte
        /// character between calls, so concurrent reads can corrupt each other's text.
        /// </summary>
        private static Decoder Decoder { get; } = Encoding.UTF8.GetDecoder();

        public static string ReadAllText(this Stream stream)
        {
            if (stream is null)
                return string.Empty;

            int receivedBytes;
            // With a 2048-byte buffer, a message of exactly 2048 bytes makes the loop read again
            // and block until more data arrives or the pipe closes.
            var buffer = new byte[2048];
            var resultBuilder = new StringBuilder();

            do
            {
                try
                {
                    receivedBytes = stream.Read(buffer, 0, buffer.Length);

                    var resultWrittenBuffer = new char[Decoder.GetCharCount(buffer, 0, receivedBytes)];

                    Decoder.GetChars(buffer, 0, receivedBytes, resultWrittenBuffer, 0);

                    resultBuilder.Append(resultWrittenBuffer);
                }
                catch (Exception)
                {
                    // Any read or decode error discards the partial text and returns an empty
                    // string.
                    return string.Empty;
                }
            } while (receivedBytes > 0 && receivedBytes >= buffer.Length);

            return resultBuilder.ToString();
        }

        public static async Task<string> ReadAllTextAsync(this Stream stream, TimeSpan timeout)
        {
            if (stream is null)
                return string.Empty;

            // Returns null on timeout or error, not an empty string.
            return await TimeoutHelper.AttemptCallWithTimeoutAsync<string>(timeout, async (cancellationToken) =>
            {
                int receivedBytes;
                var buffer = new byte[2048];
                var resultBuilder = new StringBuilder();

                do
                {
                    receivedBytes = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                    var resultWrittenBuffer = new char[Decoder.GetCharCount(buffer, 0, receivedBytes)];

                    Decoder.GetChars(buffer, 0, receivedBytes, resultWrittenBuffer, 0);

                    resultBuilder.Append(resultWrittenBuffer);
                } while (receivedBytes > 0 && receivedBytes >= buffer.Length);

                return resultBuilder.ToString();
            });
        }

        public static void WriteAllText(this Stream stream, string text)
        {
            if (stream is null)
                return;

            try
            {
                // A null text throws inside GetBytes. That exception is swallowed along with any
                // write error.
                var buffer = Encoding.UTF8.GetBytes(text);
                stream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception) { }
        }

        public static async Task<bool> WriteAllTextAsync(this Stream stream, string text, TimeSpan timeout)
        {
            if (stream is null)
                return false;

            // A null text throws here, before the timeout wrapper is reached.
            var buffer = Encoding.UTF8.GetBytes(text);

            return await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => stream.WriteAsync(buffer, 0, buffer.Length, ct));
        }
    }
}
