using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Crash and quarantine state of per-user payload starts, kept in "load-state.json" under the
    /// user root. A start is begun before a user build is loaded and confirmed healthy once
    /// AutoCAD goes idle. A start still open when the next session makes its guard is a crash:
    /// PendingCrashVersion reports it and Quarantine keeps that version out of every later
    /// selection. The version last confirmed healthy is LastGoodVersion, which publishing and
    /// pruning leave in place. The state does not tell a crashed start from one still running in
    /// another session, so a second session started before the first goes idle also reads the
    /// open start as a crash.
    /// </summary>
    internal sealed class PayloadStartGuard
    {
        const int Limit=65536;
        const int QuarantineLimit=256;
        const string Schema="leaf.plugin-load-state.v1";
        const string StateName="load-state.json";
        const string LockName=".load-state.lock";
        readonly string root;
        State state;

        sealed class State
        {
            public Version LastGood;
            public SortedSet<Version> Quarantined=new SortedSet<Version>();
            public string Attempt;
            public Version Pending;
            public string PendingSince;
        }

        /// <summary>
        /// Only reads the state, without taking the lock, so a caller that already holds
        /// ".load-state.lock" (publishing) can make a guard. A missing, malformed or linked state
        /// file reads as empty.
        /// </summary>
        public PayloadStartGuard(string userRoot)
        {
            root=Path.GetFullPath(userRoot);
            state=Read();
        }

        public Version LastGoodVersion{get{return state.LastGood;}}

        public ISet<Version> Quarantined{get{return new HashSet<Version>(state.Quarantined);}}

        /// <summary>The version of a start that was begun and never confirmed or abandoned, or null.</summary>
        public Version PendingCrashVersion(){return state.Pending;}

        /// <summary>
        /// Records an open start for the version and returns its attempt id. Only one start is
        /// open at a time; a newer one replaces it.
        /// </summary>
        public string BeginStart(Version version)
        {
            if(version==null)throw new ArgumentNullException(nameof(version));
            string attempt=Guid.NewGuid().ToString("N");
            Change(s=>{s.Attempt=attempt;s.Pending=new Version(version.ToString(4));s.PendingSince=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);});
            return attempt;
        }

        /// <summary>
        /// Closes the open start as healthy and makes its version the last good one. Throws when
        /// the attempt is no longer the open one, since its version was then not confirmed.
        /// </summary>
        public void ConfirmHealthy(string attempt)
        {
            Change(s=>{
                if(attempt==null||s.Attempt!=attempt)throw new InvalidOperationException("Start attempt "+attempt+" is not open.");
                s.LastGood=s.Pending;ClearStart(s);
            });
        }

        /// <summary>
        /// Closes the open start without a verdict, so its version stays eligible. An attempt that
        /// is no longer open leaves the state as it is.
        /// </summary>
        public void Abandon(string attempt)
        {
            if(attempt==null)return;
            Change(s=>{if(s.Attempt==attempt)ClearStart(s);});
        }

        /// <summary>
        /// Adds the version to the quarantined set and closes an open start of that version. Only
        /// the highest 256 quarantined versions are kept, so the file stays within its size limit.
        /// </summary>
        public void Quarantine(Version version)
        {
            if(version==null)throw new ArgumentNullException(nameof(version));
            Change(s=>{
                var v=new Version(version.ToString(4));
                s.Quarantined.Add(v);
                while(s.Quarantined.Count>QuarantineLimit)s.Quarantined.Remove(s.Quarantined.Min);
                if(v.Equals(s.Pending))ClearStart(s);
            });
        }

        static void ClearStart(State s){s.Attempt=null;s.Pending=null;s.PendingSince=null;}

        /// <summary>
        /// Re-reads the state under the lock so changes made by another session since this guard
        /// was made are kept, applies the change, and swaps the file in whole.
        /// </summary>
        void Change(Action<State> change)
        {
            PayloadVerifier.CreateSafeDirectory(root);
            using(PayloadVerifier.Lock(root,LockName))
            {
                var current=Read();
                change(current);
                Write(current);
                state=current;
            }
        }

        State Read()
        {
            var result=new State();
            try
            {
                string path=Path.Combine(root,StateName);
                if(!File.Exists(path))return result;
                var obj=PayloadVerifier.ReadObject(path,Limit);
                if(PayloadVerifier.StringValue(obj["schema"])!=Schema)return result;
                Version version;
                if(PayloadVerifier.TryVersion(PayloadVerifier.StringValue(obj["last_good"]),out version))result.LastGood=version;
                var quarantined=obj["quarantined"] as PayloadJsonArray;
                // An unreadable entry is skipped, so one bad entry does not release the others.
                if(quarantined!=null)foreach(PayloadJsonValue item in quarantined)if(PayloadVerifier.TryVersion(PayloadVerifier.StringValue(item),out version))result.Quarantined.Add(version);
                var start=obj["start"];
                string attempt=start==null?null:PayloadVerifier.StringValue(start["attempt"]);
                if(attempt!=null&&attempt.Length==32&&attempt.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'))&&PayloadVerifier.TryVersion(PayloadVerifier.StringValue(start["version"]),out version))
                {result.Attempt=attempt;result.Pending=version;result.PendingSince=PayloadVerifier.StringValue(start["begun_utc"]);}
            }
            catch{return new State();}
            return result;
        }

        void Write(State s)
        {
            var quarantined=new PayloadJsonArray();
            foreach(var v in s.Quarantined)quarantined.Add(v.ToString(4));
            var document=new PayloadJsonObject{["schema"]=Schema};
            if(s.LastGood!=null)document["last_good"]=s.LastGood.ToString(4);
            document["quarantined"]=quarantined;
            if(s.Attempt!=null)document["start"]=new PayloadJsonObject{["attempt"]=s.Attempt,["version"]=s.Pending.ToString(4),["begun_utc"]=s.PendingSince};
            var bytes=Encoding.UTF8.GetBytes(document.ToString());
            if(bytes.Length>Limit)throw new InvalidDataException("Load state too large.");
            string destination=Path.Combine(root,StateName),temporary=null;
            try
            {
                if(File.Exists(destination))PayloadVerifier.NoReparse(destination);
                // Written to a unique temp file, flushed, then swapped in, so a reader sees either
                // the old state or the new one.
                temporary=Path.Combine(root,".load-state-"+Guid.NewGuid().ToString("N")+".tmp");
                using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
                if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination);
            }
            finally{try{if(temporary!=null&&File.Exists(temporary))File.Delete(temporary);}catch{}}
        }
    }
}
