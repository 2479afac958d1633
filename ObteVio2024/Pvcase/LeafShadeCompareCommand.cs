/*
 * Runs an onboard shade simulation and a PVsyst scene export one after the other inside a single
 * AutoCAD command. It switches on the heatmap and export-preview overlay layers. It then either
 * prints a one-line outcome, when running under Core Console, or opens a modeless side-by-side
 * window. Each run hands its result back through the static LastRunSummary of its command class,
 * read right after the call, so the call order matters. SetLayerVisible is shared by the command
 * and the window's toolbar buttons, which flip the two overlays.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using ObteVio.SolarProcess;
using ObteVio.SolarProcess.ShadowDoctor;
using ObteVio.Services;
using SoltaNo.ObteVio.Core;
using Telemetry = Test1.Telemetry.Telemetry;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ObteVio.Pvcase
{
    public class LeafShadeCompareCommand
    {
        /// <summary>
        /// The heatmap layer name is shared by the command and the form's buttons. The
        /// export-preview layer name is written out as a literal at each use.
        /// </summary>
        private const string HeatmapLayer = "LEAF-SHADE-HEATMAP";

        [CommandMethod("LEAFSHADECOMPARE")]
        public void LeafShadeCompare()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to report to, so the command ends
            // silently and records no telemetry.
            if (doc == null) return;
            var ed = doc.Editor;
            // Both scopes wrap the try/catch, so a failed run is still timed and closed out before
            // they are disposed.
            using (Telemetry.BeginCommandScope("LEAFSHADECOMPARE"))
            using (var scope = ObteVio.Performance.PerformanceCommandRunner.Begin("LEAFSHADECOMPARE", doc, true, true))
            {
                try
                {
                    ed.WriteMessage("\nLEAFSHADECOMPARE: running primary onboard/GPU shade simulation...");
                    // The simulation is called directly rather than through the command line, so
                    // it has finished before LastRunSummary is read. Further down, a null summary
                    // is reported as "not run" or "no summary".
                    new LeafShadeSimCommand().LeafShadeSim();
                    var shade = LeafShadeSimCommand.LastRunSummary;

                    ed.WriteMessage("\nLEAFSHADECOMPARE: exporting PVsyst fallback scene package...");
                    new LeafExportSceneCommand().LeafExportScene();
                    var export = LeafExportSceneCommand.LastRunSummary;
                    // The preview is redrawn only when the export succeeded. A null or failed
                    // export skips it and leaves any existing preview layer as it is.
                    if (export?.Succeeded == true)
                    {
                        ed.WriteMessage("\nLEAFSHADECOMPARE: drawing PVsyst export preview overlay...");
                        new LeafExportSupportCommands().LeafShowExport();
                    }

                    // Only the second call regenerates, so both layer changes cost a single regen.
                    // A layer that does not exist is skipped quietly.
                    SetLayerVisible(HeatmapLayer, true, regen: false);
                    SetLayerVisible("LEAF-EXPORT-PREVIEW", true, regen: true);

                    // bool.ToString yields "True" or "False". These flags reach telemetry on both
                    // the Core Console and the window paths, but not on the failure path.
                    var extra = new Dictionary<string, string>
                    {
                        ["onboard_succeeded"] = (shade?.Succeeded ?? false).ToString(),
                        ["fallback_succeeded"] = (export?.Succeeded ?? false).ToString(),
                    };

                    // Core Console has no UI for the window, so this path is logged as Partial
                    // even when both runs succeeded.
                    if (IsCoreConsoleProcess())
                    {
                        ed.WriteMessage("\nLEAFSHADECOMPARE: compare UI is unavailable in AutoCAD Core Console; "
                            + FormatCoreConsoleOutcome(shade, export) + "\n");
                        extra["command_status"] = "Partial";
                        extra["core_console"] = true.ToString();
                        Telemetry.TrackEvent("LEAFSHADECOMPARE", extra);
                        return;
                    }

                    ShowShadeCompareWindow(shade, export);
                    ed.WriteMessage("\nLEAFSHADECOMPARE: compare window opened. Use it to flip heatmap/export-preview overlays.\n");
                    extra["command_status"] = "Succeeded";
                    Telemetry.TrackEvent("LEAFSHADECOMPARE", extra);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFSHADECOMPARE error: " + ex.Message + "\n");
                    Telemetry.TrackEvent("LEAFSHADECOMPARE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
            }
        }

        /// <summary>
        /// Matches "accoreconsole" anywhere in the process name, ignoring case. If reading the
        /// process name throws, the result is false, so the window path is taken.
        /// </summary>
        private static bool IsCoreConsoleProcess()
        {
            try
            {
                return (System.Diagnostics.Process.GetCurrentProcess()?.ProcessName ?? "")
                    .IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the Core Console summary line. For example, a successful 12345-panel run taking
        /// 8.24 s, plus a null export, gives "onboard=ok, 12,345 panels, 8.2s; fallback=not run."
        /// The N0 grouping follows the current culture. For the export it shows DaePath first, then
        /// PvcPath.
        /// </summary>
        private static string FormatCoreConsoleOutcome(
            LeafShadeSimCommand.ShadeSimRunSummary shade,
            LeafExportSceneCommand.ExportSceneRunSummary export)
        {
            string shadeText = shade == null
                ? "not run"
                : shade.Succeeded
                    ? $"ok, {shade.PanelCount:N0} panels, {shade.RuntimeSeconds:F1}s"
                    : "failed, " + (shade.Error ?? "no details");

            string exportText = export == null
                ? "not run"
                : export.Succeeded
                    ? $"ok, {export.Rows}x{export.Cols}, {export.DaePath ?? export.PvcPath ?? "no file path"}"
                    : "failed, " + (export.Error ?? "no details");

            return "onboard=" + shadeText + "; fallback=" + exportText + ".";
        }

        /// <summary>
        /// NoInlining keeps the form construction in its own method, so it is compiled only when
        /// this method actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowShadeCompareWindow(
            LeafShadeSimCommand.ShadeSimRunSummary shade,
            LeafExportSceneCommand.ExportSceneRunSummary export)
        {
            var form = new ShadeCompareForm(shade, export);
            // A modeless dialog returns at once. The command finishes while the window stays open
            // beside the drawing.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
        }

        /// <summary>
        /// The document is locked explicitly because this is also called from the modeless form's
        /// button clicks, which run outside any command. A blank name or a missing layer changes
        /// nothing.
        /// </summary>
        internal static void SetLayerVisible(string layerName, bool visible, bool regen = true)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrWhiteSpace(layerName)) return;

            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(layerName))
                {
                    // The transaction is committed even when nothing was opened for write, which
                    // ends it normally.
                    tr.Commit();
                    return;
                }

                var layer = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                layer.IsOff = !visible;
                // A frozen layer stays hidden even when it is on, so showing a layer also thaws
                // it. Hiding a layer only turns it off and never freezes it.
                if (visible && layer.IsFrozen) layer.IsFrozen = false;
                tr.Commit();
            }

            if (regen)
            {
                // A regen failure is swallowed because the layer change has already been
                // committed.
                try { doc.Editor.Regen(); } catch { }
            }
        }

        /// <summary>
        /// Keeps both run summaries so the toolbar can open their folder and the text panes can
        /// format them.
        /// </summary>
        private sealed class ShadeCompareForm : Form
        {
            private readonly TextBox _onboard;
            private readonly TextBox _fallback;
            private readonly LeafShadeSimCommand.ShadeSimRunSummary _shade;
            private readonly LeafExportSceneCommand.ExportSceneRunSummary _export;

            public ShadeCompareForm(
                LeafShadeSimCommand.ShadeSimRunSummary shade,
                LeafExportSceneCommand.ExportSceneRunSummary export)
            {
                _shade = shade;
                _export = export;
                Text = "LEAF Shade Compare";
                StartPosition = FormStartPosition.CenterScreen;
                Size = new Size(1060, 620);
                MinimumSize = new Size(760, 460);

                var toolbar = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 42,
                    Padding = new Padding(8, 6, 8, 4),
                    WrapContents = false,
                    BackColor = Color.FromArgb(244, 246, 248),
                };

                // Each overlay button sets both layers, and only the second call regenerates, so
                // one button press causes one regen.
                AddButton(toolbar, "Onboard heatmap", () =>
                {
                    SetLayerVisible(HeatmapLayer, true, regen: false);
                    SetLayerVisible("LEAF-EXPORT-PREVIEW", false, regen: true);
                });
                AddButton(toolbar, "PVsyst preview", () =>
                {
                    SetLayerVisible(HeatmapLayer, false, regen: false);
                    SetLayerVisible("LEAF-EXPORT-PREVIEW", true, regen: true);
                });
                AddButton(toolbar, "Both", () =>
                {
                    SetLayerVisible(HeatmapLayer, true, regen: false);
                    SetLayerVisible("LEAF-EXPORT-PREVIEW", true, regen: true);
                });
                AddButton(toolbar, "Hide overlays", () =>
                {
                    SetLayerVisible(HeatmapLayer, false, regen: false);
                    SetLayerVisible("LEAF-EXPORT-PREVIEW", false, regen: true);
                });
                AddButton(toolbar, "Export folder", OpenExportFolder);
                AddButton(toolbar, "Run again", RerunCompare);

                var table = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 2,
                    Padding = new Padding(10),
                };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // A fixed 28-pixel header row sits above a content row that takes the remaining
                // height.
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                table.Controls.Add(Header("Primary: onboard/GPU sim"), 0, 0);
                table.Controls.Add(Header("Fallback: PVsyst export package"), 1, 0);

                // Both panes are filled once, at construction, and are not refreshed. Run again
                // opens a new window instead.
                _onboard = Box(FormatShadeSummary(_shade));
                _fallback = Box(FormatExportSummary(_export));
                table.Controls.Add(_onboard, 0, 1);
                table.Controls.Add(_fallback, 1, 1);

                // Docking is laid out from the last-added control backwards, so the toolbar claims
                // the top first and the table fills what is left. Adding them in the reverse order
                // would let the table slide under the toolbar.
                Controls.Add(table);
                Controls.Add(toolbar);
            }

            private static Label Header(string text)
            {
                return new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    ForeColor = Color.FromArgb(45, 45, 45),
                    TextAlign = ContentAlignment.MiddleLeft,
                };
            }

            private static TextBox Box(string text)
            {
                return new TextBox
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Font = new Font("Consolas", 9),
                    BackColor = Color.White,
                };
            }

            /// <summary>
            /// Each click runs its action inside a try/catch and writes any error to the active
            /// command line, so a failing layer toggle does not surface as an unhandled UI-thread
            /// exception.
            /// </summary>
            private static void AddButton(FlowLayoutPanel toolbar, string text, Action action)
            {
                var b = new Button
                {
                    Text = text,
                    AutoSize = true,
                    Margin = new Padding(4, 0, 4, 0),
                };
                b.Click += (s, e) =>
                {
                    try { action(); }
                    catch (System.Exception ex)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                            ?.Editor?.WriteMessage("\nLEAFSHADECOMPARE action error: " + ex.Message + "\n");
                    }
                };
                toolbar.Controls.Add(b);
            }

            private void OpenExportFolder()
            {
                // The PVC path is preferred, falling back to the per-panel CSV only when PvcPath
                // is null. An empty PvcPath stops at the next check without trying the CSV path.
                string path = _export?.PvcPath ?? _shade?.PerPanelPath;
                if (string.IsNullOrWhiteSpace(path)) return;
                // A path that is itself a directory is opened directly. Otherwise its parent
                // directory is used, and only if that directory exists.
                string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
                System.Diagnostics.Process.Start("explorer.exe", folder);
            }

            /// <summary>
            /// There are three outcomes: no summary, failed with its error, or a full report.
            /// Missing text fields print as "unknown" and missing file paths as "-".
            /// </summary>
            private static string FormatShadeSummary(LeafShadeSimCommand.ShadeSimRunSummary s)
            {
                if (s == null) return "No onboard run summary was produced.\r\nCheck the AutoCAD command line for details.";
                if (!s.Succeeded) return "Status: failed\r\n" + (s.Error ?? "Unknown error");
                var text = new System.Text.StringBuilder();
                text.AppendLine("Status: complete");
                text.AppendLine("Backend: " + (s.Backend ?? "unknown"));
                text.AppendLine("Profile: " + (s.ProfileName ?? "unknown"));
                text.AppendLine("Panels: " + s.PanelCount.ToString("N0"));
                text.AppendLine("Sun angles: " + s.SunAngleCount.ToString("N0"));
                text.AppendLine("Heatmap objects: " + s.HeatmapCount.ToString("N0"));
                text.AppendLine("Runtime: " + s.RuntimeSeconds.ToString("F1") + " s");
                text.AppendLine("Trace: " + s.TraceSeconds.ToString("F1") + " s");
                text.AppendLine("Panel source: " + (s.PanelSource ?? "unknown"));
                text.AppendLine("Surface: " + (s.SurfaceSource ?? "unknown"));
                text.AppendLine();
                // The shade values are fractions, printed as percentages. For example, 0.0345
                // prints as "3.45%", and a null nullable value prints as "-".
                text.AppendLine("Cos(zenith)-weighted shade: " + Percent(s.MeanCosZenithShade));
                text.AppendLine("TMY beam shade: " + PercentNullable(s.BeamShadeTmyWeighted));
                text.AppendLine("POA shade loss: " + PercentNullable(s.PoaShadeTmyWeighted));
                text.AppendLine("POA + diffuse/SVF: " + PercentNullable(s.PoaShadeWithDiffuseTmyWeighted));
                text.AppendLine("Sky view factor: " + PercentNullable(s.SkyViewFactor));
                if (s.TotalAnnualKwh.HasValue)
                    text.AppendLine("PVWatts derated: " + (s.TotalAnnualKwh.Value / 1000.0).ToString("F1") + " MWh/yr");
                text.AppendLine();
                text.AppendLine("Az/Alt matrix: " + (s.AzAltMatrixPath ?? "-"));
                text.AppendLine("SAM beam table: " + (s.SamBeamTablePath ?? "-"));
                text.AppendLine("Per-panel CSV: " + (s.PerPanelPath ?? "-"));
                text.AppendLine("Per-panel kWh: " + (s.PerPanelKwhPath ?? "-"));
                return text.ToString();
            }

            /// <summary>
            /// Follows the same null/failed/complete pattern as the shade summary, adding grid
            /// size, DSM presence, file paths and byte counts.
            /// </summary>
            private static string FormatExportSummary(LeafExportSceneCommand.ExportSceneRunSummary s)
            {
                if (s == null) return "No PVsyst export summary was produced.\r\nCheck the AutoCAD command line for details.";
                if (!s.Succeeded) return "Status: failed\r\n" + (s.Error ?? "Unknown error");
                var text = new System.Text.StringBuilder();
                text.AppendLine("Status: exported fallback scene");
                text.AppendLine("Note: PVsyst raytrace still runs externally.");
                text.AppendLine("Use this package when onboard sim is blocked or for external validation.");
                text.AppendLine();
                text.AppendLine("Grid: " + s.Rows.ToString("N0") + " x " + s.Cols.ToString("N0"));
                text.AppendLine("Surface: " + (s.HasDsm ? "ground + obstacles" : "ground only"));
                text.AppendLine("Arrays: " + s.ArrayCount.ToString("N0"));
                text.AppendLine("Preview layer: LEAF-EXPORT-PREVIEW");
                text.AppendLine();
                text.AppendLine("PVC: " + (s.PvcPath ?? "-"));
                text.AppendLine("PVC bytes: " + s.PvcBytes.ToString("N0"));
                text.AppendLine("DAE: " + (s.DaePath ?? "-"));
                text.AppendLine("DAE bytes: " + s.DaeBytes.ToString("N0"));
                text.AppendLine();
                text.AppendLine("PVsyst path:");
                text.AppendLine("Near Shadings > Construction/Perspective > File > Import > Import a 3D scene");
                return text.ToString();
            }

            private static string Percent(double value)
            {
                // Multiplies by 100 and keeps two decimals, so 1.0 becomes "100.00%".
                return (value * 100.0).ToString("F2") + "%";
            }

            private static string PercentNullable(double? value)
            {
                return value.HasValue ? Percent(value.Value) : "-";
            }

            /// <summary>
            /// The window closes first, and then the command is queued. SendStringToExecute runs it
            /// after this click handler returns. The two leading escapes cancel any command in
            /// progress, and echo is off.
            /// </summary>
            private void RerunCompare()
            {
                Close();
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.SendStringToExecute("\x1b\x1bLEAFSHADECOMPARE\n", true, false, false);
            }
        }
    }
}
