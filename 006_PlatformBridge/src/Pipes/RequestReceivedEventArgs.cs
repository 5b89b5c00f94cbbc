/*
 * Carries what the server knows about one received request: the pipe name, its configured instance
 * limit, and the decoded text.
 */
namespace PlatformBridge.Pipes
{
    public class RequestReceivedEventArgs
    {
        #region Public Properties

        public string PipeName { get; }
        public int NumberOfServers { get; }

        /// <summary>
        /// Never empty when raised by NamedPipeServer, which skips empty reads.
        /// </summary>
        public string Request { get; }

        #endregion

        #region Construction

        public RequestReceivedEventArgs(string pipeName, int numberOfServers, string request)
        {
            PipeName = pipeName;
            NumberOfServers = numberOfServers;
            Request = request;
        }

        #endregion
    }
}
