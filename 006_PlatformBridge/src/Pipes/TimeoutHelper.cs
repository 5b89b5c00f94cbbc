/*
 * Runs an async call under a CancellationTokenSource that cancels after the given time. Failure is
 * reported as false, null, or a null passed to a callback, instead of an exception. Each public
 * form converts its TimeSpan to whole milliseconds and hands off to a private overload of the same
 * shape. The timeout ends the wait only if the call observes the token it receives.
 * NamedPipeClient and the stream helpers use these forms for connect, read and write.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PlatformBridge.Pipes
{
    public static class TimeoutHelper
    {
        public static async Task<bool> AttemptCallWithTimeoutAsync(TimeSpan timeout,
                                                                   Func<CancellationToken, Task> asyncCall)
        {
            int timeoutMs;
            // The cast truncates fractions. For example, 1.5 ms becomes 1, and 0.5 ms becomes 0.
            try { timeoutMs = (int)timeout.TotalMilliseconds; }
            catch(OverflowException){ throw new ArgumentOutOfRangeException(nameof(timeout)); }

            return await AttemptCallWithTimeoutAsync(timeoutMs, asyncCall);
        }
        private static async Task<bool> AttemptCallWithTimeoutAsync(int timeout,
                                                                    Func<CancellationToken, Task> asyncCall)
        {
            // A zero or negative timeout, such as 0.5 ms truncated to 0, returns false without
            // invoking the call at all.
            if (timeout <= 0 || asyncCall is null)
                return false;

            using (var cts = new CancellationTokenSource(timeout))
            {
                try
                {
                    var cancellationToken = cts.Token;

                    await asyncCall(cancellationToken);

                    // If the call finished but the deadline passed meanwhile, the result still
                    // counts as a timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception)
                {
                    // A fault inside the call and a timeout both give false, so callers cannot
                    // tell them apart.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The class constraint lets null stand for failure, so a null result from a successful
        /// call looks the same as a timeout.
        /// </summary>
        public static async Task<T> AttemptCallWithTimeoutAsync<T>(TimeSpan timeout,
                                                                   Func<CancellationToken, Task<T>> asyncCall)
                                                                   where T : class
        {
            int timeoutMs;
            try { timeoutMs = (int)timeout.TotalMilliseconds; }
            catch (OverflowException) { throw new ArgumentOutOfRangeException(nameof(timeout)); }

            return await AttemptCallWithTimeoutAsync(timeoutMs, asyncCall);
        }
        private static async Task<T> AttemptCallWithTimeoutAsync<T>(int timeout,
                                                                    Func<CancellationToken, Task<T>> asyncCall)
                                                                    where T : class
        {
            // Returns null without calling asyncCall for a null call or a non-positive timeout.
            if (timeout <= 0 || asyncCall is null)
                return null;

            using (var cts = new CancellationTokenSource(timeout))
            {
                try
                {
                    var cancellationToken = cts.Token;

                    var result = await asyncCall(cancellationToken);

                    // The result is discarded and null returned when the deadline passed, even if
                    // the call completed.
                    cancellationToken.ThrowIfCancellationRequested();

                    return result;
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Starts the call and returns without waiting. The outcome reaches finishedDelegate later:
        /// the result, or null on timeout, failure or invalid input.
        /// </summary>
        public static void AttemptCallWithTimeout<T>(TimeSpan timeout,
                                                     Func<CancellationToken, Task<T>> asyncCall,
                                                     Action<T> finishedDelegate)
                                                     where T : class
        {
            // A missing callback is rejected up front, because it is the only way the outcome is
            // delivered.
            if (finishedDelegate is null)
                throw new ArgumentOutOfRangeException(nameof(finishedDelegate));

            int timeoutMs = 0;
            try { timeoutMs = (int)timeout.TotalMilliseconds; }
            catch (OverflowException) { throw new ArgumentOutOfRangeException(nameof(timeout)); }

            // The returned task is not awaited, so the callback is the only signal of completion.
            AttemptCallWithTimeoutAsync(timeoutMs, asyncCall, finishedDelegate).ConfigureAwait(false);
        }
        private static async Task AttemptCallWithTimeoutAsync<T>(int timeout,
                                                                 Func<CancellationToken, Task<T>> asyncCall,
                                                                 Action<T> finishedDelegate)
                                                                 where T : class
        {
            // Even on invalid input the callback still runs, with null, so the caller always hears
            // back.
            if (timeout <= 0 || asyncCall is null || finishedDelegate is null)
            {
                finishedDelegate?.Invoke(null);
                return;
            }

            using (var cts = new CancellationTokenSource(timeout))
            {
                T result = null;
                try
                {
                    var cancellationToken = cts.Token;

                    result = await asyncCall(cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    result = null;
                }
                catch (Exception)
                {
                    result = null;
                }

                // Called outside the try, so an exception from it does not lead to a second call.
                finishedDelegate?.Invoke(result);
            }
        }
    }
}
