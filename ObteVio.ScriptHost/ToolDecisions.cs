/*
 * Turns each listed ToolDecision into a fixed lowercase snake_case code. The code goes into
 * catalog entry lines and into result and receipt JSON, and no two values share a code. The
 * strings are written out literally, so renaming an enum member does not change the output.
 */
using System;

namespace ObteVio.ScriptHost;

/// <summary>Stable receipt/catalog codes shared by the resolver and the AutoCAD command surface.</summary>
public static class ToolDecisions
{
    public static string Code(ToolDecision decision)
    {
        switch (decision)
        {
            case ToolDecision.Accept: return "accept";
            case ToolDecision.Malformed: return "malformed";
            case ToolDecision.UnknownKey: return "unknown_key";
            case ToolDecision.SignatureInvalid: return "signature_invalid";
            case ToolDecision.DigestMismatch: return "digest_mismatch";
            case ToolDecision.IdentityMismatch: return "identity_mismatch";
            case ToolDecision.Revoked: return "revoked";
            case ToolDecision.StaleRevocationList: return "stale_revocation_list";
            case ToolDecision.Unreviewed: return "unreviewed";
            case ToolDecision.Unentitled: return "unentitled";
            case ToolDecision.HostApiTooLow: return "host_api_too_low";
            case ToolDecision.CapabilityViolation: return "capability_violation";
            case ToolDecision.Timeout: return "timeout";
            case ToolDecision.CompileFailed: return "compile_failed";
            case ToolDecision.ScriptError: return "script_error";
            case ToolDecision.RevocationInvalid: return "revocation_invalid";
            case ToolDecision.WrongTenant: return "wrong_tenant";
            // An unlisted value throws rather than getting a fallback code, so formatting it
            // fails.
            default: throw new ArgumentOutOfRangeException(nameof(decision), decision, "Unknown tool decision.");
        }
    }
}
