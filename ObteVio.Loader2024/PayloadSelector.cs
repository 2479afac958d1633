/*
 * Picks the payload generation to load for a year. The machine baseline stands unless a user
 * candidate passes every eligibility check and has a strictly higher version; the candidate and
 * result types carry verification outcomes into that choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    internal sealed class PayloadCandidate
    {
        public Version Version{get;set;} public string Directory{get;set;} public bool Valid{get;set;} public string Reason{get;set;} public PayloadOrigin Origin{get;set;}
        public PayloadCandidate() { }
        public PayloadCandidate(Version version,string directory,bool valid,string reason,PayloadOrigin origin) { Version=version; Directory=directory; Valid=valid; Reason=reason; Origin=origin; }
    }
    internal sealed class PayloadVerificationResult
    {
        public bool Valid{get;internal set;} public Version Version{get;internal set;} public string Reason{get;internal set;}
    }
    internal sealed class PayloadSelectionResult { public PayloadCandidate Chosen{get;internal set;} public string Reason{get;internal set;} }
    internal static class PayloadSelector
    {
        public static PayloadSelectionResult Select(int year,PayloadCandidate machine,IEnumerable<PayloadCandidate> user,ISet<Version> quarantined)
        {
            var best=machine;
            try
            {
                if(user!=null) foreach(var candidate in user)
                    if(candidate!=null&&candidate.Origin==PayloadOrigin.User&&candidate.Valid&&candidate.Version!=null&&candidate.Version.Revision>=0&&(quarantined==null||!quarantined.Contains(candidate.Version))&&(best==null||best.Version==null||candidate.Version>best.Version)) best=candidate;
            }
            catch { best=machine; }
            // The reason text depends only on whether best is still the same object that was
            // passed as machine.
            return new PayloadSelectionResult{Chosen=best,Reason=ReferenceEquals(best,machine)?"Machine baseline selected for "+year.ToString(CultureInfo.InvariantCulture)+"; no newer eligible user payload.":"Newer verified user payload selected for "+year.ToString(CultureInfo.InvariantCulture)+"."};
        }
    }
}
