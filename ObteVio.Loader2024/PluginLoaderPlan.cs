/*
 * Decides which DLL to load for a given year: the installed machine DLL or a newer verified user
 * payload generation. Resolve quarantines any version the guard reports as pending after a crash,
 * verifies each version-named user folder through PayloadVerifier, passes the results to
 * PayloadSelector and records verified and rejected generations on the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ObteVio
{
    internal sealed class PluginLoaderPlan
    {
        public string DllPath { get; private set; } public Version Version { get; private set; }
        public PayloadOrigin Origin { get; private set; }
        public string Reason { get; private set; }
        public List<RejectedGeneration> Rejected { get; private set; } = new List<RejectedGeneration>();
        public List<VerifiedGeneration> Verified { get; private set; } = new List<VerifiedGeneration>();
        public Version QuarantinedNow { get; private set; }
        public sealed class VerifiedGeneration { public string Directory { get; internal set; } public bool CacheHit { get; internal set; } }
        public sealed class RejectedGeneration { public string Directory { get; internal set; } public string Reason { get; internal set; } }
        /// <summary>
        /// A fixed subfolder of the per-user local application data folder.
        /// </summary>
        public static string DefaultUserRoot()
        {
            string root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root,"Contoso Tools","plugin");
        }
        /// <summary>
        /// Never throws. Any failure, including a null guard or fileVersion callback, lands in the
        /// catch and falls back to the machine DLL if it exists. With no machine DLL and no
        /// eligible user payload, DllPath stays null and the initial Reason stands.
        /// </summary>
        public static PluginLoaderPlan Resolve(int year, string contentsDir, string userRoot, Func<string,bool> isTrustedLeafSigned, PayloadStartGuard guard, Func<string,Version> fileVersion, PayloadVerifyCache cache = null)
        {
            var plan=new PluginLoaderPlan{Reason="No machine DLL or eligible user payload is available."};
            PayloadCandidate machine=null; string machineDll=null;
            try
            {
                string yearText=year.ToString(CultureInfo.InvariantCulture);
                machineDll=Path.Combine(contentsDir,"ObteVio"+yearText+".dll");
                if(File.Exists(machineDll)) { plan.DllPath=machineDll; plan.Origin=PayloadOrigin.Machine; }
                var pending=guard.PendingCrashVersion();
                // Runs before the Select call reads guard.Quarantined.
                if(pending!=null) { guard.Quarantine(pending); plan.QuarantinedNow=pending; }
                // The machine candidate is always marked valid; its version is whatever the
                // callback returns.
                if(plan.DllPath!=null) { plan.Version=fileVersion(machineDll); machine=new PayloadCandidate(plan.Version,contentsDir,true,"Machine baseline",PayloadOrigin.Machine); }
                var user=new List<PayloadCandidate>();
                // Folders whose names are not strict four-part versions are skipped and not
                // recorded.
                if(Directory.Exists(userRoot)) foreach(string generation in Directory.GetDirectories(userRoot))
                    if(PayloadVerifier.TryVersion(Path.GetFileName(generation),out Version generationVersion))
                    {
                        var result=PayloadVerifier.VerifyCached(generation,year,isTrustedLeafSigned,fileVersion,cache);
                        // CacheHit depends on the exact reason text VerifyCached returns for a
                        // hit.
                        plan.Verified.Add(new PluginLoaderPlan.VerifiedGeneration { Directory=generation, CacheHit=result.Reason=="cache hit" });
                        if(!result.Valid) plan.Rejected.Add(new PluginLoaderPlan.RejectedGeneration{Directory=generation,Reason=result.Reason});
                        // Invalid generations are still passed on, and PayloadSelector ignores
                        // them.
                        user.Add(new PayloadCandidate(result.Version,generation,result.Valid,result.Reason,PayloadOrigin.User));
                    }
                var selected=PayloadSelector.Select(year,machine,user,guard.Quarantined);
                if(selected.Chosen!=null)
                {
                    var chosen=selected.Chosen;
                    // The machine DLL keeps its installed path. A user payload resolves to
                    // Contents/<year>/ObteVio<year>.dll under its generation folder.
                    plan.DllPath=chosen.Origin==PayloadOrigin.Machine?machineDll:Path.Combine(chosen.Directory,"Contents",yearText,"ObteVio"+yearText+".dll");
                    plan.Version=chosen.Version; plan.Origin=chosen.Origin; plan.Reason=selected.Reason;
                }
            }
            catch(Exception ex)
            {
                plan.DllPath=machineDll!=null&&File.Exists(machineDll)?machineDll:null;
                // Keeps any version read earlier if the machine candidate was never built.
                plan.Version=machine==null?plan.Version:machine.Version;
                // Origin is Machine even when DllPath is null.
                plan.Origin=PayloadOrigin.Machine;
                plan.Reason="Loader planning failed ("+ex.GetType().Name+"); "+(plan.DllPath==null?"no machine DLL is available.":"using the machine baseline.");
            }
            return plan;
        }
    }
}
