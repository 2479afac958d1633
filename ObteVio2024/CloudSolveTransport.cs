/*
 * Sends one JSON payload to the cloud solver by POST and returns the final HTTP response,
 * following an asynchronous accept-then-poll protocol when the server answers 202. Each request
 * attempt goes through CloudRetryPolicy.SendWithSolverStartupAsync, which gets a shared token, a
 * retry callback, a delay function and a clock that reads the shared elapsed stopwatch. The first
 * 202 body supplies a grid_id, and the code then polls that job's result URL every two seconds
 * until a non-202 answer arrives. Two deadlines apply: an overall budget from the start, and a
 * shorter post-accept budget that starts only at the first 202. Cancellations caused by these
 * deadlines become distinct exceptions.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public static class CloudSolveTransport
    {
        /// <summary>
        /// Limit on how long polling may go on after the server first accepts the job with 202.
        /// </summary>
        public static readonly TimeSpan PostAcceptBudget = TimeSpan.FromMinutes(8);

        /// <summary>
        /// Production entry point: uses real Task.Delay and the default budgets, so tests can call
        /// the internal overload with a fake delay and short budgets.
        /// </summary>
        public static Task<HttpResponseMessage> SendAsync(
            HttpClient client,
            string payload,
            CancellationToken cancellationToken,
            Action<CloudRetryPolicy.RetryInfo> onRetry = null,
            Action<TimeSpan> onAnsweredAfterAccept = null)
        {
            return SendAsync(
                client,
                payload,
                cancellationToken,
                onRetry,
                Task.Delay,
                CloudRetryPolicy.SolverStartupBudget,
                PostAcceptBudget,
                onAnsweredAfterAccept);
        }

        internal static async Task<HttpResponseMessage> SendAsync(
            HttpClient client,
            string payload,
            CancellationToken cancellationToken,
            Action<CloudRetryPolicy.RetryInfo> onRetry,
            Func<TimeSpan, CancellationToken, Task> delayAsync,
            TimeSpan budget,
            TimeSpan postAcceptBudget,
            Action<TimeSpan> onAnsweredAfterAccept = null)
        {
            if (client == null) { throw new ArgumentNullException("client"); }
            if (payload == null) { throw new ArgumentNullException("payload"); }
            if (delayAsync == null) { throw new ArgumentNullException("delayAsync"); }

            // One key per call, so each POST retry carries the same Idempotency-Key.
            string key = Guid.NewGuid().ToString("D");
            Stopwatch elapsed = Stopwatch.StartNew();
            Stopwatch postAccept = null;
            TimeSpan acceptedAt = TimeSpan.Zero;
            // budgetSource follows the caller's token plus the overall budget, postAcceptSource
            // stays idle until a 202 arms it, and attemptSource fires when either one does. Every
            // request, delay and check uses attemptSource's token.
            using (CancellationTokenSource budgetSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (CancellationTokenSource postAcceptSource = new CancellationTokenSource())
            using (CancellationTokenSource attemptSource = CancellationTokenSource.CreateLinkedTokenSource(budgetSource.Token, postAcceptSource.Token))
            {
                budgetSource.CancelAfter(budget);
                CancellationToken token = attemptSource.Token;

                // Builds a fresh HttpRequestMessage for each attempt the retry policy makes,
                // because one request message cannot be sent twice.
                Func<HttpMethod, string, Task<HttpResponseMessage>> make = (method, url) =>
                    CloudRetryPolicy.SendWithSolverStartupAsync(
                        async requestToken =>
                        {
                            using (HttpRequestMessage request = new HttpRequestMessage(method, url))
                            {
                                request.Headers.UserAgent.ParseAdd("ObteVio/CloudSolveTransport");
                                if (method == HttpMethod.Post)
                                {
                                    request.Headers.Add("Idempotency-Key", key);
                                    request.Headers.Add("Prefer", "respond-async");
                                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                                }
                                return await client.SendAsync(request, requestToken).ConfigureAwait(false);
                            }
                        },
                        token,
                        onRetry,
                        delayAsync,
                        () => elapsed.Elapsed);

                try
                {
                    HttpResponseMessage response = await make(HttpMethod.Post, CloudStringerClient.Endpoint)
                        .ConfigureAwait(false);
                    string resultUrl = null;

                    try
                    {
                        for (; ; )
                        {
                            token.ThrowIfCancellationRequested();
                            if (response.StatusCode != HttpStatusCode.Accepted)
                            {
                                // A non-202 after an accept ends the post-accept window. Disarming
                                // its timer with an infinite delay stops a late firing, and the
                                // re-check catches a timer that already fired.
                                if (postAccept != null)
                                {
                                    postAccept.Stop();
                                    postAcceptSource.CancelAfter(Timeout.InfiniteTimeSpan);
                                    token.ThrowIfCancellationRequested();
                                    // Callback exceptions are swallowed so a faulty observer
                                    // cannot discard a response that has already arrived.
                                    try { onAnsweredAfterAccept?.Invoke(postAccept.Elapsed); }
                                    catch { }
                                }
                                if (response.StatusCode == HttpStatusCode.OK &&
                                    response.Content != null)
                                {
                                    string resultPayload = await response.Content.ReadAsStringAsync()
                                        .ConfigureAwait(false);
                                    JObject result = null;
                                    try { result = JObject.Parse(resultPayload); }
                                    catch (Newtonsoft.Json.JsonException) { }
                                    // A 200 body whose string "status" equals "expired" in any
                                    // case is an error. Bodies that are not JSON, or have no
                                    // string status, pass through unchanged.
                                    if (result != null &&
                                        result["status"]?.Type == JTokenType.String &&
                                        string.Equals((string)result["status"], "expired", StringComparison.OrdinalIgnoreCase))
                                    {
                                        throw new InvalidOperationException("The cloud solve result has expired.");
                                    }
                                }
                                token.ThrowIfCancellationRequested();
                                // Any other non-202 status, including errors, goes back to the
                                // caller, which interprets it.
                                return response;
                            }

                            // Only the first 202 is parsed for a grid_id. Later 202s from polling
                            // are just discarded.
                            if (resultUrl == null)
                            {
                                string acceptedPayload;
                                try
                                {
                                    acceptedPayload = response.Content == null
                                        ? string.Empty
                                        : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                }
                                finally
                                {
                                    // The accept response is disposed once its body is read,
                                    // whether or not the read succeeds, because it is no longer
                                    // needed.
                                    response.Dispose();
                                }

                                Guid gridId;
                                try
                                {
                                    JObject acceptance = JObject.Parse(acceptedPayload);
                                    if (acceptance["grid_id"]?.Type != JTokenType.String ||
                                        !Guid.TryParse((string)acceptance["grid_id"], out gridId))
                                    {
                                        throw new InvalidOperationException("Cloud solve acceptance has an invalid grid_id.");
                                    }
                                }
                                catch (Newtonsoft.Json.JsonException ex)
                                {
                                    throw new InvalidOperationException("Cloud solve acceptance has an invalid grid_id.", ex);
                                }

                                // For example, grid_id 0f8fad5b-d9cb-469f-a165-70867728950e gives
                                // Endpoint + "jobs/0f8fad5b-d9cb-469f-a165-70867728950e/result".
                                resultUrl = CloudStringerClient.Endpoint +
                                    "jobs/" + gridId.ToString("D") + "/result";
                                acceptedAt = elapsed.Elapsed;
                                postAccept = Stopwatch.StartNew();
                                // The post-accept timer is armed only here, so postAccept is never
                                // null when postAcceptSource has fired.
                                postAcceptSource.CancelAfter(postAcceptBudget);
                            }
                            else
                            {
                                response.Dispose();
                            }

                            // Fixed two-second pause between polls. The shared token cuts it short
                            // when either deadline or the caller cancels.
                            await delayAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                            response = await make(HttpMethod.Get, resultUrl).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // Releases whichever response is current when anything fails, including
                        // the expired-result and invalid-grid_id errors, before rethrowing.
                        response.Dispose();
                        throw;
                    }
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested &&
                          postAcceptSource.IsCancellationRequested &&
                          (!budgetSource.IsCancellationRequested ||
                           acceptedAt + postAcceptBudget < budget))
                {
                    // Chosen when the post-accept deadline came first. With a 10-minute budget, an
                    // accept at 1:00 plus 8 minutes gives 9:00, which is under 10:00, so this
                    // applies even if both timers have fired. An accept at 3:00 gives 11:00, so
                    // the TimeoutException below applies instead.
                    throw new CloudSolveAcceptedNoAnswerException(postAccept.Elapsed);
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested &&
                          budgetSource.IsCancellationRequested)
                {
                    // The overall budget expired first, before any accept or before the
                    // post-accept deadline. Cancellation by the caller matches neither filter and
                    // propagates unchanged.
                    throw new TimeoutException(
                        "The cloud solve did not complete within the operation budget.");
                }
            }
        }
    }
}
