/*
 * Sends cloud HTTP requests inside a retry loop that runs two independent schedules: a five-step
 * backoff (1, 2, 4, 8, 16 s) for transient failures, and a 15-second polling cadence within a
 * 15-minute budget for 503 responses while a solver starts up. Each public entry point adapts its
 * arguments and funnels into the single private loop SendCoreAsync. Only the solver-startup path
 * supplies an elapsed-time function and a deadline token, and that is what switches on the 503
 * polling branch. Each retry is reported through an optional callback that receives a RetryInfo.
 * Static helpers classify status codes and response bodies as transient and build user-facing
 * messages.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio
{
    public static class CloudRetryPolicy
    {
        // Retry schedule for transient overload responses and network failures.
        private static readonly TimeSpan[] s_backoffDelays = new[]
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16)
        };

        internal static readonly TimeSpan SolverStartupInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Evaluates to ceil(900 / 15) = 60 polls. It reads SolverStartupBudget, which is a
        /// property computed on each access rather than a field, so static initializer order cannot
        /// leave it at zero.
        /// </summary>
        internal static readonly int SolverStartupMaxPolls =
            (int)Math.Ceiling(SolverStartupBudget.TotalSeconds / SolverStartupInterval.TotalSeconds);
        /// <summary>
        /// Counts retries, not attempts, so the backoff path sends at most six times.
        /// </summary>
        public static int MaxRetries => s_backoffDelays.Length;

        // Fixed wall-clock budget for the server handing us a solver when the cloud has scaled
        // to zero. This is orthogonal to the short 1/2/4/8/16s backoff for transient 429/503.
        public static TimeSpan SolverStartupBudget => TimeSpan.FromMinutes(15);

        private static string SolverStartupTimeoutMessage()
        {
            // The budget is formatted with no decimals, so 15 minutes reads as "15 minutes".
            return $"The cloud solver did not become available within {SolverStartupBudget.TotalMinutes:0} minutes.";
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the shared schedule that SendCoreAsync indexes.
        /// </summary>
        public static TimeSpan[] BackoffDelays => (TimeSpan[])s_backoffDelays.Clone();

        public static async Task<HttpResponseMessage> SendWithBackoffAsync(
            Func<Task<HttpResponseMessage>> sendAsync,
            Action<RetryInfo> onRetry = null)
        {
            // No elapsed function is passed, so a 503 here falls into the ordinary backoff branch
            // because it is one of the transient status codes.
            return await SendWithBackoffAsync(sendAsync, onRetry, Task.Delay).ConfigureAwait(false);
        }

        internal static async Task<HttpResponseMessage> SendWithBackoffAsync(
            Func<Task<HttpResponseMessage>> sendAsync,
            Action<RetryInfo> onRetry,
            Func<TimeSpan, Task> delayAsync)
        {
            if (delayAsync == null) throw new ArgumentNullException(nameof(delayAsync));
            // The adapter drops the token, and the token passed is None, so waits here cannot be
            // cancelled.
            return await SendCoreAsync(
                sendAsync,
                onRetry,
                (delay, token) => delayAsync(delay),
                CancellationToken.None,
                elapsed: null).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> SendWithSolverStartupAsync(
            Func<CancellationToken, Task<HttpResponseMessage>> sendAsync,
            CancellationToken cancellationToken,
            Action<RetryInfo> onRetry = null)
        {
            if (sendAsync == null) throw new ArgumentNullException(nameof(sendAsync));
            // The linked source cancels on either the caller's token or the 15-minute deadline,
            // and the stopwatch starts just before the first send, so the budget covers the whole
            // exchange.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                deadline.CancelAfter(SolverStartupBudget);
                var elapsed = Stopwatch.StartNew();
                try
                {
                    return await SendWithSolverStartupAsync(
                        sendAsync,
                        deadline.Token,
                        onRetry,
                        Task.Delay,
                        () => elapsed.Elapsed).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && deadline.IsCancellationRequested)
                {
                    // Reached only when the deadline, not the caller, cancelled. A caller
                    // cancellation still surfaces as OperationCanceledException.
                    throw new TimeoutException(SolverStartupTimeoutMessage());
                }
            }
        }

        /// <summary>
        /// This overload is not async, so the argument checks throw synchronously instead of
        /// returning a faulted task.
        /// </summary>
        internal static Task<HttpResponseMessage> SendWithSolverStartupAsync(
            Func<CancellationToken, Task<HttpResponseMessage>> sendAsync,
            CancellationToken cancellationToken,
            Action<RetryInfo> onRetry,
            Func<TimeSpan, CancellationToken, Task> delayAsync,
            Func<TimeSpan> elapsed)
        {
            if (sendAsync == null) throw new ArgumentNullException(nameof(sendAsync));
            if (elapsed == null) throw new ArgumentNullException(nameof(elapsed));
            // Every send receives the same token captured here, so one cancellation stops both
            // in-flight sends and waits.
            return SendCoreAsync(
                () => sendAsync(cancellationToken),
                onRetry,
                delayAsync,
                cancellationToken,
                elapsed);
        }

        /// <summary>
        /// Keeps two counters: 503 startup polls advance startupRetryIndex only, so waiting for a
        /// solver never uses up the five backoff retries.
        /// </summary>
        private static async Task<HttpResponseMessage> SendCoreAsync(
            Func<Task<HttpResponseMessage>> sendAsync,
            Action<RetryInfo> onRetry,
            Func<TimeSpan, CancellationToken, Task> delayAsync,
            CancellationToken cancellationToken,
            Func<TimeSpan> elapsed)
        {
            if (sendAsync == null) throw new ArgumentNullException(nameof(sendAsync));
            if (delayAsync == null) throw new ArgumentNullException(nameof(delayAsync));
            int retryIndex = 0;
            int startupRetryIndex = 0;

            while (true)
            {
                // Checked before each send, so a cancellation during a wait that did not itself
                // throw still stops the loop.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    HttpResponseMessage response = await sendAsync().ConfigureAwait(false);
                    if (response == null)
                    {
                        // This exception is not one of the caught types, so it ends the loop
                        // immediately without a retry.
                        throw new InvalidOperationException("Cloud request returned no response.");
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // The response is disposed before throwing, because the caller never
                        // receives it.
                        response.Dispose();
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        return response;
                    }
                    // Applies only in startup mode. Example: at 14m50s elapsed the remaining
                    // budget is 10 s, which is less than 15 s, so the next wait is 10 s instead of
                    // a full interval.
                    if (elapsed != null && response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        TimeSpan remainingStartupBudget = SolverStartupBudget - elapsed();
                        if (remainingStartupBudget <= TimeSpan.Zero || startupRetryIndex >= SolverStartupMaxPolls)
                        {
                            response.Dispose();
                            throw new TimeoutException(SolverStartupTimeoutMessage());
                        }

                        TimeSpan startupDelay = remainingStartupBudget < SolverStartupInterval
                            ? remainingStartupBudget
                            : SolverStartupInterval;
                        // The pre-increment makes the reported poll number 1-based, from 1 up to
                        // 60.
                        NotifyRetry(onRetry, new RetryInfo(
                            ++startupRetryIndex,
                            SolverStartupMaxPolls,
                            startupDelay,
                            response.StatusCode,
                            null,
                            null,
                            waitingForSolver: true));

                        // The response is disposed before the wait so its connection is not held
                        // for up to 15 seconds.
                        response.Dispose();
                        await delayAsync(startupDelay, cancellationToken).ConfigureAwait(false);
                        // Re-checked after the wait, so a poll that ends at or past the budget
                        // times out instead of sending once more.
                        if (elapsed() >= SolverStartupBudget)
                        {
                            throw new TimeoutException(SolverStartupTimeoutMessage());
                        }
                        continue;
                    }

                    string responseBody = null;
                    // Bodies of other 5xx responses are scanned for overload wording. For example,
                    // a 500 whose body contains "server busy" becomes retryable. Other 4xx
                    // responses are returned without their body being read.
                    bool canRetryResponse = IsTransientOverloadStatusCode(response.StatusCode);
                    if (!canRetryResponse && (int)response.StatusCode >= 500)
                    {
                        responseBody = await SafeReadBodyAsync(response).ConfigureAwait(false);
                        canRetryResponse = IsLikelyTransientOverloadMessage(responseBody);
                    }
                    // A non-retryable response, or the sixth failing one after five retries, is
                    // returned undisposed, and the caller then owns it.
                    if (!canRetryResponse || retryIndex >= s_backoffDelays.Length)
                    {
                        return response;
                    }

                    if (responseBody == null)
                    {
                        // The body is read before disposal so the callback can show it.
                        responseBody = await SafeReadBodyAsync(response).ConfigureAwait(false);
                    }
                    // The index selects the wait: the first retry waits 1 s and the fifth waits 16
                    // s.
                    TimeSpan delay = s_backoffDelays[retryIndex];
                    NotifyRetry(
                        onRetry,
                        new RetryInfo(
                            retryIndex + 1,
                            s_backoffDelays.Length,
                            delay,
                            response.StatusCode,
                            responseBody,
                            null));
                    response.Dispose();
                    await delayAsync(delay, cancellationToken).ConfigureAwait(false);
                    retryIndex++;
                }
                catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter treats a TaskCanceledException as transient only while the token
                    // is not cancelled. Once the deadline or caller cancels, the exception
                    // propagates instead.
                    if (retryIndex >= s_backoffDelays.Length)
                    {
                        throw;
                    }

                    TimeSpan delay = s_backoffDelays[retryIndex];
                    NotifyRetry(
                        onRetry,
                        new RetryInfo(
                            retryIndex + 1,
                            s_backoffDelays.Length,
                            delay,
                            null,
                            null,
                            ex));
                    // An exception from this wait is thrown inside the catch block, so the sibling
                    // catch clauses do not retry it.
                    await delayAsync(delay, cancellationToken).ConfigureAwait(false);
                    retryIndex++;
                }
                catch (HttpRequestException ex)
                {
                    // Network failures share retryIndex with retryable responses, so all kinds
                    // together get five backoff retries.
                    if (retryIndex >= s_backoffDelays.Length)
                    {
                        throw;
                    }

                    TimeSpan delay = s_backoffDelays[retryIndex];
                    NotifyRetry(
                        onRetry,
                        new RetryInfo(
                            retryIndex + 1,
                            s_backoffDelays.Length,
                            delay,
                            null,
                            null,
                            ex));
                    await delayAsync(delay, cancellationToken).ConfigureAwait(false);
                    retryIndex++;
                }
            }
        }

        /// <summary>
        /// Classifies as transient 408 Request Timeout, 429 Too Many Requests, 502 Bad Gateway, 503
        /// Service Unavailable and 504 Gateway Timeout.
        /// </summary>
        public static bool IsTransientOverloadStatusCode(HttpStatusCode statusCode)
        {
            switch ((int)statusCode)
            {
                case 408:
                case 429:
                case 502:
                case 503:
                case 504:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Empty or whitespace text, which includes the empty string SafeReadBodyAsync returns on
        /// failure, is never treated as transient.
        /// </summary>
        public static bool IsLikelyTransientOverloadMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Matching is a case-insensitive substring test, so "429" or "503" anywhere in the
            // text, such as inside a longer number, also matches.
            return Contains(message, "serviceunavailable")
                || Contains(message, "service unavailable")
                || Contains(message, "unconditional drop overload")
                || Contains(message, "overload")
                || Contains(message, "rate limit")
                || Contains(message, "too many requests")
                || Contains(message, "server busy")
                || Contains(message, "temporarily unavailable")
                || Contains(message, "gateway timeout")
                || Contains(message, "bad gateway")
                || Contains(message, "timed out")
                || Contains(message, "timeout")
                || Contains(message, "429")
                || Contains(message, "503");
        }
        /// <summary>
        /// Seconds are rounded up with a minimum of 1, so a 10.2 s delay shows as 11s and a 0.3 s
        /// delay as 1s.
        /// </summary>
        public static string FormatServerBusyRetryMessage(RetryInfo retry)
        {
            if (retry == null) throw new ArgumentNullException(nameof(retry));

            if (retry.WaitingForSolver)
            {
                // Startup polls show the overall budget instead of an attempt count, since the
                // poll cap is derived and not meaningful to users.
                return "Waiting for the cloud solver, retrying in " +
                    Math.Max(1, (int)Math.Ceiling(retry.Delay.TotalSeconds)) +
                    "s (up to " + SolverStartupBudget.TotalMinutes.ToString("0") + " minutes). Cancel to stop.";
            }
            return "Server busy, retrying in " +
                Math.Max(1, (int)Math.Ceiling(retry.Delay.TotalSeconds)) +
                "s (attempt " + retry.RetryNumber + "/" + retry.MaxRetries + ")...";
        }

        public static string BuildServerBusyFailureMessage(string operationName, string details)
        {
            // A blank operation name falls back to a generic label.
            string prefix = string.IsNullOrWhiteSpace(operationName) ? "Cloud request" : operationName;
            string message =
                prefix +
                " could not complete because the server is busy after retrying. Please wait a minute and try again.";
            if (!string.IsNullOrWhiteSpace(details))
            {
                // Details go after a blank line, and only when they are non-blank.
                message += Environment.NewLine + Environment.NewLine + "Details: " + details;
            }
            return message;
        }

        private static async Task<string> SafeReadBodyAsync(HttpResponseMessage response)
        {
            try
            {
                // A missing content object or any read failure yields an empty string, so reading
                // a body never interrupts the retry loop.
                return response.Content == null
                    ? string.Empty
                    : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void NotifyRetry(Action<RetryInfo> onRetry, RetryInfo retry)
        {
            // The callback is optional.
            if (onRetry == null) return;
            try
            {
                onRetry(retry);
            }
            catch
            {
                // Telemetry/UI callbacks must not change request semantics.
            }
        }

        private static bool Contains(string value, string token)
        {
            // The comparison is ordinal and ignores case, so it does not depend on the current
            // culture.
            return value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The constructor is internal, so only the retry loop creates instances. StatusCode is
        /// null for exception retries, and ResponseBody is null for exception retries and startup
        /// polls.
        /// </summary>
        public sealed class RetryInfo
        {
            internal RetryInfo(
                int retryNumber,
                int maxRetries,
                TimeSpan delay,
                HttpStatusCode? statusCode,
                string responseBody,
                Exception exception,
                bool waitingForSolver = false)
            {
                RetryNumber = retryNumber;
                MaxRetries = maxRetries;
                Delay = delay;
                StatusCode = statusCode;
                ResponseBody = responseBody;
                Exception = exception;
                WaitingForSolver = waitingForSolver;
            }

            public int RetryNumber { get; private set; }
            /// <summary>
            /// Holds 5 for backoff retries and the 60-poll cap for startup polls.
            /// </summary>
            public int MaxRetries { get; private set; }
            public TimeSpan Delay { get; private set; }
            public HttpStatusCode? StatusCode { get; private set; }
            public string ResponseBody { get; private set; }
            public Exception Exception { get; private set; }
            public bool WaitingForSolver { get; private set; }
        }
    }

    // Distinguish post-accept silence from the fixed 15-minute cold-start startup budget.
    public sealed class CloudSolveAcceptedNoAnswerException : TimeoutException
    {
        public TimeSpan SinceAccepted { get; }

        /// <summary>
        /// Derives from TimeoutException, so existing handlers for timeouts also catch it.
        /// SinceAccepted is stored exactly as given.
        /// </summary>
        public CloudSolveAcceptedNoAnswerException(TimeSpan sinceAccepted)
            : base("The cloud solver accepted the request but did not answer within the post-accept budget.")
        {
            SinceAccepted = sinceAccepted;
        }
    }
}
