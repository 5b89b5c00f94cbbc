/*
 * An exception for a status code outside 200–299 that only ever carries its fixed default message.
 */
using System;

namespace BranoTor.BrideLin.Exceptions
{
    public class UnsuccessfulStatusCodeException : Exception
    {
        private const string _defaultMessage = "A status code that is not in the successful range (200 - 299) was received.";

        public UnsuccessfulStatusCodeException()
            : base(_defaultMessage)
        {
        }
    }
}
