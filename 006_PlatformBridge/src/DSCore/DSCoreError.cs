/*
 * Describes a failed request, built through one of two factories. ClientError sets the status code
 * and IsClientError. InternalError leaves StatusCode null and the flag false. So a status code is
 * present only on client errors.
 */
namespace PlatformBridge.DSCore
{
    public class DSCoreError
    {
        /*
        * statusCode and message are filled if an api-request could not be understood.
        * Indicated by "IsClientError = true".
       */
        public int? StatusCode { get; set; } = null;
        public string Message { get; set; } = null;
        public bool IsClientError { get; set; } = false;

        internal static DSCoreError ClientError(string message, int statusCode)
        {
            return new DSCoreError()
            {
                Message = message,
                IsClientError = true,
                StatusCode = statusCode
            };
        }

        internal static DSCoreError InternalError(string message)
        {
            return new DSCoreError()
            {
                Message = message,
                IsClientError = false,
            };
        }
    }
}
