using System.Net.Http;

namespace BranoTor.BrideLin.DataTypes
{
    /// <summary>
    /// Answer of a BrideLin call: the status, the parsed payload, and the raw content when no
    /// payload could be parsed.
    /// </summary>
    public class ServerResponse<T> where T : class
    {
        public StatusCode StatusCode { get; }

        public T Payload { get; }

        public HttpContent ResponseContent { get; }

        public ServerResponse(StatusCode statusCode, T payload = null, HttpContent content = null)
        {
            StatusCode = statusCode;
            Payload = payload;
            ResponseContent = content;
        }
    }
}
