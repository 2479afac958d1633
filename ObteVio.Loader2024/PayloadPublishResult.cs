/*
 * Holds a publish status together with a reason string for the caller.
 */
using System.IO.Compression;

namespace ObteVio
{
    internal sealed class PayloadPublishResult { public PayloadPublishStatus Status { get; internal set; } public string Reason { get; internal set; } }
}
