using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PlatformBridge.Pipes.Extensions
{
    /// <summary>
    /// UTF-8 text helpers for pipe streams. A read ends at the first chunk shorter than the buffer,
    /// or at the end mark that every write appends.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Ends every message written here. The byte never occurs in UTF-8 text, so a read can tell
        /// a message of an exact multiple of the buffer size from one that goes on.
        /// </summary>
        private const byte EndMark = 0xFF;

        public static string ReadAllText(this Stream stream)
        {
            if (stream is null)
                return string.Empty;

            int receivedBytes, textBytes;
            var buffer = new byte[2048];
            var resultBuilder = new StringBuilder();
            // One decoder per read, as it keeps a split multi-byte character between chunks.
            var decoder = Encoding.UTF8.GetDecoder();

            // Only a full chunk of text without the end mark is followed by more.
            do
            {
                try
                {
                    receivedBytes = stream.Read(buffer, 0, buffer.Length);
                    textBytes = receivedBytes > 0 && buffer[receivedBytes - 1] == EndMark ? receivedBytes - 1 : receivedBytes;

                    var resultWrittenBuffer = new char[decoder.GetCharCount(buffer, 0, textBytes)];

                    decoder.GetChars(buffer, 0, textBytes, resultWrittenBuffer, 0);

                    resultBuilder.Append(resultWrittenBuffer);
                }
                catch (Exception)
                {
                    // Any read or decode error discards the partial text and returns an empty
                    // string.
                    return string.Empty;
                }
            } while (textBytes == buffer.Length);

            return resultBuilder.ToString();
        }

        public static async Task<string> ReadAllTextAsync(this Stream stream, TimeSpan timeout)
        {
            if (stream is null)
                return string.Empty;

            // Returns null on timeout or error, not an empty string.
            return await TimeoutHelper.AttemptCallWithTimeoutAsync<string>(timeout, async (cancellationToken) =>
            {
                int receivedBytes, textBytes;
                var buffer = new byte[2048];
                var resultBuilder = new StringBuilder();
                var decoder = Encoding.UTF8.GetDecoder();

                do
                {
                    receivedBytes = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    textBytes = receivedBytes > 0 && buffer[receivedBytes - 1] == EndMark ? receivedBytes - 1 : receivedBytes;

                    var resultWrittenBuffer = new char[decoder.GetCharCount(buffer, 0, textBytes)];

                    decoder.GetChars(buffer, 0, textBytes, resultWrittenBuffer, 0);

                    resultBuilder.Append(resultWrittenBuffer);
                } while (textBytes == buffer.Length);

                return resultBuilder.ToString();
            });
        }

        /// <summary>
        /// Returns false if the text is null or the write fails.
        /// </summary>
        public static bool WriteAllText(this Stream stream, string text)
        {
            if (stream is null)
                return false;

            try
            {
                var buffer = WithEndMark(Encoding.UTF8.GetBytes(text));
                stream.Write(buffer, 0, buffer.Length);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static async Task<bool> WriteAllTextAsync(this Stream stream, string text, TimeSpan timeout)
        {
            if (stream is null)
                return false;

            // A null text throws here, before the timeout wrapper is reached.
            var buffer = WithEndMark(Encoding.UTF8.GetBytes(text));

            return await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => stream.WriteAsync(buffer, 0, buffer.Length, ct));
        }

        /// <summary>
        /// Appends EndMark, so that the message goes out in one write.
        /// </summary>
        private static byte[] WithEndMark(byte[] textBytes)
        {
            var buffer = new byte[textBytes.Length + 1];
            textBytes.CopyTo(buffer, 0);
            buffer[textBytes.Length] = EndMark;
            return buffer;
        }
    }
}
