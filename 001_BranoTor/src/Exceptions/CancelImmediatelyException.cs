/*
 * Defines an exception type with no message or data of its own.
 */
using System;

namespace BranoTor.Exceptions
{
    public class CancelImmediatelyException : Exception
    {
        public CancelImmediatelyException() : base()
        {
        }
    }
}
