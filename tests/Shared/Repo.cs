using System;
using System.Diagnostics;
using System.IO;

namespace ObteVio.Tests
{
    /// <summary>Where the build put the host and the plug-ins (out/ at the checkout's root), and a way to run the host.</summary>
    public static class Repo
    {
        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "ObteVio.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public static string Out => Path.Combine(Root, "out");

        /// <summary>Runs the stand-in host under Mono with the script on standard input; returns what it printed.</summary>
        public static string RunHost(string script, string home, params string[] plugins)
        {
            var args = "\"" + Path.Combine(Out, "acad-standin.exe") + "\"";
            foreach (var p in plugins) args += " \"" + Path.Combine(Out, p) + "\"";
            var info = new ProcessStartInfo("mono", args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            if (home != null) { info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share"); }
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(script);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(300000)) { process.Kill(); throw new TimeoutException("host did not finish"); }
                return output + error.Result;
            }
        }
    }
}
