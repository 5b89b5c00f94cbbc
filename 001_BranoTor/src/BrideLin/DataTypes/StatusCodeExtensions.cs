using BranoTor.BrideLin.Exceptions;

namespace BranoTor.BrideLin.DataTypes
{
    public static class StatusCodeExtensions
    {
        /// <summary>
        /// Status of a call that got no valid answer from the server; it is not a server error,
        /// so callers that retry on InternalServerError do not retry it.
        /// </summary>
        public static StatusCode Default { get; } = StatusCode.BadRequest;

        /// <summary>
        /// The number is kept as it is, so codes without an enum member (e.g. 403) keep their
        /// range.
        /// </summary>
        public static StatusCode FromInt(int statusCode)
        {
            return (StatusCode)statusCode;
        }

        /// <summary>
        /// True for anything outside the HTTP range 100 - 599, such as default(StatusCode).
        /// </summary>
        public static bool IsInvalid(this StatusCode statusCode)
        {
            return (int)statusCode < 100 || (int)statusCode > 599;
        }

        public static bool IsSuccessful(this StatusCode statusCode)
        {
            return (int)statusCode >= 200 && (int)statusCode <= 299;
        }

        public static bool IsServerError(this StatusCode statusCode)
        {
            return (int)statusCode >= 500 && (int)statusCode <= 599;
        }

        public static void EnsureSuccessStatusCode(this StatusCode statusCode)
        {
            if (!statusCode.IsSuccessful())
            {
                throw new UnsuccessfulStatusCodeException();
            }
        }
    }
}
