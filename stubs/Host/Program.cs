// The stand-in host program for AutoCAD (AutoCAD is not rebuilt). Usage:
//   mono acad-standin.exe [--script file.scr] plugin.dll [plugin.dll ...]
// It loads each plug-in as NETLOAD does, opens an empty drawing, then reads script lines (from the
// file, else standard input): a line naming a command runs it; the lines after it answer its prompts.
using System;
using System.IO;
using System.Linq;

namespace AcadStandIn.Host
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string script = null;
            var plugins = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else plugins.Add(args[i]);
            }
            // A .NET host sets this for the programs it starts; scripts compiled in the session read it.
            AppDomain.CurrentDomain.SetData("TRUSTED_PLATFORM_ASSEMBLIES", FrameworkAssemblies());
            // Windows gives AutoCAD TEMP and TMP; where they are unset they name the system temp folder.
            foreach (var name in new[] { "TEMP", "TMP" })
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) Environment.SetEnvironmentVariable(name, Path.GetTempPath());
            Session.NewDrawing();
            foreach (var plugin in plugins)
            {
                try { Session.NetLoad(plugin); }
                catch (Exception ex) { Session.Write("NETLOAD failed for " + plugin + ": " + ex + "\n"); }
            }
            using (var reader = script != null ? new StreamReader(script) : Console.In)
                Session.RunScript(reader);
            Session.RaiseIdle();
            Session.Terminate();
            return 0;
        }

        /// <summary>The framework's own assemblies, joined with the path separator as the .NET host gives them.</summary>
        private static string FrameworkAssemblies()
        {
            var dir = Path.GetDirectoryName(typeof(object).Assembly.Location);
            var facades = Path.Combine(dir, "Facades");
            var files = Directory.GetFiles(dir, "*.dll").Concat(Directory.Exists(facades) ? Directory.GetFiles(facades, "*.dll") : new string[0]);
            return string.Join(Path.PathSeparator.ToString(), files);
        }
    }
}
