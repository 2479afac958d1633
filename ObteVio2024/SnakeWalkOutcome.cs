/*
 * Turns the result of a snake-walk fetch, either a thrown exception or a deserialized response,
 * into an outcome with a kind, a short reason token and a user-facing message. Classify checks the
 * cases in a fixed order, and the first match wins. Only a response holding at least one string
 * counts as success.
 */
using System;

namespace ObteVio
{
    public enum SnakeWalkOutcomeKind
    {
        Success,
        Failed,
        EmptyResponse,
        NoStrings
    }

    /// <summary>
    /// Classification of a snake-walk fetch. A null response, a null strings
    /// list and an empty strings list are reported separately.
    /// </summary>
    public sealed class SnakeWalkOutcome
    {
        /// <summary>
        /// Private, so every instance comes from Classify and its Kind, Reason and Message always
        /// agree.
        /// </summary>
        private SnakeWalkOutcome(SnakeWalkOutcomeKind kind, string reason, string message)
        {
            Kind = kind;
            Reason = reason;
            Message = message;
        }

        public SnakeWalkOutcomeKind Kind { get; }
        /// <summary>
        /// A short token that tells apart cases sharing a Kind, such as null_strings and
        /// empty_strings, which are both NoStrings.
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Human-readable description of the outcome.
        /// </summary>
        public string Message { get; }

        public static SnakeWalkOutcome Classify(SnakeWalkerClient.SnakeWalkResponse response, Exception error)
        {
            // The error is checked first, so a non-null response passed along with an exception
            // still reports Failed. Stats is never read, so a response with strings but no stats
            // is Success.
            if (error != null)
            {
                return new SnakeWalkOutcome(
                    SnakeWalkOutcomeKind.Failed,
                    "exception",
                    "Snake-walk geometry will not be drawn because the request failed: " + error.Message);
            }

            if (response == null)
            {
                return new SnakeWalkOutcome(
                    SnakeWalkOutcomeKind.EmptyResponse,
                    "empty_response",
                    "Snake-walk geometry will not be drawn because the cloud returned no response.");
            }

            if (response.Strings == null)
            {
                return new SnakeWalkOutcome(
                    SnakeWalkOutcomeKind.NoStrings,
                    "null_strings",
                    "Snake-walk geometry will not be drawn because the cloud response contained no strings.");
            }

            if (response.Strings.Count == 0)
            {
                return new SnakeWalkOutcome(
                    SnakeWalkOutcomeKind.NoStrings,
                    "empty_strings",
                    "Snake-walk geometry will not be drawn because the cloud returned an empty strings list.");
            }

            return new SnakeWalkOutcome(
                SnakeWalkOutcomeKind.Success,
                "success",
                "Snake-walk geometry is ready to draw.");
        }
    }
}
