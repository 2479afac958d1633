/*
 * Declares the contracts shared by the host, the catalog and scripts: the context and typed
 * services a script receives, the drawing session and quarantine store used when running, and
 * providers for tenant, seat, access token and confirmation. ToolDecision is the one outcome code
 * carried through verification, entitlement, compile and run results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost.Catalog;
using ObteVio.ScriptHost.Entitlement;
using ObteVio.ScriptHost.Package;
using ObteVio.ScriptHost.Run;
using ObteVio.ScriptHost.Security;

namespace ObteVio.ScriptHost {
    // Host-API contract. Scripts reference ONLY these types plus the AutoCAD/BCL allowed
    // surface; the host implements them around a real drawing transaction.
    public interface IToolContext {
        Document Doc { get; }
        Database Db { get; }
        Editor Ed { get; }
        JObject Args { get; }
        IToolLog Log { get; }
        CancellationToken Cancel { get; }
        // Capability-gated typed service. Only capabilities the running host implements are
        // resolvable.
        T Service<T>();
    }
    public interface IToolLog { void Info(string msg); void Warn(string msg); void Error(string msg); }
    public interface IToolFiles { string ReadText(string relativePath); void WriteText(string relativePath, string text); IReadOnlyList<string> List(string relativeGlob); }
    public interface IToolHttp { Task<string> GetStringAsync(Uri uri, CancellationToken ct); }
    public interface ITenantProvider { string CurrentTenantId { get; } }
    public interface ISessionTenantProvider : ITenantProvider { Task<string> ResolveTenantIdAsync(Uri baseUri, string accessToken, CancellationToken ct); }
    public static class HostApi { public const int Version = 1; }
    /// <summary>
    /// In the catalog only Accept makes an entry runnable; Timeout also marks quarantined packages,
    /// and Malformed covers unreadable packages and host errors.
    /// </summary>
    public enum ToolDecision {
        Accept, Malformed, UnknownKey, SignatureInvalid, DigestMismatch, IdentityMismatch, Revoked,
        StaleRevocationList, Unreviewed, Unentitled, HostApiTooLow, CapabilityViolation, Timeout,
        CompileFailed, ScriptError, RevocationInvalid, WrongTenant
    }
}

namespace ObteVio.ScriptHost.Entitlement {
    /// <summary>
    /// The catalog maps bundled packages to Bundled and every other discovered package to
    /// Downloaded.
    /// </summary>
    public enum ToolSource { Bundled, Downloaded, Local }
}

namespace ObteVio.ScriptHost.Run {
    /// <summary>Drawing-session mechanics only. Host-token custody is confined to the
    /// assembly-internal IHostDrawingSession so foreign scripts cannot fabricate the marker.</summary>
    public interface IDrawingSession : IDisposable {
        void Begin(); void Commit(); void Abort();
        long MutationCount { get; }
        long HandleSeed { get; }
        bool IsHostTransactionIntact { get; }
    }
    /// <summary>
    /// Being internal, BindHost can only be called from this assembly; it takes the host gate and a
    /// write flag.
    /// </summary>
    internal interface IHostDrawingSession { IDrawingSession BindHost(HostGate gate, bool canWrite); }
    public interface IQuarantineStore { void Quarantine(string packageDigest, string reason); bool IsQuarantined(string packageDigest); }
}

namespace ObteVio.ScriptHost.Catalog {
    public interface IConfirmationPrompt { bool Confirm(object document, string name, string version, IReadOnlyList<string> capabilities); }
    public interface IAccessTokenProvider { Task<string> GetAccessTokenAsync(CancellationToken ct); }
    /// <summary>
    /// Current may return null; the catalog then treats the seat as inactive with no tier.
    /// </summary>
    public interface ISeatProvider { SeatState Current(); }
    public interface IHostToolCatalog {
        IReadOnlyList<CatalogEntry> Refresh();
        ToolResult Run(CatalogEntry entry, JObject args, object document);
    }
}
