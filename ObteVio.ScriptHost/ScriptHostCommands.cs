/*
 * Connects the script host to the AutoCAD command line. Configure stores a catalog and the full
 * plugin path in one static field. ListTools and RunTool each copy that field into a local once
 * and report LEAF_TOOL_HOST_UNCONFIGURED while it is null. ListTools prints a host line, one JSON
 * line per refreshed catalog entry and an end count. RunTool prompts for a tool name and JSON
 * args, passes them to ToolArgsParser.RunCore with factories for the drawing session and the tool
 * globals, and prints the one line RunCore returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.ScriptHost.Catalog;
using ObteVio.ScriptHost.Run;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost;

public static class ScriptHostCommands
{
    /// <summary>
    /// Configure replaces this reference whole, and each reader copies it to a local first, so one
    /// command works with a single configuration throughout.
    /// </summary>
    private static Configuration configuration;
    /// <summary>
    /// Both null checks run before the field is assigned, so a throwing call leaves the previous
    /// configuration in place; GetFullPath makes the path absolute for VersionOf's comparison with
    /// loaded assembly locations.
    /// </summary>
    public static void Configure(ToolCatalog catalog, string pluginAssemblyPath) { configuration = new Configuration(catalog ?? throw new ArgumentNullException(nameof(catalog)), Path.GetFullPath(pluginAssemblyPath ?? throw new ArgumentNullException(nameof(pluginAssemblyPath)))); }

    /// <summary>
    /// Formatting.None keeps the entry on a single line after the marker, with any newlines inside
    /// values escaped; source is lowercased and decision uses the stable code from ToolDecisions.
    /// </summary>
    public static string FormatEntryLine(CatalogEntry entry)
    {
        return "LEAF_TOOL_ENTRY " + new JObject
        {
            ["name"] = entry.Name,
            ["version"] = entry.Version,
            ["source"] = entry.Source.ToString().ToLowerInvariant(),
            ["decision"] = ToolDecisions.Code(entry.Decision),
            ["reason"] = entry.Reason,
            ["key_id"] = entry.KeyId,
            ["package_digest"] = entry.PackageDigest
        }.ToString(Formatting.None);
    }

    public static string FormatResultLine(ToolResult result){ return ToolArgsParser.FormatResultLine(result); }
    /// <summary>
    /// Example: name "a" with message "x\r\ny" gives "[tool a] x\n[tool a] y", so every message
    /// line carries the prefix; a null name or message counts as empty, and CR or LF in the name
    /// become spaces.
    /// </summary>
    public static string FormatToolLog(string name, string message)
    {
        // Tool output must not be able to forge LEAF_ protocol lines, so the marker is rewritten in both the name and the message.
        var safeName = (name ?? "").Replace("LEAF_", "LEAF-").Replace('\r', ' ').Replace('\n', ' '); var prefix = "[tool " + safeName + "] "; var lines = (message ?? "").Replace("LEAF_", "LEAF-").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'); return prefix + string.Join("\n" + prefix, lines);
    }
    public static string FormatHostLine(string pluginPath, string pluginVersion, string scriptHostVersion)
    { return "LEAF_TOOL_HOST " + new JObject { ["plugin_path"] = pluginPath, ["plugin_version"] = pluginVersion, ["scripthost_version"] = scriptHostVersion }.ToString(Formatting.None); }

    public static void ListTools(Editor ed)
    {
        // Unconfigured, only the marker is written, with no host line, entries or end count.
        var current = configuration; if (current == null) { ed.WriteMessage("\nLEAF_TOOL_HOST_UNCONFIGURED"); return; }
        ed.WriteMessage("\n" + FormatHostLine(current.PluginPath, VersionOf(current.PluginPath), VersionOf(typeof(ScriptHostCommands).Assembly.Location)));
        // Refresh runs on every listing, and the same list supplies both the entry lines and the
        // count, so the count always equals the entry lines written.
        var entries = current.Catalog.Refresh(); foreach (var entry in entries) { ed.WriteMessage("\n" + FormatEntryLine(entry)); }
        ed.WriteMessage("\nLEAF_TOOL_ENTRIES_END " + entries.Count);
    }

    public static void RunTool(Document doc)
    {
        var configured = configuration;
        var ed = doc.Editor;
        if (configured == null)
        {
            ed.WriteMessage("\nLEAF_TOOL_HOST_UNCONFIGURED");
            // A result line is still written so a caller always gets one; generation 1 and ok
            // false with a Malformed decision pass the ToolResult constructor checks.
            ed.WriteMessage("\n" + FormatResultLine(new ToolResult(null, null, null, 1, ToolDecision.Malformed, false, null, "tool host not configured", 0L)));
            return;
        }
        // These record which prompts succeeded, their text, the drawing directory and any prompt
        // exception, and all of them go to RunCore.
        string name = null, rawArgs = null, drawingDir = null; var haveName = false; var haveArgs = false; Exception promptFault = null;
        // Catching here means a prompt exception still reaches RunCore as promptFault, and a
        // result line is still written.
        try
        {
            var prompt = ed.GetString(new PromptStringOptions("\nTool name: ") { AllowSpaces = true }); haveName = prompt.Status == PromptStatus.OK;
            if (haveName)
            {
                // Args count as given on OK or None; how empty or absent text is treated is left
                // to RunCore.
                name = prompt.StringResult; var argsPrompt = ed.GetString(new PromptStringOptions("\nJSON args <{}>: ") { AllowSpaces = true }); haveArgs = argsPrompt.Status == PromptStatus.OK || argsPrompt.Status == PromptStatus.None; rawArgs = argsPrompt.StringResult;
                // drawingDir stays null for an unnamed drawing or a name with no directory part.
                if (doc.IsNamedDrawing) { var drawingRoot = Path.GetDirectoryName(doc.Name); if (!string.IsNullOrEmpty(drawingRoot)) { drawingDir = drawingRoot; } }
            }
        }
        catch (Exception caught) { promptFault = caught; }
        // The session and globals are passed as factories, so RunCore decides whether to create
        // them; the log tags each line with the typed tool name.
        var line = ToolArgsParser.RunCore(haveName, name, haveArgs, rawArgs, configured.Catalog, () => new ToolArgsParser.DeferredSession(gate => new AcadDrawingSession(doc, gate)), (bound, cancel, gate, services) => new ToolGlobals { Ctx = new AcadToolContext(doc, bound, new CommandLog(ed, name), cancel, services, gate) }, drawingDir, promptFault);
        ed.WriteMessage("\n" + line);
    }

    private static string VersionOf(string path)
    {
        // Prefer the informational version of the already loaded assembly at this path; otherwise fall back to the file's version resource.
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies are skipped before Location is read, and paths compare
            // case-insensitively.
            if (loaded.IsDynamic || !string.Equals(loaded.Location, path, StringComparison.OrdinalIgnoreCase)) { continue; }
            var informational = loaded.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (informational != null) { return informational; }
        }
        return FileVersionInfo.GetVersionInfo(path).FileVersion;
    }
    private sealed class Configuration { internal Configuration(ToolCatalog catalog, string path){ Catalog = catalog; PluginPath = path; } internal ToolCatalog Catalog { get; } internal string PluginPath { get; } }
    private sealed class CommandLog : IToolLog
    {
        private readonly Editor editor; private readonly string name; internal CommandLog(Editor editor, string name){ this.editor = editor; this.name = name; }
        public void Info(string msg){ editor.WriteMessage("\n" + ScriptHostCommands.FormatToolLog(name, msg)); }
        /// <summary>
        /// Warnings and errors are written exactly like info lines, with no level marker.
        /// </summary>
        public void Warn(string msg){ Info(msg); }
        public void Error(string msg){ Info(msg); }
    }
}
