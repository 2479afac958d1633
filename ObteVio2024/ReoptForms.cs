/*
 * Builds the ReOpt cost-entry dialog and the dialog that compares saved results, plus a helper
 * that copies the drawing's scheme JSON to a local file. ReoptInputs takes cable length, DC size,
 * installation type and wire rows from its caller and turns the typed unit costs into a running
 * total. Run posts a job to the ReOpt service and polls for its financial outputs, which it keeps
 * in a snapshot. Save copies the current cost fields into that snapshot and stores it in the
 * selected design profile through DesignProfileManager. ReoptCompareForm reads those profiles back
 * and lists the same metrics for two of them side by side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Resilience cache: a copy of the drawing's LEAF properties (the design scheme) written to
    /// %LOCALAPPDATA%\ObteVio\DrawingCache before a step that may take the session down. Written only
    /// when the drawing holds a scheme; best-effort, never throws.
    /// </summary>
    public static class DrawingCache
    {
        /// <summary>
        /// Reads the "LEAF-PROPERTIES" Xrecord from the extension dictionary of the named objects
        /// dictionary and writes its text to "&lt;drawing name&gt;.&lt;tag&gt;.json". The caller's
        /// transaction is used only for reads. A missing dictionary, a missing record or empty text
        /// returns false, and so does any exception.
        /// </summary>
        public static bool TrySaveIfEstimate(Database db, Transaction tr, string tag)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.ExtensionDictionary.IsNull) return false;
                var ext = (DBDictionary)tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead);
                if (!ext.Contains("LEAF-PROPERTIES")) return false;
                var record = (Xrecord)tr.GetObject(ext.GetAt("LEAF-PROPERTIES"), OpenMode.ForRead);
                var json = new StringBuilder();
                // The scheme text may be split across several ASCII string values, so they are
                // appended in record order. Other type codes are ignored, and null Data counts as
                // empty.
                foreach (TypedValue value in record.Data?.AsArray() ?? new TypedValue[0])
                    if (value.TypeCode == (short)DxfCode.ExtendedDataAsciiString) json.Append(value.Value as string);
                if (json.Length == 0) return false;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObteVio", "DrawingCache");
                Directory.CreateDirectory(dir);
                string name = Path.GetFileNameWithoutExtension(db.Filename);
                // With an empty name, every unnamed drawing saved with the same tag writes to the
                // same "unsaved.<tag>.json".
                if (string.IsNullOrEmpty(name)) name = "unsaved";
                // WriteAllText overwrites, so only the latest copy for each name and tag pair is
                // kept.
                File.WriteAllText(Path.Combine(dir, $"{name}.{tag}.json"), json.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// ReOpt Analysis: project costs (wire rows, inverter and panel unit costs, other costs) and the
    /// design profile the results belong to. Run ReOpt sends the site and costs to the ReOpt service
    /// named by LEAF_REOPT_URL through the signed-in client and shows the six financial metrics;
    /// Save stores costs and results in the profile (ReOptSnapshot).
    /// </summary>
    public class ReoptInputs : Test1.BaseForm
    {
        private readonly double _dcKw;
        private readonly string _installationType;
        private readonly int _panels;
        private readonly int _inverters;
        /// <summary>
        /// _wireCost and _wireLength are parallel lists filled together in the constructor;
        /// TotalCost pairs them by index.
        /// </summary>
        private readonly List<TextBox> _wireCost = new List<TextBox>();
        private readonly List<double> _wireLength = new List<double>();
        private readonly TextBox _inverterCost = new TextBox { Width = 80, Text = "0" };
        private readonly TextBox _panelCost = new TextBox { Width = 80, Text = "0" };
        private readonly TextBox _otherCost = new TextBox { Width = 80, Text = "0" };
        private readonly Label _total = new Label { AutoSize = true };
        private readonly ComboBox _profiles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly Label _results = new Label { AutoSize = true, MaximumSize = new Size(460, 0) };
        private ReOptSnapshot _snapshot = new ReOptSnapshot();

        public ReoptInputs(double totalLengthFt, double dcKw, string installationType, IReadOnlyList<KeyValuePair<string, double>> wireRows, int totalPanels)
        {
            _dcKw = dcKw;
            _installationType = installationType;
            _panels = totalPanels;
            // The inverter count is taken once, from the global list, when the form is built;
            // later changes to that list do not reach this form.
            _inverters = App.gInverterList?.Count ?? 0;
            Text = "ReOpt Analysis";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterParent;
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(10) };
            flow.Controls.Add(new Label { AutoSize = true, Text = string.Format(CultureInfo.InvariantCulture, "{0:F1} kW DC, {1} panel(s), {2:F0} ft of cable{3}.",
                dcKw, totalPanels, totalLengthFt, string.IsNullOrEmpty(installationType) ? "" : ", " + installationType) });
            flow.Controls.Add(new Label { AutoSize = true, Text = "Wire costs (per ft)", Font = new Font(Font, FontStyle.Bold) });
            // Only the first four rows get a cost box, which matches the four Wire*Cost slots
            // filled in SaveToProfile. Rows beyond the fourth are dropped, and their length adds
            // nothing to the total.
            foreach (KeyValuePair<string, double> row in (wireRows ?? new List<KeyValuePair<string, double>>()).Take(4))
            {
                var cost = new TextBox { Width = 80, Text = "0" };
                _wireCost.Add(cost);
                _wireLength.Add(row.Value);
                flow.Controls.Add(Row($"{row.Key}: {row.Value:F0} ft x $", cost));
            }
            flow.Controls.Add(new Label { AutoSize = true, Text = "Equipment and other costs", Font = new Font(Font, FontStyle.Bold) });
            flow.Controls.Add(Row($"{_inverters} inverter(s) x $", _inverterCost));
            flow.Controls.Add(Row($"{totalPanels} panel(s) x $", _panelCost));
            flow.Controls.Add(Row("Other projected costs (labor, permits) $", _otherCost));
            flow.Controls.Add(_total);
            // Every cost box recomputes the total on each text change.
            foreach (TextBox box in _wireCost.Concat(new[] { _inverterCost, _panelCost, _otherCost })) box.TextChanged += (s, e) => UpdateTotal();
            var newProfile = new Button { Text = "+ New", AutoSize = true };
            newProfile.Click += (s, e) => NewProfile();
            flow.Controls.Add(Row("Design profile", _profiles, newProfile));
            var run = new Button { Text = "Run ReOpt", AutoSize = true };
            run.Click += (s, e) => RunReopt();
            var save = new Button { Text = "Save", AutoSize = true };
            save.Click += (s, e) => SaveToProfile();
            var compare = new Button { Text = "Compare Profiles", AutoSize = true };
            compare.Click += (s, e) => { using (var form = new ReoptCompareForm()) form.ShowDialog(); };
            flow.Controls.Add(Row("", run, save, compare));
            flow.Controls.Add(_results);
            Controls.Add(flow);
            // Profiles are loaded only after _profiles has been added to the layout, and the
            // initial total shows the zero defaults.
            LoadProfiles();
            UpdateTotal();
        }

        private static FlowLayoutPanel Row(string label, params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            if (label.Length > 0) row.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>
        /// Uses the current culture, so whether "1,5" or "1.5" is read as one and a half depends on
        /// the user's locale. Empty, unparsable, zero and negative input all give 0, and so does
        /// NaN, because the v &gt; 0 check fails for it.
        /// </summary>
        private static double Parse(TextBox box) =>
            double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) && v > 0 ? v : 0;

        /// <summary>Hardware (wire, inverters, panels) plus other costs.</summary>
        internal double TotalCost()
        {
            // Example: 120 ft at $0.50 plus 80 ft at $1.25 gives 60 + 100 = 160.
            double wire = _wireCost.Select((box, i) => Parse(box) * _wireLength[i]).Sum();
            // Example: the 160 of wire plus 2 inverters at $1,500, 24 panels at $300 and $5,000
            // other costs gives 160 + 3000 + 7200 + 5000 = 15,360.
            return wire + Parse(_inverterCost) * _inverters + Parse(_panelCost) * _panels + Parse(_otherCost);
        }

        private void UpdateTotal() => _total.Text = $"Total project cost: ${TotalCost():N0}";

        /// <summary>
        /// Read again from the active document on every access, so each action works on whichever
        /// drawing is active at that moment. It is null when no document is open.
        /// </summary>
        private Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;

        private void LoadProfiles()
        {
            _profiles.Items.Clear();
            if (Db == null) return;
            DesignProfileManager mgr = DesignProfileManager.For(Db);
            foreach (DesignProfile p in mgr.Profiles) _profiles.Items.Add(p);
            _profiles.SelectedItem = mgr.GetActiveProfile();
        }

        private void NewProfile()
        {
            if (Db == null) return;
            // InputBox returns an empty string when the user cancels, so cancelling stops at the
            // blank-name check below.
            string name = Microsoft.VisualBasic.Interaction.InputBox("Profile name:", "New design profile", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                DesignProfileManager mgr = DesignProfileManager.For(Db);
                // The third argument is true only when the drawing has no profiles yet.
                mgr.CreateProfile(Db, name.Trim(), mgr.Profiles.Count == 0);
            }
            LoadProfiles();
        }

        /// <summary>
        /// Runs synchronously: every .Result blocks the UI thread, possibly for 72 s of sleeps plus
        /// request time. It reads the project location, builds the request, posts it to /job, then
        /// polls /job/{run_uuid}/results.
        /// </summary>
        private void RunReopt()
        {
            string service = Environment.GetEnvironmentVariable("LEAF_REOPT_URL");
            if (string.IsNullOrWhiteSpace(service)) { _results.Text = "The ReOpt service address (LEAF_REOPT_URL) is not set."; return; }
            DrawingPropertiesJson d;
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                d = new DrawingProperties().Default;
            // A location of exactly 0,0 is treated as not set.
            if (d == null || (d.ProjectLatitude == 0 && d.ProjectLongitude == 0)) { _results.Text = "Set the project location first (the palette's project setup)."; return; }
            // Array_type is 0 when the installation type matches AppConstants.Ground, ignoring
            // case, and 1 otherwise. Installed cost per kW is the total divided by DC size; for
            // example, $24,000 over 9.6 kW gives 2,500. A zero DC size sends 0 instead of
            // dividing.
            var request = new ReOPTRequest
            {
                Site = new Site { Latitude = d.ProjectLatitude, Longitude = d.ProjectLongitude },
                PV = new PV
                {
                    Array_type = string.Equals(_installationType, AppConstants.Ground, StringComparison.OrdinalIgnoreCase) ? 0 : 1,
                    installed_cost_per_kw = _dcKw > 0 ? TotalCost() / _dcKw : 0
                },
                Financial = new Financial { Analysis_years = 25 }
            };
            try
            {
                Cursor = Cursors.WaitCursor;
                using (HttpClient client = Auth0Service.CreateAuthenticatedClient())
                {
                    // Trimming trailing slashes keeps "/job" from becoming "//job" when the
                    // variable ends with a slash.
                    string baseUrl = service.TrimEnd('/');
                    var body = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                    // EnsureSuccessStatusCode throws on a non-success status, and the catch below
                    // handles it. A missing run_uuid is turned into an exception here, so it gets
                    // the same handling.
                    string runUuid = JsonConvert.DeserializeObject<InitialResponseModel>(
                        client.PostAsync(baseUrl + "/job", body).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)?.run_uuid;
                    if (string.IsNullOrEmpty(runUuid)) throw new InvalidOperationException("the service returned no run id");
                    // Up to 24 polls, 3 s apart.
                    for (int attempt = 0; attempt < 24; attempt++)
                    {
                        // The status text is matched for "error" anywhere in it, ignoring case,
                        // and any match ends the run with that status.
                        JObject results = JObject.Parse(client.GetAsync($"{baseUrl}/job/{runUuid}/results").Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
                        string status = (string)results["status"] ?? "";
                        if (status.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidOperationException("the ReOpt run failed: " + status);
                        // The presence of outputs.Financial alone marks the run as done, whatever
                        // the status text says.
                        if (results["outputs"]?["Financial"] is JObject financial) { ShowResults(financial); return; }
                        Thread.Sleep(3000);
                    }
                    // Reached after 24 polls with 3 s sleeps between them, which is where the 72
                    // seconds in the message comes from.
                    _results.Text = "ReOpt did not finish within 72 seconds; try again later.";
                }
            }
            catch (Exception ex)
            {
                // Failures from .Result arrive wrapped in an AggregateException, so the inner
                // exception's message is shown when there is one.
                _results.Text = "ReOpt failed: " + (ex.InnerException ?? ex).Message;
            }
            finally
            {
                // The finally block also runs on the early return after ShowResults, so the wait
                // cursor is always cleared.
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Copies the six metrics as invariant-culture strings into a new snapshot and builds a
        /// running sum of the discounted cash flows. The break-even value is the first index whose
        /// cumulative value is non-negative. Example: flows -1000, 400, 700 give cumulative -1000,
        /// -600, 100, so the result is 2; it is -1 if the sum never reaches zero.
        /// </summary>
        private void ShowResults(JObject f)
        {
            // This local function hides the form's Text property inside this method. A missing key
            // or a JSON null becomes "-".
            string Text(string key) => f[key] == null || f[key].Type == JTokenType.Null ? "-" : Convert.ToString(f[key], CultureInfo.InvariantCulture);
            double[] flows = (f["offtaker_discounted_annual_free_cashflows"] as JArray)?.Select(v => (double)v).ToArray() ?? new double[0];
            double running = 0;
            double[] cumulative = flows.Select(v => running += v).ToArray();
            int breakEven = Array.FindIndex(cumulative, v => v >= 0);
            // The snapshot is replaced, which discards any earlier run's results. SaveToProfile
            // fills in the cost fields later.
            _snapshot = new ReOptSnapshot
            {
                InitialCostIncentives = Text("initial_capital_costs_after_incentives"),
                LifecycleCapitalCosts = Text("lcc"),
                LifecycleOmCosts = Text("lifecycle_om_costs_after_tax"),
                NetPresentValue = Text("npv"),
                SimplePaybackYears = Text("simple_payback_years"),
                InternalRateOfReturn = Text("internal_rate_of_return"),
                CumulativeCashflows = cumulative,
                BreakEvenYear = breakEven,
            };
            _results.Text = $"ICI {_snapshot.InitialCostIncentives}, LCC {_snapshot.LifecycleCapitalCosts}, LOM {_snapshot.LifecycleOmCosts}, "
                + $"NPV {_snapshot.NetPresentValue}, payback {_snapshot.SimplePaybackYears} yrs, IRR {_snapshot.InternalRateOfReturn}"
                + (breakEven >= 0 ? $"; breaks even in year {breakEven}." : "; does not break even.");
        }

        private void SaveToProfile()
        {
            // Saving needs both an active drawing and a selected profile.
            if (Db == null || !(_profiles.SelectedItem is DesignProfile profile)) { _results.Text = "Pick or create a design profile to save to."; return; }
            // There are four fixed slots, matching the four rows taken in the constructor; a slot
            // without a row stores 0.
            _snapshot.Wire1Cost = _wireCost.Count > 0 ? Parse(_wireCost[0]) : 0;
            _snapshot.Wire2Cost = _wireCost.Count > 1 ? Parse(_wireCost[1]) : 0;
            _snapshot.Wire3Cost = _wireCost.Count > 2 ? Parse(_wireCost[2]) : 0;
            _snapshot.Wire4Cost = _wireCost.Count > 3 ? Parse(_wireCost[3]) : 0;
            _snapshot.InverterUnitCost = Parse(_inverterCost);
            _snapshot.PanelUnitCost = Parse(_panelCost);
            _snapshot.OtherCosts = Parse(_otherCost);
            _snapshot.TotalCost = TotalCost();
            // The snapshot is attached to the chosen profile, and the profile set is then written
            // back to the drawing while the document is locked.
            profile.ReOptResults = _snapshot;
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                DesignProfileManager.For(Db).SaveToDrawing(Db);
            _results.Text = $"Saved to {profile}.";
        }
    }

    /// <summary>Side-by-side ReOpt costs and results of two design profiles of the drawing.</summary>
    public class ReoptCompareForm : Test1.BaseForm
    {
        private readonly ComboBox _left = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly ComboBox _right = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly Label _hint = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
        /// <summary>
        /// Three columns: a metric name, then one column per profile. Fill sets the two profile
        /// headers.
        /// </summary>
        private readonly ListView _table = new ListView { View = System.Windows.Forms.View.Details, Width = 560, Height = 240, FullRowSelect = true };

        public ReoptCompareForm()
        {
            Text = "Compare design profiles";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterParent;
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(10) };
            var pick = new FlowLayoutPanel { AutoSize = true };
            pick.Controls.AddRange(new Control[] { _left, _right });
            flow.Controls.AddRange(new Control[] { pick, _hint, _table });
            Controls.Add(flow);
            _table.Columns.Add("Metric", 180);
            _table.Columns.Add("", 180);
            _table.Columns.Add("", 180);

            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            // With no active drawing the list is empty, so both pickers stay empty and only the
            // hint is shown.
            List<DesignProfile> profiles = db == null ? new List<DesignProfile>() : DesignProfileManager.For(db).Profiles;
            foreach (DesignProfile p in profiles) { _left.Items.Add(p); _right.Items.Add(p); }
            _hint.Text = ReoptCompareHints.SelectionHint(profiles.Count, profiles.Count == 1 ? profiles[0].Name : null);
            // The first two profiles are preselected before the change handlers are attached, so
            // that preselection does not trigger Fill. That is why Fill is called once at the end.
            if (profiles.Count >= 2) { _left.SelectedIndex = 0; _right.SelectedIndex = 1; }
            _left.SelectedIndexChanged += (s, e) => Fill();
            _right.SelectedIndexChanged += (s, e) => Fill();
            Fill();
        }

        /// <summary>
        /// Rebuilds every row from scratch, and only when both sides have a profile. The same
        /// profile may be picked on both sides.
        /// </summary>
        private void Fill()
        {
            _table.Items.Clear();
            var a = _left.SelectedItem as DesignProfile;
            var b = _right.SelectedItem as DesignProfile;
            if (a == null || b == null) return;
            _table.Columns[1].Text = a.ToString();
            _table.Columns[2].Text = b.ToString();
            foreach (var (name, value) in Metrics())
                _table.Items.Add(new ListViewItem(new[] { name, value(a.ReOptResults), value(b.ReOptResults) }));
        }

        /// <summary>
        /// Each entry pairs a row label with a formatter. A profile with no saved snapshot shows
        /// "-" in every row. Total cost is shown in the current culture with no decimals.
        /// </summary>
        private static IEnumerable<(string, Func<ReOptSnapshot, string>)> Metrics()
        {
            string Money(double v) => v.ToString("N0", CultureInfo.CurrentCulture);
            yield return ("Total project cost ($)", s => s == null ? "-" : Money(s.TotalCost));
            yield return ("Initial capital after incentives", s => s?.InitialCostIncentives ?? "-");
            yield return ("Lifecycle capital costs", s => s?.LifecycleCapitalCosts ?? "-");
            yield return ("Lifecycle O&M costs", s => s?.LifecycleOmCosts ?? "-");
            yield return ("Net present value", s => s?.NetPresentValue ?? "-");
            yield return ("Simple payback (years)", s => s?.SimplePaybackYears ?? "-");
            yield return ("Internal rate of return", s => s?.InternalRateOfReturn ?? "-");
            // Shows "-" unless HasResults is true and the year is non-negative, so a "does not
            // break even" value of -1 also appears as "-".
            yield return ("Break-even year", s => s != null && s.HasResults && s.BreakEvenYear >= 0 ? s.BreakEvenYear.ToString(CultureInfo.InvariantCulture) : "-");
        }
    }
}
