/*
 * Tests for choosing which plug-in DLL to load: Resolve between the installed machine DLL and user
 * generations, the selector's version rules, the verifier's manifest checks, the verify cache and
 * the start guard, plus one run of the real host. Each test works in its own temporary folder.
 * Generation builds a user generation with a single listed DLL, and FileVersion stands in for
 * reading file versions, so lambdas can steer the trust and version checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace ObteVio.Tests
{
    public sealed class LoaderTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "loader-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { try { Directory.Delete(temp, true); } catch { } }

        /// <summary>A user generation as publishing leaves it: its main DLL listed in payload-manifest.json.</summary>
        static string Generation(string userRoot, string version)
        {
            var dir = Path.Combine(userRoot, version);
            var dll = Path.Combine(dir, "Contents", "2024", "ObteVio2024.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            File.WriteAllBytes(dll, new byte[] { 77, 90, 1, 2 });
            string hash; using (var sha = SHA256.Create()) hash = PayloadVerifier.Hex(sha.ComputeHash(File.ReadAllBytes(dll)));
            // The size of 4 and the hash match the four bytes just written, so Verify passes until
            // a test changes a file or adds one.
            var files = new PayloadJsonArray { new PayloadJsonObject { ["path"] = "Contents/2024/ObteVio2024.dll", ["size"] = 4, ["sha256"] = hash } };
            File.WriteAllText(Path.Combine(dir, "payload-manifest.json"), new PayloadJsonObject { ["schema"] = "leaf.plugin-payload.v1", ["version"] = version, ["files"] = files }.ToString());
            return dir;
        }

        /// <summary>A user DLL's file version is its generation's name; the installed one is 1.0.0.0.</summary>
        static Version FileVersion(string path) => path.Contains("machine") ? new Version(1, 0, 0, 0) : new Version(new DirectoryInfo(path).Parent.Parent.Parent.Name);

        [Fact]
        public void Resolve_PicksNewerUserPayload_AndQuarantinesAStartNeverConfirmed()
        {
            string machine = Path.Combine(temp, "machine"), user = Path.Combine(temp, "user"), v2 = "2.0.0.0";
            Directory.CreateDirectory(machine);
            File.WriteAllBytes(Path.Combine(machine, "ObteVio2024.dll"), new byte[] { 1 });
            Generation(user, v2);
            Func<PluginLoaderPlan> resolve = () => PluginLoaderPlan.Resolve(2024, machine, user, p => true, new PayloadStartGuard(user), FileVersion, new PayloadVerifyCache(user));

            var plan = resolve();
            Assert.Equal((PayloadOrigin.User, Path.Combine(user, v2, "Contents", "2024", "ObteVio2024.dll")), (plan.Origin, plan.DllPath));
            // Confirmed healthy, or abandoned (declined): no crash, the user build stays chosen.
            var guard = new PayloadStartGuard(user);
            guard.ConfirmHealthy(guard.BeginStart(plan.Version));
            guard.Abandon(guard.BeginStart(plan.Version));
            Assert.Equal(PayloadOrigin.User, resolve().Origin);
            Assert.Equal(new Version(v2), new PayloadStartGuard(user).LastGoodVersion);
            // Begun and never confirmed: the next start sees a crash, quarantines it and loads the installed DLL, then and later.
            new PayloadStartGuard(user).BeginStart(plan.Version);
            plan = resolve();
            Assert.Equal(new Version(v2), plan.QuarantinedNow);
            Assert.Equal((PayloadOrigin.Machine, Path.Combine(machine, "ObteVio2024.dll")), (plan.Origin, plan.DllPath));
            plan = resolve();
            Assert.Equal((PayloadOrigin.Machine, (Version)null), (plan.Origin, plan.QuarantinedNow));
        }

        [Fact]
        public void HostStart_RecordsTheDecision_AndRefusesAnUnsignedUserPayload()
        {
            // The generation goes into .local/share/Contoso Tools/plugin under temp, and temp is
            // handed to RunHost. The log shows the host found the generation there, and it writes
            // loader.log and last-load.json beside it.
            var root = Path.Combine(temp, ".local", "share", "Contoso Tools", "plugin");
            Generation(root, "99.0.0.0");
            Assert.Contains("Loaded ObteVio.Loader2024.dll", Repo.RunHost("LINE\n0,0\n1,1\n\n", temp, "ObteVio.Loader2024.dll"));
            var log = File.ReadAllText(Path.Combine(root, "loader.log"));
            Assert.Contains("Initialize started for 2024", log);
            // Authenticode (WinVerifyTrust) is not there under Mono: the user build is refused, never trusted.
            Assert.Contains("rejected generation " + Path.Combine(root, "99.0.0.0") + ": Untrusted Contoso Tools executable", log);
            var record = PayloadJson.Parse(File.ReadAllText(Path.Combine(root, "last-load.json")));
            // The record always says Machine because the user build was refused. Whether the build
            // output holds the installed DLL decides whether the outcome is Loaded or Failed.
            bool installed = File.Exists(Path.Combine(Repo.Out, "ObteVio2024.dll"));
            Assert.Equal(("leaf.plugin-last-load.v1", "Machine", installed ? "Loaded" : "Failed"), (record["schema"].Value, record["origin"].Value, record["outcome"].Value));
            if (!installed) Assert.Contains("No machine DLL or eligible user payload is available. Path=<none>", log);
        }

        [Fact]
        public void Selector_TakesOnlyAStrictlyNewerValidUnquarantinedUserPayload()
        {
            var machine = new PayloadCandidate(new Version(2, 0, 0, 0), "m", true, "", PayloadOrigin.Machine);
            PayloadCandidate User(string v, bool valid = true) => new PayloadCandidate(new Version(v), v, valid, "", PayloadOrigin.User);
            PayloadCandidate Pick(ISet<Version> quarantined, params PayloadCandidate[] user) => PayloadSelector.Select(2024, machine, user, quarantined).Chosen;
            Assert.Same(machine, Pick(null, User("2.0.0.0")));
            Assert.Same(machine, Pick(null, User("3.0.0.0", false)));
            Assert.Same(machine, Pick(new HashSet<Version> { new Version(3, 0, 0, 0) }, User("3.0.0.0")));
            var newest = User("3.0.0.0");
            Assert.Same(newest, Pick(new HashSet<Version> { new Version(5, 0, 0, 0) }, User("2.5.0.0"), newest, User("4.0.0.0", false), User("5.0.0.0")));
        }

        [Fact]
        public void Verify_RefusesTamperedUnlistedUntrustedOrMisversionedPayloads()
        {
            var dir = Generation(temp, "2.0.0.0");
            Func<string, bool> trusted = p => true;
            Assert.True(PayloadVerifier.Verify(dir, 2024, trusted, FileVersion).Valid);
            Assert.Equal("Untrusted Contoso Tools executable: Contents/2024/ObteVio2024.dll", PayloadVerifier.Verify(dir, 2024, p => false).Reason);
            Assert.Equal("MainDllVersionMismatch", PayloadVerifier.Verify(dir, 2024, trusted, p => new Version(1, 0, 0, 0)).Reason);
            var extra = Path.Combine(dir, "Contents", "extra.txt");
            File.WriteAllText(extra, "x");
            Assert.Equal("UnlistedFile", PayloadVerifier.Verify(dir, 2024, trusted).Reason);
            File.Delete(extra);
            // The rewrite keeps four bytes, so the size still matches and only the hash check
            // rejects the file.
            File.WriteAllBytes(Path.Combine(dir, "Contents", "2024", "ObteVio2024.dll"), new byte[] { 77, 90, 1, 3 });
            Assert.Equal("File hash mismatch: Contents/2024/ObteVio2024.dll", PayloadVerifier.Verify(dir, 2024, trusted).Reason);
        }

        [Fact]
        public void VerifyCache_ReadsBackWhatItWrote_AndStillChecksTheSignatureOnAHit()
        {
            // A quote and a non-ASCII letter in the path the cache writes test its JSON escaping.
            var user = Path.Combine(temp, "us\"\u00e9r");
            var dir = Generation(user, "2.0.0.0");
            Assert.Equal("Payload verified.", PayloadVerifier.VerifyCached(dir, 2024, p => true, FileVersion, new PayloadVerifyCache(user)).Reason);
            var written = File.ReadAllText(Path.Combine(user, "verify-cache.json"));
            // Reparsing and reserialising the written text gives the same text back, so the
            // escaped path round-trips.
            Assert.Equal(written, PayloadJson.Parse(written).ToString());
            Assert.Equal("cache hit", PayloadVerifier.VerifyCached(dir, 2024, p => true, FileVersion, new PayloadVerifyCache(user)).Reason);
            // Even on a cache hit the trust check runs again, so the untrusted file is refused.
            Assert.False(PayloadVerifier.VerifyCached(dir, 2024, p => false, FileVersion, new PayloadVerifyCache(user)).Valid);
        }
    }
}
