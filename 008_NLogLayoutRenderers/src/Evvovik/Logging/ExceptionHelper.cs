using System;
using System.Threading;

namespace Evvovik.Logging
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Tells whether an exception caught while logging must not be swallowed: fatal runtime
        /// exceptions always, others when NLog is set to throw exceptions.
        /// </summary>
        public static bool MustBeRethrown(Exception exception)
        {
            if (exception is StackOverflowException || exception is OutOfMemoryException || exception is ThreadAbortException)
                return true;

            return NLog.LogManager.ThrowExceptions;
        }
    }
}
