namespace PlatformBridge.DSCore
{
    /*
     * Wraps an incoming api-request if succesfull or else encapsulates an error.
     * Any client needs to create and parse DSCoreInternalMessage.
     */
    public class DSCoreInternalMessage<T> where T : class
    {
        public DSCoreEndpoint Endpoint { get; set; } // api endpoint

        /// <summary>
        /// Null whenever Error is set. The factories below keep Data and Error exclusive.
        /// </summary>
        public T Data { get; set; } // encapsulated api-request in pipe-exchange format

        public DSCoreError Error { get; set; } // error which occured

        public DSCoreInternalMessage() { }

        public static DSCoreInternalMessage<T> Payload(DSCoreEndpoint endpoint, T data)
        {
            return new DSCoreInternalMessage<T>()
            {
                Endpoint = endpoint,
                Data = data,
                Error = null
            };
        }

        /// <summary>
        /// For requests that could not be understood. The status code is carried back to the API
        /// caller.
        /// </summary>
        public static DSCoreInternalMessage<T> ClientError(DSCoreEndpoint endpoint, string message, int statusCode)
        {
            return new DSCoreInternalMessage<T>()
            {
                Endpoint = endpoint,
                Data = null,
                Error = DSCoreError.ClientError(message, statusCode)
            };
        }

        /// <summary>
        /// For failures on this side. No status code is set.
        /// </summary>
        public static DSCoreInternalMessage<T> InternalError(DSCoreEndpoint endpoint, string message)
        {
            return new DSCoreInternalMessage<T>()
            {
                Endpoint = endpoint,
                Data = null,
                Error = DSCoreError.InternalError(message)
            };
        }
    }
}
