using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace ObteVio.Diagnostics
{
    /// <summary>
    /// Probes RalreLio.run against a single matrix shape, returning a structured result
    /// so a run-driver can identify which of {rows, cols, activePanels, stringLen} drives a
    /// given solver error without depending on a live AutoCAD instance to capture the debug
    /// trace. Standalone: takes no input from the live pipeline.
    /// </summary>
    public static class StringerSmokeProbe
    {
        // Cached, shared across probes. Loading Stringer.dll fresh per call would
        // trigger duplicate type-identity issues against the already-loaded copy;
        // caching the Assembly instance keeps every probe pulling from the same type.
        private static Assembly _stringerAsm;
        /// <summary>
        /// Both cached fields are set without a lock, so two probes starting at once may each load
        /// the method. The assembly path is the same for both.
        /// </summary>
        private static MethodInfo _runMethod;

        /// <summary>
        /// Locate Stringer.dll. Probes alongside this DLL, then walks up to 6 parent dirs
        /// looking for Lib/Stringer.dll or directly at the parent (the test-project layout).
        /// Falls back to known absolute development repository paths. Returns null when
        /// every candidate misses.
        /// </summary>
        public static string FindStringerDll()
        {
            var candidates = new System.Collections.Generic.List<string>();
            try
            {
                // Location can be empty for an assembly loaded from bytes; in that case only the
                // fixed fallbacks below are tried.
                string myDir = System.IO.Path.GetDirectoryName(typeof(StringerSmokeProbe).Assembly.Location);
                if (!string.IsNullOrEmpty(myDir))
                {
                    candidates.Add(System.IO.Path.Combine(myDir, "Stringer.dll"));
                    candidates.Add(System.IO.Path.Combine(myDir, "Lib", "Stringer.dll"));
                    var probe = new System.IO.DirectoryInfo(myDir);
                    // The loop checks this directory plus five parents. The loop stops early at
                    // the root when Parent becomes null.
                    for (int i = 0; i < 6 && probe != null; i++, probe = probe.Parent)
                    {
                        candidates.Add(System.IO.Path.Combine(probe.FullName, "Lib", "Stringer.dll"));
                        candidates.Add(System.IO.Path.Combine(probe.FullName, "Stringer.dll"));
                    }
                }
            }
            catch { }
            // Hard-coded fallbacks - the development repository paths.
            candidates.Add(@"C:\Users\ralronor\OneDrive\Documents\GitHub\Branch2025\Lib\Stringer.dll");
            candidates.Add(@"C:\Users\ralronor\OneDrive\Documents\GitHub\Branch2025\Tests\bin\Debug\net8.0-windows\Stringer.dll");
            candidates.Add(@"C:\Users\ralronor\OneDrive\Documents\GitHub\Branch2025\Tests\bin\Release\net8.0-windows\Stringer.dll");
            // The first existing path wins, so the order in which candidates are added is the
            // search priority.
            foreach (var c in candidates)
            {
                if (!string.IsNullOrEmpty(c) && System.IO.File.Exists(c)) return c;
            }
            return null;
        }

        private static MethodInfo LoadRun()
        {
            // Once cached, later calls skip the file search, even if a different Stringer.dll
            // appears afterwards.
            if (_runMethod != null) return _runMethod;
            string dllPath = FindStringerDll();
            if (dllPath == null) throw new System.IO.FileNotFoundException("Stringer.dll not found in any known location");
            // LoadFrom returns the already loaded assembly when the same path is loaded again.
            // That is what keeps type identity stable across probes.
            _stringerAsm = Assembly.LoadFrom(dllPath);
            var leafType = _stringerAsm.GetType("Stringer.RalreLio", throwOnError: true);
            // Try the exact (string, bool) overload first, instance or static.
            _runMethod = leafType.GetMethod("run",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static,
                binder: null,
                types: new[] { typeof(string), typeof(bool) },
                modifiers: null);
            // The scan covers the case where the exact lookup returns null: it takes the first
            // public method named run with a (string, bool) signature.
            if (_runMethod == null)
            {
                // Fallback: scan the public methods for a run with the right signature.
                foreach (var m in leafType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                {
                    if (m.Name == "run")
                    {
                        var ps = m.GetParameters();
                        if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(bool))
                        {
                            _runMethod = m;
                            break;
                        }
                    }
                }
            }
            if (_runMethod == null) throw new MissingMethodException("Stringer.RalreLio.run(string, bool) not found");
            return _runMethod;
        }

        private static string InvokeRun(string json, bool suppressZigZag)
        {
            var runM = LoadRun();
            // When run is an instance method, the class needs a public parameterless constructor.
            // A new instance is made for every call, so no state carries over between probes.
            object instance = runM.IsStatic ? null : Activator.CreateInstance(_stringerAsm.GetType("Stringer.RalreLio"));
            // A result that is not a string becomes null, and Probe treats null the same as an
            // empty result.
            return runM.Invoke(instance, new object[] { json, suppressZigZag }) as string;
        }

        /// <summary>
        /// Build the matrix JSON the live caller would submit: <paramref name="rows"/>
        /// by <paramref name="cols"/> panels, <paramref name="stringLen"/> as the requested
        /// string length. The first <paramref name="activePanels"/> panels carry
        /// Code=1 (active) and panels beyond carry Code=0 (empty cells that should be skipped).
        /// </summary>
        public static JObject BuildMatrixJson(int rows, int cols, int activePanels, int stringLen)
        {
            var root = new JObject();
            root["Dwgname"] = "smoke";
            // Sequences holds one entry, the requested string length, and not a list of lengths.
            root["Sequences"] = new JArray(stringLen);
            root["Modify"] = new JArray();
            var rowsJ = new JArray();
            int panelIndex = 0;
            for (int r = 0; r < rows; r++)
            {
                var panelsJ = new JArray();
                for (int c = 0; c < cols; c++)
                {
                    // The indices run row-major. For example, with cols 13 and 151 active panels,
                    // row 11 holds P0143 to P0150 in its first eight cells and the last five cells
                    // are empty.
                    var p = new JObject {
                        ["Code"] = panelIndex < activePanels ? 1 : 0,
                        ["Id"] = panelIndex < activePanels ? $"P{panelIndex:D4}" : "",
                        ["Seq"] = 0,
                        ["InverterId"] = -1,
                        ["StringInputNumber"] = 0
                    };
                    // The counter stops at activePanels. Once the active panels are used up, every
                    // remaining cell is empty and has an empty Id.
                    if (panelIndex < activePanels) panelIndex++;
                    panelsJ.Add(p);
                }
                var rowObj = new JObject { ["Panels"] = panelsJ };
                rowsJ.Add(rowObj);
            }
            root["Rows"] = rowsJ;
            return root;
        }

        /// <summary>
        /// Pad the matrix JSON the same way the live plugin does:
        /// full empty panel rows on top and bottom, one empty panel inserted at the start
        /// and one appended at the end of each row. The solver assumes this perimeter
        /// formatting. The column count is computed from the first row's panel count.
        /// </summary>
        public static void PadMatrixJsonForSolver(JObject jsonObj)
        {
            JObject emptyPanel() => new JObject {
                ["Code"] = 0, ["Id"] = "", ["Seq"] = 0, ["InverterId"] = -1, ["StringInputNumber"] = 0
            };
            var rows = jsonObj["Rows"] as JArray;
            // A matrix that is null or has no rows is left unpadded, with no border rows added.
            if (rows == null || rows.Count == 0) return;
            int origRow0Count = (rows[0]?["Panels"] as JArray)?.Count ?? 0;
            // The width is taken from row 0 alone. If the rows have uneven widths, the border rows
            // match the first row and not the others.
            int newColCount = origRow0Count + 2;
            JObject createEmptyRow()
            {
                var newRow = new JObject();
                var np = new JArray();
                for (int i = 0; i < newColCount; i++) np.Add(emptyPanel());
                newRow["Panels"] = np;
                return newRow;
            }
            foreach (var row in rows)
            {
                var panels = row["Panels"] as JArray;
                if (panels == null) continue;
                // Columns are padded before the top and bottom rows are inserted, so the new rows
                // are not padded a second time. For example, 13x10 becomes 15x12.
                panels.Insert(0, emptyPanel());
                panels.Add(emptyPanel());
            }
            rows.Insert(0, createEmptyRow());
            rows.Add(createEmptyRow());
        }

        public class ProbeResult
        {
            public int StringLen { get; set; }
            public int RowsIn { get; set; }
            public int ColsIn { get; set; }
            public int ActivePanelsIn { get; set; }
            public bool SolverReturnedNonEmpty { get; set; }
            public int SequencesCount { get; set; }  // number of entries in result.Sequences
            public int SequencesSum { get; set; }    // sum of all entries - 0 means all-zero output (no packing)
            public int StringsCount { get; set; }    // result.Strings count
            public int AssignedSeqCount { get; set; } // count of cells in result.Rows with Code=1 and Seq>0
            public string RawResponseHead { get; set; } = "";
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Single-shape probe. Builds the input, runs the solver, parses the response, and
        /// reports how much of the matrix was packed. All exceptions are captured into
        /// <see cref="ProbeResult.Error"/> instead of propagating - this lets a sweep call
        /// run the probe across many shapes without aborting on the first failure.
        /// </summary>
        public static ProbeResult Probe(int rows, int cols, int activePanels, int stringLen,
                                        bool suppressZigZag = true)
        {
            var r = new ProbeResult { StringLen = stringLen, RowsIn = rows, ColsIn = cols, ActivePanelsIn = activePanels };
            try
            {
                var jsonObj = BuildMatrixJson(rows, cols, activePanels, stringLen);
                PadMatrixJsonForSolver(jsonObj);
                string jsonString = jsonObj.ToString();
                string resultStr = InvokeRun(jsonString, suppressZigZag);
                // An empty reply returns early, leaving the counters at 0 and Error empty, so it
                // is distinguishable from an exception.
                if (string.IsNullOrEmpty(resultStr))
                {
                    r.SolverReturnedNonEmpty = false;
                    return r;
                }
                r.SolverReturnedNonEmpty = true;
                // Only the first 400 characters are kept, to keep sweep reports small.
                r.RawResponseHead = resultStr.Length > 400 ? resultStr.Substring(0, 400) : resultStr;
                var responseObj = JObject.Parse(resultStr);
                var seqJ = responseObj["Sequences"] as JArray;
                if (seqJ != null)
                {
                    r.SequencesCount = seqJ.Count;
                    foreach (var s in seqJ)
                    {
                        // Sequence entries that are not integers are skipped one by one instead of
                        // aborting the sum.
                        try { r.SequencesSum += (int)s; } catch { }
                    }
                }
                var strJ = responseObj["Strings"] as JArray;
                if (strJ != null) r.StringsCount = strJ.Count;
                var rowsJ = responseObj["Rows"] as JArray;
                if (rowsJ != null)
                {
                    foreach (var row in rowsJ)
                    {
                        var panelsJ = row?["Panels"] as JArray;
                        if (panelsJ == null) continue;
                        foreach (var p in panelsJ)
                        {
                            int code = 0, seq = 0;
                            try { code = (int)p["Code"]; } catch { }
                            try { seq = (int)p["Seq"]; } catch { }
                            // Only active cells that received a sequence number count. Padding
                            // cells have Code 0 and are never counted.
                            if (code == 1 && seq > 0) r.AssignedSeqCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps the solver's own exception in TargetInvocationException, so its
                // inner exception carries the real cause.
                var inner = ex.InnerException ?? ex;
                r.Error = inner.GetType().Name + ": " + inner.Message;
                // Append the first stack frame for the report, if available.
                if (inner.StackTrace != null)
                {
                    var firstFrame = inner.StackTrace.Split('\n').FirstOrDefault()?.Trim();
                    if (!string.IsNullOrEmpty(firstFrame)) r.Error += " @ " + firstFrame;
                }
            }
            return r;
        }

        /// <summary>
        /// Sweep the named Obretro-class shapes through the solver: a 13x13 shape with
        /// 151 active panels and a 13x10 shape with 125 active panels, each under a
        /// 22-26 stringLen. Failures are captured into <see cref="ProbeResult.Error"/>.
        /// </summary>
        public static System.Collections.Generic.List<ProbeResult> RunObretroSweep()
        {
            int[] stringLens = { 22, 23, 24, 25, 26 };
            var results = new System.Collections.Generic.List<ProbeResult>();
            // 151 active panels fill 11 rows of 13 plus 8 cells, leaving 18 empty cells. In the
            // 13x10 shape, 125 panels leave 5 empty cells.
            foreach (int sl in stringLens) results.Add(Probe(rows: 13, cols: 13, activePanels: 151, stringLen: sl));
            foreach (int sl in stringLens) results.Add(Probe(rows: 13, cols: 10, activePanels: 125, stringLen: sl));
            return results;
        }
    }
}
