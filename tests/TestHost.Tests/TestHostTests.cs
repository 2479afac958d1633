/*
 * Drives the test host plug-in over its named pipe. PipeHost launches the host under Mono and
 * waits for the pipe-ready file the plug-in writes. It then connects and exchanges one JSON line
 * per request and one per reply. The tests cover token authentication, drawing queries and
 * commands with automation on, and the limits that apply when automation is off and the loader
 * plug-in is loaded. Each PipeHost uses its own HOME, so a sentinel file left by another run is
 * never found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>The stand-in host with ObteVio.TestHost loaded, and one client connection to its pipe.</summary>
    internal sealed class PipeHost : IDisposable
    {
        private readonly Process process;
        private readonly string home = Path.Combine(Path.GetTempPath(), "bthost-" + Guid.NewGuid().ToString("N"));
        private readonly NamedPipeClientStream pipe;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        public readonly string Token;

        /// <param name="plugins">Loaded before the test host (with the plug-in, automation must stay off).</param>
        public PipeHost(bool automation, params string[] plugins)
        {
            // Each path is quoted and followed by a space. Extra plug-ins come first and the test
            // host plug-in comes last.
            var args = string.Concat(new[] { "acad-standin.exe" }.Concat(plugins).Concat(new[] { "ObteVio.TestHost.dll" }).Select(f => "\"" + Path.Combine(Repo.Out, f) + "\" "));
            var info = new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            // Automation is passed as "1" or "0". The plug-in test runs with it off.
            info.EnvironmentVariables["BRANCH_AUTOMATION"] = automation ? "1" : "0";
            process = Process.Start(info);
            // Standard output is read and discarded so the host never blocks on a full output
            // pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            // The host publishes its pipe in a pipe-ready sentinel: version, pipe, pid, time, token.
            var dir = Path.Combine(home, "data", "BranchTestHost");
            string[] fields = null;
            // Polls every 100 ms for up to 60 s. The first pipe-ready file found is split on tabs.
            for (var clock = Stopwatch.StartNew(); fields == null && clock.ElapsedMilliseconds < 60000; Thread.Sleep(100))
                fields = Directory.Exists(dir) ? Directory.GetFiles(dir, "pipe-ready-*.txt").Select(f => File.ReadAllText(f).Split('\t')).FirstOrDefault() : null;
            Assert.NotNull(fields);
            // Field 2 must be this process's id, so a file belonging to another host fails the
            // test.
            Assert.Equal(process.Id.ToString(), fields[2]);
            Token = fields[4];
            pipe = new NamedPipeClientStream(".", fields[1], PipeDirection.InOut);
            pipe.Connect(10000);
            reader = new StreamReader(pipe);
            // AutoFlush and a "\n" newline send each request at once as a single complete line.
            writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
        }

        public JObject Call(object request)
        {
            // Serialized without indentation, because an embedded newline would split the request
            // into several lines.
            writer.WriteLine(JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None));
            var line = reader.ReadLineAsync();
            // Waits up to 60 s for the single reply line, then parses it.
            Assert.True(line.Wait(60000), "no reply");
            return JObject.Parse(line.Result);
        }

        public void Dispose()
        {
            // The pipe is closed first, then stdin to end the host. The host is killed if it has
            // not exited within 30 s.
            pipe.Dispose();
            process.StandardInput.Close();
            if (!process.WaitForExit(30000)) process.Kill();
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }

    public class TestHostTests
    {
        [Fact]
        public void AfterAuthAnswersDrawingStateAndRunsCommands()
        {
            using (var host = new PipeHost(automation: true))
            {
                Assert.True((bool)host.Call(new { id = 1, op = "auth", args = new { token = host.Token } })["ok"]);
                // The first layer's name is "0".
                Assert.Equal("0", (string)host.Call(new { id = 2, op = "list_layers" })["result"]["layers"][0]["name"]);
                // Draws two segments, (0,0)-(10,0) and (10,0)-(10,5). The trailing space ends the
                // LINE command.
                var run = host.Call(new { id = 3, op = "run_and_wait", args = new { command = "_.LINE 0,0 10,0 10,5 " } });
                Assert.Equal("ended", (string)run["result"]["outcome"]);
                Assert.Equal(0, (int)run["result"]["cmdactive"]);
                var lines = (JArray)host.Call(new { id = 4, op = "dump_entities", args = new { types = new[] { "Line" } } })["result"]["entities"];
                Assert.Equal(2, lines.Count);
                // The second segment's bounding box tops out at (10, 5, 0).
                Assert.Equal(new[] { 10.0, 5.0, 0.0 }, lines[1]["bbox"]["max"].ToObject<double[]>());
            }
        }

        [Fact]
        public void ViewportTransformAfterZoomToLayerReportsTheLayersView()
        {
            using (var host = new PipeHost(automation: true))
            {
                host.Call(new { id = 1, op = "auth", args = new { token = host.Token } });
                // A single line from (1000,2000) to (1100,2040), whose midpoint is (1050, 2020).
                host.Call(new { id = 2, op = "run_and_wait", args = new { command = "_.LINE 1000,2000 1100,2040 " } });
                Assert.True((bool)host.Call(new { id = 3, op = "zoom_to_layer", args = new { layer = "0", margin = 0.1 } })["result"]["ok"]);
                var view = host.Call(new { id = 4, op = "viewport_transform" })["result"];
                Assert.Equal(new[] { 1050.0, 2020.0, 0.0 }, view["center"].ToObject<double[]>());
                // 120 is the line's 100-unit x extent plus 0.1 of it on each side (100 × 1.2),
                // compared to 6 decimal places.
                Assert.Equal(120.0, (double)view["width"], 6);
            }
        }

        [Fact]
        public void RefusesRequestsWithoutTheSessionTokenAndUnknownArguments()
        {
            using (var host = new PipeHost(automation: true))
            {
                // Any op sent before auth is refused.
                Assert.StartsWith("auth required", (string)host.Call(new { id = 1, op = "ping" })["err"]);
                // The right token with one extra character still fails.
                Assert.StartsWith("auth failed", (string)host.Call(new { id = 2, op = "auth", args = new { token = host.Token + "0" } })["err"]);
                // Omitting args fails the same way.
                Assert.StartsWith("auth failed", (string)host.Call(new { id = 3, op = "auth" })["err"]);
                Assert.True((bool)host.Call(new { id = 4, op = "auth", args = new { token = host.Token } })["ok"]);
                // The error names the unexpected argument and lists the ones move_entity accepts.
                Assert.Equal("unknown arg: index. expected: handle, dx, dy, dz", (string)host.Call(new { id = 5, op = "move_entity", args = new { index = 1 } })["err"]);
                Assert.Equal("unknown op: nope", (string)host.Call(new { id = 6, op = "nope" })["err"]);
            }
        }

        [Fact]
        public void BesideThePlugInWantsTheTokenOnEveryRequestReadsItsDrawingStateAndRefusesArbitraryCode()
        {
            using (var host = new PipeHost(false, "ObteVio.Loader2024.dll"))
            {
                // A wrong token fails even with the plug-in loaded.
                Assert.StartsWith("auth failed", (string)host.Call(new { id = 1, op = "auth", args = new { token = "0" } })["err"]);
                Assert.True((bool)host.Call(new { id = 2, op = "auth", args = new { token = host.Token } })["ok"]);
                // Even after auth, a request without its own token field is refused as
                // unauthorized.
                Assert.Equal("unauthorized", (string)host.Call(new { id = 3, op = "plugin_info" })["err"]);
                Assert.Equal("ObteVio2024", (string)host.Call(new { id = 4, op = "plugin_info", token = host.Token })["result"]["assemblyName"]);
                // The plug-in's DrawingProperties saves the zone; the host reads it back as the plug-in's DrawingPropertiesJson.
                host.Call(new { id = 5, op = "add_electrical_zone", args = new { name = "Z1", panel_handles = new[] { "1A" } }, token = host.Token });
                // The zone saved through the plug-in is read back from the drawing properties by
                // name and panel handle.
                var zone = host.Call(new { id = 6, op = "get_drawing_properties", token = host.Token })["result"]["values"]["ElectricalZones"][0];
                Assert.Equal("Z1 1A", zone["Name"] + " " + zone["PanelHandles"][0]);
                // Running arbitrary commands is refused in this mode.
                Assert.StartsWith("run refused", (string)host.Call(new { id = 7, op = "run", args = new { command = "LINE" }, token = host.Token })["err"]);
                // run_and_wait and lisp_eval each report that they are disabled in shipped mode.
                foreach (var op in new[] { "run_and_wait", "lisp_eval" })
                    Assert.Equal("op '" + op + "' is disabled in shipped mode", (string)host.Call(new { id = 8, op, token = host.Token })["err"]);
                // The committed-state read is refused because automation is off.
                Assert.EndsWith("rooftop operations require automation mode", (string)host.Call(new { id = 9, op = "read_committed_state", token = host.Token })["err"]);
            }
        }
    }
}
