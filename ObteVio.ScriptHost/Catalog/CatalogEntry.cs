/*
 * Holds one catalog record for a tool package: its identity, digest, source, decision and reason,
 * plus a manifest kept as a private deep copy. The constructor clears Runnable unless the decision
 * is Accept.
 */
using System;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost.Package;
using ObteVio.ScriptHost.Security;

namespace ObteVio.ScriptHost.Catalog
{
    public sealed class CatalogEntry
    {
        private readonly JObject manifest;

        public CatalogEntry(string name,string version,string packageDigest,EnvelopeSource source,ToolDecision decision,string reason,JObject manifest,bool runnable,string keyId=null)
        {
            Name=name;Version=version;PackageDigest=packageDigest;Source=source;Decision=decision;Reason=reason;
            // Cloning here and in the Manifest getter keeps callers from changing the stored JSON;
            // a null manifest stays null.
            this.manifest=(JObject)manifest?.DeepClone();Runnable=runnable&&decision==ToolDecision.Accept;KeyId=keyId;
        }
        public string Name{get;}public string Version{get;}public string PackageDigest{get;}
        public EnvelopeSource Source{get;}public ToolDecision Decision{get;}public string Reason{get;}
        public JObject Manifest=>(JObject)manifest?.DeepClone();public bool Runnable{get;internal set;}public string KeyId{get;}
        internal ToolPackage Package{get;set;}
    }
}
