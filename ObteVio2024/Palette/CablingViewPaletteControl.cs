using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObteVio.CombinerPlacement;
using ObteVio.LightweightCabling;
using Newtonsoft.Json;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette
{
    using Rectangle = System.Drawing.Rectangle;
	/// <summary>
	/// LEAFCABLINGVIEW (cabling studio) — an interactive simulator around the
	/// LIGHTWEIGHT engine. The knobs are its NATIVE options (FreeDcAc / FillCap /
	/// MvWeight / MaxHomerunFt …) plus a few structural toggles.
	/// Each Simulate runs the engine per the current options and draws the plan
	/// in memory (applies NOTHING until Commit). The plain LEAFCABLEVIEW palette
	/// still loads a result JSON from disk.
	/// </summary>
	public class CablingViewPaletteControl : UserControl
	{
		public class RenderModel
		{
			public string Title { get; set; }
			public string Summary { get; set; }
			public ModelBounds Bounds { get; set; }
			public List<Layer> Layers { get; set; }
		}
		public class ModelBounds
		{
			public double Minx { get; set; }
			public double Miny { get; set; }
			public double Maxx { get; set; }
			public double Maxy { get; set; }
		}
		public class Layer
		{
			public string Id { get; set; }
			public string Label { get; set; }
			public string Color { get; set; }       // hex #rrggbb
			public string Kind { get; set; }        // seg | segc | pt | sq
			public double Width { get; set; }
			public int Size { get; set; }
			public bool Visible { get; set; }
			public List<double> Data { get; set; }  // segc: x1,y1,x2,y2,colorIdx ; pt/sq: x,y
			public List<string> Palette { get; set; } // segc colours
		}

		private RenderModel _model;
		private readonly Panel _canvas;
		private readonly FlowLayoutPanel _toggles;
		private readonly Label _summary;
		private double _scale = 1.0, _offX, _offY;
		private bool _drag;
		private Point _last;
		private bool _fitPending = true;

		// ── engine-command host (live options → simulate → commit) ──
		private Panel _ctrl;
		private NumericUpDown _dcacMax, _fillCap, _reach, _maxHomerun, _freeDcAc, _bandTol, _mvWeight, _inv2Ac, _inv2Floor;
		private CheckBox _freeInv, _tailBias, _inv2Enabled, _directFeeders, _rowAware;
		private ComboBox _sku;
		private Label _runStatus;
		private ListBox _findings;                    // surfaced why-findings / warnings
		private LightweightCablingResult _lastRes;    // for Commit (apply-in-memory)
		private LightweightCablingOptions _lastOpt;
		private LightweightCablingRequest _env;       // the RAW environment (frozen until a fresh Load)

		// ── kept candidates (in-dialog A/B/C) ────────────────
		// Each Simulate appends a candidate — its result, the options that made it,
		// and the already-transformed render model — and re-draws the CURRENT knobs'
		// plan, so you stay tweaky. The dropdown lets you re-render any kept one
		// (read-only: nothing applies to the drawing until Commit). Engine-instance-free:
		// these are pure values, so they work with the static LightweightCablingEngine.
		private const int MaxCandidates = 8;
		private readonly List<Candidate> _cands = new List<Candidate>();
		private ComboBox _candSel;
		private bool _candGuard;

		// WYSIWYG: the palette Simulate uses the SAME options object the
		// LIGHTWEIGHTCABLINGOPTIONS dialog (and its Simulate) uses — register us as the
		// live provider so whichever you last touched is what runs/commits. We hold our
		// own delegate and only clear the static in OnHandleDestroyed, so a closing
		// non-modal dialog can't yank the provider out from under us.
		private readonly Func<LightweightCablingOptions> _optionsProvider;

		public CablingViewPaletteControl()
		{
			Dock = DockStyle.Fill;
			BackColor = Color.White;

			// summary (top)
			_summary = new Label
			{
				Dock = DockStyle.Top, Height = 34,
				Padding = new Padding(6, 6, 6, 2),
				Font = new Font("Segoe UI", 8.5f),
				ForeColor = Color.FromArgb(70, 70, 70),
				Text = "No render model loaded - run LEAFCABLEVIEW.",
			};

			// layer toggles (below summary)
			_toggles = new FlowLayoutPanel
			{
				Dock = DockStyle.Top, Height = 56, AutoScroll = true, WrapContents = true,
				Padding = new Padding(4, 0, 4, 0), BackColor = Color.FromArgb(245, 247, 245),
			};

			// canvas (fill)
			_canvas = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = Color.White };
			_canvas.Paint += Canvas_Paint;
			// pan/zoom via WHEEL on hover (like the redesign preview — no click or modifier
			// needed). The canvas takes focus on hover purely so the wheel reaches
			// OnMouseWheel instead of being eaten by the AutoScroll'd panel around it —
			// that autoscroll was the source of the earlier runaway-offset rendering bug.
			_canvas.MouseEnter += (s, e) => _canvas.Focus();
			_canvas.MouseDown += (s, e) => { _canvas.Focus(); _drag = true; _last = e.Location; };
			_canvas.MouseUp += (s, e) => _drag = false;
			_canvas.MouseMove += Canvas_MouseMove;
			_canvas.MouseWheel += Canvas_MouseWheel;
			_canvas.MouseDoubleClick += (s, e) => { Fit(); _canvas.Invalidate(); };
			// Keep _scale/_offX/_offY untouched (stable zoom/pan); just redraw. Only the
			// first Fit happens when the canvas gets a real size.
			_canvas.Resize += (s, e) => { if (_fitPending) Fit(); _canvas.Invalidate(); };

			// why-findings (bottom) — hidden until there's something to show
			_findings = new ListBox
			{
				Dock = DockStyle.Bottom, Height = 92, Visible = false,
				Font = new Font("Segoe UI", 7.75f), BorderStyle = BorderStyle.None,
				BackColor = Color.FromArgb(250, 250, 246),
				IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 15,
				HorizontalScrollbar = true,
			};
			_findings.DrawItem += Findings_DrawItem;

			Controls.Add(_canvas);
			Controls.Add(_findings);

			// engine-command host
			BuildControlPanel();
			Controls.Add(_ctrl);

			Controls.Add(_toggles);
			Controls.Add(_summary);

			// Register live options so simulate/commit follow whichever settings dialog
			// you last touched.
			_optionsProvider = ReadOptions;
			LightweightCablingCommands.LiveOptionsProvider = _optionsProvider;
			HandleDestroyed += (s, e) =>
			{
				if (LightweightCablingCommands.LiveOptionsProvider == _optionsProvider)
					LightweightCablingCommands.LiveOptionsProvider = null;
			};
		}

		private void BuildControlPanel()
		{
			_ctrl = new Panel
			{
				Dock = DockStyle.Right,
				Width = 196,
				BackColor = Color.FromArgb(236, 240, 236),
			};
			var flow = new FlowLayoutPanel
			{
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.TopDown,
				WrapContents = false,
				AutoScroll = true,
				Padding = new Padding(6, 6, 4, 6),
			};

			// ── knobs: the engine's NATIVE options only ──
			flow.Controls.Add(Header("Cabling redesign"));
			_freeInv = AddCheck(flow, "Free-place inverters (moves them!)", false);
			_sku = AddCombo(flow, "Inverter SKU", new[] { "A 5.04 MW", "C 3.15 MW", "B 2.52 MW" }, 1);
			_freeDcAc = AddNum(flow, "Target DC:AC", 1.10m, 1.40m, 0.01m, 1.21m, 2);
			// MvWeight is a COST WEIGHT (metres of MV per metre of DC), not a distance —
			// hence no "(ft)": it scales what a metre of collection MV costs vs a metre
			// of string DC, so 3 reads as "MV is treated as 3× as expensive as DC".
			_mvWeight = AddNum(flow, "MV weight (xDC)", 0m, 8m, 0.5m, 2.0m, 1);
			_bandTol = AddNum(flow, "Balance band_tol", 0.96m, 1.10m, 0.01m, 1.02m, 2);
			_dcacMax = AddNum(flow, "Max DC:AC", 1.10m, 1.45m, 0.01m, 1.29m, 2);
			_fillCap = AddNum(flow, "Combiner fill cap", 8m, 24m, 1m, 16m, 0);
			_reach = AddNum(flow, "Lane reach (ft)", 40m, 100m, 5m, 60m, 0);
			_maxHomerun = AddNum(flow, "Max homerun (ft)", 0m, 300m, 10m, 150m, 0);

			// ── structural toggles ──
			_tailBias = AddCheck(flow, "Min long-feeder tail", true);
			_directFeeders = AddCheck(flow, "Direct feeders (no comb)", false);
			_rowAware = AddCheck(flow, "Row-aware routing", true);

			// ── 2nd inverter spec (the pre-pass re-specs trailing inverters) ──
			_inv2Enabled = AddCheck(flow, "2nd inverter spec (re-spec)", false);
			_inv2Ac = AddNum(flow, "Spec-B AC (kW)", 1500m, 4000m, 60m, 2520m, 0);
			_inv2Floor = AddNum(flow, "Spec-B floor DC:AC", 0.70m, 1.10m, 0.01m, 0.90m, 2);

			// ── actions ──
			var simBtn = new Button { Text = "Simulate", Width = 84, Height = 26, Margin = new Padding(2, 8, 2, 2), BackColor = Color.FromArgb(220, 228, 240) };
			var comBtn = new Button { Text = "Commit", Width = 84, Height = 26, Margin = new Padding(2, 8, 2, 2), BackColor = Color.FromArgb(200, 230, 200) };
			simBtn.Click += (s, e) => SimulateNow();
			comBtn.Click += (s, e) => CommitNow();
			var actRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
			actRow.Controls.Add(simBtn); actRow.Controls.Add(comBtn);
			flow.Controls.Add(actRow);

			// ── candidate picker (A/B/C compare) ──
			flow.Controls.Add(new Label
			{
				Text = "Candidates", AutoSize = true,
				Font = new Font("Segoe UI", 7.5f), ForeColor = Color.FromArgb(90, 90, 90),
				Margin = new Padding(2, 8, 2, 0),
			});
			_candSel = new ComboBox
			{
				DropDownStyle = ComboBoxStyle.DropDownList, Width = 172,
				Font = new Font("Segoe UI", 7.5f), Margin = new Padding(2, 0, 2, 2),
			};
			_candSel.SelectedIndexChanged += (s, e) => { if (!_candGuard && _candSel.SelectedIndex >= 0 && _candSel.SelectedIndex < _cands.Count) RenderCandidate(_cands[_candSel.SelectedIndex]); };
			flow.Controls.Add(_candSel);

			var reBtn = new Button { Text = "Reload environment", Width = 172, Height = 24, Margin = new Padding(2, 2, 2, 2), BackColor = Color.FromArgb(238, 238, 238) };
			reBtn.Click += (s, e) => { try { LoadEnvironment(); } catch (Exception ex) { _runStatus.Text = "Error: " + ex.Message; } };
			flow.Controls.Add(reBtn);

			_runStatus = new Label
			{
				AutoSize = false, Width = 180, Height = 56,
				Font = new Font("Segoe UI", 7.5f),
				ForeColor = Color.FromArgb(70, 70, 70),
				Margin = new Padding(2, 6, 2, 2),
			};
			flow.Controls.Add(_runStatus);

			_ctrl.Controls.Add(flow);
		}

		private static Label Header(string t)
		{
			return new Label
			{
				Text = t, AutoSize = true,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
				ForeColor = Color.FromArgb(40, 90, 60),
				Margin = new Padding(2, 0, 2, 4),
			};
		}

		private NumericUpDown AddNum(FlowLayoutPanel host, string label, decimal min, decimal max, decimal step, decimal val, int dec)
		{
			var row = new Panel { Width = 180, Height = 22, Margin = new Padding(0, 1, 0, 1) };
			row.Controls.Add(new Label { Text = label, Width = 104, Height = 20, Font = new Font("Segoe UI", 7.5f), TextAlign = ContentAlignment.MiddleLeft, Location = new Point(0, 1) });
			var num = new NumericUpDown { Minimum = min, Maximum = max, Increment = step, DecimalPlaces = dec, Value = val, Width = 70, Location = new Point(108, 0), Font = new Font("Segoe UI", 8f) };
			row.Controls.Add(num);
			host.Controls.Add(row);
			return num;
		}

		private CheckBox AddCheck(FlowLayoutPanel host, string label, bool val)
		{
			var cb = new CheckBox { Text = label, Checked = val, AutoSize = true, Font = new Font("Segoe UI", 8f), Margin = new Padding(2, 2, 2, 2) };
			host.Controls.Add(cb);
			return cb;
		}

		private ComboBox AddCombo(FlowLayoutPanel host, string label, string[] items, int sel)
		{
			var row = new Panel { Width = 180, Height = 22, Margin = new Padding(0, 1, 0, 1) };
			row.Controls.Add(new Label { Text = label, Width = 64, Height = 20, Font = new Font("Segoe UI", 7.5f), TextAlign = ContentAlignment.MiddleLeft, Location = new Point(0, 1) });
			var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Location = new Point(68, 0), Font = new Font("Segoe UI", 8f) };
			cb.Items.AddRange(items);
			cb.SelectedIndex = sel;
			row.Controls.Add(cb);
			host.Controls.Add(row);
			return cb;
		}

		// ── engine plumbing ──────────────────────────────

		private LightweightCablingOptions ReadOptions()
		{
			char sku = 'C';
			string s = _sku.SelectedItem as string ?? "C";
			if (s.StartsWith("A")) sku = 'A'; else if (s.StartsWith("B")) sku = 'B'; else sku = 'C';
			return new LightweightCablingOptions
			{
				FreeInverters = _freeInv.Checked, InvSku = sku,
				FreeDcAc = (double)_freeDcAc.Value,
				MvWeight = (double)_mvWeight.Value,
				BandTol = (double)_bandTol.Value,
				DcAcMax = (double)_dcacMax.Value,
				FillCap = (int)_fillCap.Value,
				Reach = (double)_reach.Value,
				MaxHomerunFt = (double)_maxHomerun.Value,
				FeederTailBias = _tailBias.Checked,
				DirectFeeders = _directFeeders.Checked,
				RowAwareRouting = _rowAware.Checked,
				Inv2Enabled = _inv2Enabled.Checked,
				Inv2AcKw = (double)_inv2Ac.Value,
				Inv2Floor = (double)_inv2Floor.Value,
			};
		}

		/// <summary>
		/// LEAFCABLINGOPEN: open the studio with the RAW drawing — no simulation.
		/// freeInverters (from the command) forces the checkbox on, mirroring the
		/// studio's own knob.
		/// </summary>
		public string OpenStudio(bool freeInverters)
		{
			if (freeInverters) _freeInv.Checked = true;   // Load then reads with it
			return LoadEnvironment();
		}

		/// <summary>
		/// Read the current drawing per the current options, forget the last
		/// simulated plan and render the RAW environment.
		/// </summary>
		public string LoadEnvironment()
		{
			var doc = acadApp.DocumentManager.MdiActiveDocument;
			if (doc == null) { _runStatus.Text = "No active drawing."; return "no active drawing."; }

			var opt = ReadOptions();
			_env = LightweightCablingCommands.ReadEnvironment(doc, opt);

			// Fresh environment ⇒ forget the last simulated plan and its findings.
			_lastRes = null;
			_findings.Items.Clear();
			_findings.Visible = false;

			// A switchgear position carried in the environment wins. Only when it is null is the
			// collector read from the database.
			var gear = _env.Switchgear ?? SwitchgearReader.ReadCollector(doc.Database);
			_model = BuildEnvironmentModel(_env, gear);

			string msg = "environment: " + (_env.Strings?.Count ?? 0) + " strings, " +
				(_env.ExistingInverters?.Count ?? 0) + " inverters - Simulate to string.";
			_summary.Text = "Cabling studio - raw environment\n" + msg;
			_runStatus.Text = msg;

			BuildToggles();
			_fitPending = true;
			if (_canvas.Width > 0) Fit();
			_canvas.Invalidate();
			return msg;
		}

		/// <summary>
		/// Run the engine with the current knobs, keep the result as a candidate and
		/// render it. Draw-only: nothing here is applied to the drawing.
		/// </summary>
		private void SimulateNow()
		{
			var doc = acadApp.DocumentManager.MdiActiveDocument;
			if (doc == null) { _runStatus.Text = "No active drawing."; return; }
			_runStatus.Text = "Simulating…"; _runStatus.Refresh();
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				_lastRes = null;
				var opt = ReadOptions();
				// The environment is read lazily, once, only when no Load has happened. Later
				// Simulates keep the first snapshot even if the drawing has changed.
				if (_env == null) _env = LightweightCablingCommands.ReadEnvironment(doc, opt);

				string status;
				var res = LightweightCablingCommands.Simulate(doc, opt, out status);
				// Counts only findings prefixed "WARN:". Entries in res.Warnings are not counted
				// here, though ShowFindings lists them.
				int warns = res?.Findings?.Count(f => f.StartsWith("WARN:")) ?? 0;
				_runStatus.Text = status + (warns > 0 ? string.Format("\n⚠ {0} finding(s)", warns) : "");

				if (res != null && res.Success)
				{
					// append as a candidate and re-render the CURRENT knobs' result,
					// so tweaking stays live. The transformed model is cached per
					// candidate, so A/B/C switching never recomputes.
					var gear = SwitchgearReader.ReadCollector(doc.Database);
					// Lane centres from the result are used only when there are at least two.
					// Otherwise they are re-derived from the drawing with the current options, so
					// feeder routing in the preview follows those.
					var lanes = (res.LaneCentersX != null && res.LaneCentersX.Count >= 2)
						? res.LaneCentersX : LightweightCablingCommands.DeriveLanes(doc.Database, opt);
					var cand = new Candidate
					{
						Label = CandidateLabel(opt, res),
						Opt = opt, Res = res,
						Model = BuildModelFromResult(res, opt, gear, lanes, _env),
						Status = status,
					};
					_cands.Add(cand);
					while (_cands.Count > MaxCandidates) _cands.RemoveAt(0);
					// Rebuilds the dropdown under _candGuard, so selecting the newest entry does
					// not render it a second time. RenderCandidate below does that once.
					RefreshCandidateCombo(true);
					RenderCandidate(cand);
				}
			}
			catch (Exception ex) { _runStatus.Text = "Error: " + ex.Message; }
			finally { Cursor.Current = Cursors.Default; }
		}

		/// <summary>
		/// Apply-in-memory commit (the user's rule): applies EXACTLY the last
		/// simulated plan (model + Manhattan spurs + status strings…) through the
		/// ordinary transform — the plan's own lanes and options, not whatever the
		/// knobs say NOW, so nothing drifts if a knob moved after Simulate.
		/// </summary>
		private void CommitNow()
		{
			var doc = acadApp.DocumentManager.MdiActiveDocument;
			if (doc == null) { _runStatus.Text = "No active drawing."; return; }
			// committed = what the LAST simulation produced. The redesign chain is
			// transactional, so a mid-run failure rolled back to the (repaired)
			// pre-simulate drawing — committing then would replay a stale plan.
			if (_lastRes == null || !_lastRes.Success)
			{
				_runStatus.Text = "Nothing simulated yet - click Simulate first.";
				return;
			}
			_runStatus.Text = "Committing to drawing…"; _runStatus.Refresh();
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				// the options of the same render the plan came from (candidate or last Simulate)
				var opt = _lastOpt ?? ReadOptions();
				var status = LightweightCablingCommands.CommitResult(doc, _lastRes, opt);
				_runStatus.Text = status;
				_summary.Text = "Cabling studio - committed\n" + status;
			}
			catch (Exception ex) { _runStatus.Text = "Error: " + ex.Message; }
			finally { Cursor.Current = Cursors.Default; }
		}

		/// <summary>One-line candidate tag — knobs that mattered at a glance.</summary>
		private string CandidateLabel(LightweightCablingOptions opt, LightweightCablingResult res)
		{
			return string.Format("#{0} {1} {2} {3} fill{4}{5}{6} - {7}cb/{8}inv",
				_cands.Count + 1,
				DateTime.Now.ToString("HH:mm:ss"),
				opt.RowAwareRouting ? "row" : "eucl",
				opt.FreeInverters ? "free" : "adopt",
				opt.FillCap,
				opt.DirectFeeders ? " direct" : "",
				opt.Inv2Enabled ? " +B" : "",
				res.Combiners.Count, res.Inverters.Count);
		}

		private void RefreshCandidateCombo(bool selectLast)
		{
			// Clearing and re-adding items fires SelectedIndexChanged. The guard stops those
			// events from re-rendering, and finally resets it even if an add throws.
			_candGuard = true;
			try
			{
				_candSel.Items.Clear();
				foreach (var c in _cands) _candSel.Items.Add(c.Label);
				if (selectLast && _candSel.Items.Count > 0) _candSel.SelectedIndex = _candSel.Items.Count - 1;
			}
			finally { _candGuard = false; }
		}

		/// <summary>Draw a kept candidate into the preview (read-only; Commit re-applies it).</summary>
		private void RenderCandidate(Candidate cand)
		{
			// Pointing these three fields at the candidate is all a switch costs. The model was
			// built once in SimulateNow, and Commit will use this candidate's result and options.
			_lastRes = cand.Res;
			_lastOpt = cand.Opt;
			_model = cand.Model;
			// if the plan both ships and warns, the banner says so (findings list below)
			string firstWarn = cand.Res.Findings.FirstOrDefault(x => x.StartsWith("WARN:"));
			_summary.Text = "Cabling studio - simulated (not committed)\n" + cand.Status +
				(firstWarn != null ? "\n⚠ " + firstWarn.Substring(5).TrimStart() : "");
			ShowFindings(cand.Res);
			BuildToggles();
			// Every render refits the view, so zoom and pan reset when switching candidates. Fit
			// runs now only if the canvas has a width; otherwise it waits for the first Resize.
			_fitPending = true;
			if (_canvas.Width > 0) Fit();
			_canvas.Invalidate();
		}

		private void ShowFindings(LightweightCablingResult res)
		{
			_findings.Items.Clear();
			if (res != null)
			{
				// Warnings come first, then findings, and all are shown in one list. A "!" prefix
				// marks a line as a warning and is what Findings_DrawItem uses to colour it red.
				foreach (var w in res.Warnings) _findings.Items.Add("! " + w);
				foreach (var f in res.Findings)
					_findings.Items.Add(f.StartsWith("WARN:") ? "! " + f.Substring(5).TrimStart() : "• " + f);
			}
			_findings.Visible = _findings.Items.Count > 0;
		}

		private void Findings_DrawItem(object sender, DrawItemEventArgs e)
		{
			// An owner-drawn ListBox can raise DrawItem with index -1, for example when it is
			// empty, so out-of-range indexes are ignored.
			if (e.Index < 0 || e.Index >= _findings.Items.Count) return;
			e.DrawBackground();
			string text = (string)_findings.Items[e.Index];
			Color fg = text.StartsWith("!")
				? Color.FromArgb(176, 42, 30)
				: Color.FromArgb(72, 72, 72);
			TextRenderer.DrawText(e.Graphics, text, _findings.Font,
				new Rectangle(e.Bounds.X + 2, e.Bounds.Y, e.Bounds.Width - 2, e.Bounds.Height),
				fg, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
		}

		/// <summary>
		/// The raw environment as a drawable model: source strings (greyish),
		/// existing inverters, and the collector if it was chosen — into the same
		/// toggles/plan machinery the simulated plan uses.
		/// </summary>
		private static RenderModel BuildEnvironmentModel(LightweightCablingRequest env, XY? gear)
		{
			// Bounds start inverted. If nothing is added, minx > maxx and a 0..1 box is
			// substituted, which lets Fit still scale.
			double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
			Action<XY> ext = p =>
			{
				if (p.X < minx) minx = p.X; if (p.Y < miny) miny = p.Y;
				if (p.X > maxx) maxx = p.X; if (p.Y > maxy) maxy = p.Y;
			};

			var strFlat = new List<double>();
			if (env.Strings != null) foreach (var s in env.Strings)
			{
				strFlat.Add(s.A.X); strFlat.Add(s.A.Y); strFlat.Add(s.B.X); strFlat.Add(s.B.Y); ext(s.A); ext(s.B);
			}
			var invFlat = new List<double>();
			if (env.ExistingInverters != null) foreach (var i in env.ExistingInverters)
			{
				invFlat.Add(i.Pos.X); invFlat.Add(i.Pos.Y); ext(i.Pos);
			}
			var gearFlat = new List<double>();
			if (gear != null) { gearFlat.Add(gear.Value.X); gearFlat.Add(gear.Value.Y); ext(gear.Value); }

			// The 0..1 box applies only when there is no point at all. A single point gives zero
			// width, and Fit then leaves the view unchanged.
			if (minx > maxx) { minx = 0; miny = 0; maxx = 1; maxy = 1; }

			return new RenderModel
			{
				Title = "Cabling studio - raw environment",
				Summary = "Iterate the toggles, Simulate, then Commit.",
				Bounds = new ModelBounds { Minx = minx, Miny = miny, Maxx = maxx, Maxy = maxy },
				Layers = new List<Layer>
				{
					new Layer { Id = "strings", Label = "strings (" + (env.Strings?.Count ?? 0) + ")", Kind = "seg", Color = "#9fbf9f", Visible = true, Size = 0, Data = strFlat },
					new Layer { Id = "inverters", Label = "existing inverters (" + (env.ExistingInverters?.Count ?? 0) + ")", Kind = "sq", Color = "#d00000", Visible = true, Size = 9, Data = invFlat },
					new Layer { Id = "collector", Label = "collector", Kind = "sq", Color = "#ffb000", Visible = true, Size = 13, Data = gearFlat },
				},
			};
		}

		private static RenderModel BuildModelFromResult(
			LightweightCablingResult res, LightweightCablingOptions opt, XY? gear,
			List<double> lanes, LightweightCablingRequest env = null)
		{
			// Keyed by Number, so a later combiner or inverter with the same number overwrites the
			// earlier one.
			var cLoc = new Dictionary<int, XY>();
			foreach (var c in res.Combiners) cLoc[c.Number] = c.Location;
			var iLoc = new Dictionary<int, XY>();
			foreach (var i in res.Inverters) iLoc[i.Number] = i.Location;

			double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
			Action<XY> ext = p =>
			{
				if (p.X < minx) minx = p.X;
				if (p.Y < miny) miny = p.Y;
				if (p.X > maxx) maxx = p.X;
				if (p.Y > maxy) maxy = p.Y;
			};
			foreach (var c in res.Combiners) ext(c.Location);
			foreach (var i in res.Inverters) ext(i.Location);
			// The extent covers equipment and string A terminals. Feeder path bends and homerun
			// polylines are not included, so detours outside this box can be clipped by Fit.
			foreach (var t in res.StringATerminals.Values) ext(t);

			// 🟢 DC feeders — the exact router + honoured direct knob the rewire
			// writes. StringA spurs come straight from the result.
			var feederFlat = new List<double>();
			var paths = LightweightCablingEngine.BuildFeederPaths(
				res.L1ToL2Assignments, cLoc, iLoc,
				lanes ?? (IReadOnlyList<double>)new List<double>(), opt.DirectFeeders);
			foreach (var p in paths)
				for (int i = 0; i + 1 < p.Points.Length; i++)
					AddSeg(feederFlat, p.Points[i].X, p.Points[i].Y, p.Points[i + 1].X, p.Points[i + 1].Y);

			var homerunFlat = new List<double>();
			// The engine's planned homerun polylines are preferred. Straight lines from terminals
			// to the home combiner are drawn only when the result has none.
			if (res.HomerunPaths != null && res.HomerunPaths.Count > 0)
			{
				// the engine's own planned spur legs — polylines pass through
				foreach (var pth in res.HomerunPaths)
					for (int i = 0; i + 1 < pth.Points.Length; i++)
						AddSeg(homerunFlat, pth.Points[i].X, pth.Points[i].Y, pth.Points[i + 1].X, pth.Points[i + 1].Y);
			}
			else
			{
				// no homerun table (older result): straight draw-on strings to the
				// home combiners.
				foreach (var cc in res.Combiners)
					foreach (var sid in cc.StringIds)
						if (res.StringATerminals.TryGetValue(sid, out var a))
							AddSeg(homerunFlat, a.X, a.Y, cc.Location.X, cc.Location.Y);
			}

			var combFlat = new List<double>();
			foreach (var c in res.Combiners) { combFlat.Add(c.Location.X); combFlat.Add(c.Location.Y); }

			var invFlat = new List<double>();
			var invFlatB = new List<double>();
			foreach (var i in res.Inverters)
			{
				// Only inverters with Spec 'B' go to the separate layer. Every other spec,
				// including 'C', is drawn as A.
				var target = i.Spec == 'B' ? invFlatB : invFlat;
				target.Add(i.Location.X); target.Add(i.Location.Y);
			}

			var gearFlat = new List<double>();
			if (gear != null) { gearFlat.Add(gear.Value.X); gearFlat.Add(gear.Value.Y); ext(gear.Value); }

			// the raw strings, faint, drawn FIRST — the baseline the plan is judged against
			var strFlat = new List<double>();
			// env is optional. Without it the strings layer is empty but still present, so toggle
			// order is the same either way.
			if (env?.Strings != null) foreach (var s in env.Strings)
			{
				strFlat.Add(s.A.X); strFlat.Add(s.A.Y); strFlat.Add(s.B.X); strFlat.Add(s.B.Y); ext(s.A); ext(s.B);
			}

			// Layers are painted in list order, so later layers draw on top: strings, homeruns,
			// feeders, then equipment, with the collector last.
			var layers = new List<Layer>();
			layers.Add(new Layer { Id = "strings", Label = "strings (" + (env?.Strings?.Count ?? 0) + ")", Kind = "seg", Color = "#dceedc", Visible = true, Size = 0, Data = strFlat });
			// Each segment takes 4 doubles, so the count is Count / 4. For example, 40 values
			// means 10 homeruns.
			layers.Add(new Layer { Id = "homeruns", Label = "homeruns (" + (homerunFlat.Count / 4) + ")", Kind = "seg", Color = "#c9c9c9", Visible = true, Size = 0, Data = homerunFlat });
			layers.Add(new Layer { Id = "feeders", Label = "feeders (" + res.L1ToL2Assignments.Count + ", " + (opt.DirectFeeders ? "direct" : "comb") + ")", Kind = "seg", Color = "#1f6feb", Visible = true, Size = 0, Data = feederFlat });
			layers.Add(new Layer { Id = "combiners", Label = "combiners (" + res.Combiners.Count + ")", Kind = "sq", Color = "#0a8a0a", Visible = true, Size = 5, Data = combFlat });
			layers.Add(new Layer { Id = "inverters", Label = invFlatB.Count > 0 ? "inverters A (" + (invFlat.Count / 2) + ")" : "inverters (" + res.Inverters.Count + ")", Kind = "sq", Color = "#d00000", Visible = true, Size = 9, Data = invFlat });
			layers.Add(new Layer { Id = "collector", Label = "collector", Kind = "sq", Color = "#ffb000", Visible = true, Size = 13, Data = gearFlat });
			if (invFlatB.Count > 0)
				layers.Insert(layers.Count - 1, new Layer { Id = "invertersB", Label = "spec-B re-spec'd (" + (invFlatB.Count / 2) + ")", Kind = "sq", Color = "#e07800", Visible = true, Size = 9, Data = invFlatB });

			return new RenderModel
			{
				Title = "Cabling redesign (lightweight engine)",
				Summary = $"DC:AC {opt.FreeDcAc:F2}  fill {opt.FillCap}  MVx {opt.MvWeight:F1}  lanes {lanes?.Count ?? 0}",
				Bounds = new ModelBounds { Minx = minx, Miny = miny, Maxx = maxx, Maxy = maxy },
				Layers = layers,
			};
		}

		private static void AddSeg(List<double> d, double x1, double y1, double x2, double y2)
		{
			d.Add(x1); d.Add(y1); d.Add(x2); d.Add(y2);
		}

		/// <summary>
		/// Load a render model from a JSON file. Returns a status string.
		/// </summary>
		public string LoadFromFile(string path)
		{
			if (!File.Exists(path)) return "render model not found: " + path;
			try
			{
				// A file is read whole and deserialized as is. Nothing is validated, so missing
				// Bounds or Layers just leave the canvas fitted or empty.
				var json = File.ReadAllText(path);
				// New file = new truth. Just replace.
				_model = JsonConvert.DeserializeObject<RenderModel>(json);
			}
			catch (Exception ex)
			{
				return "failed to parse " + path + ": " + ex.GetType().Name + ": " + ex.Message;
			}

			// Reached only on success. A parse failure returns early and leaves the previous model
			// and summary in place.
			_summary.Text = (_model?.Title ?? "Cabling redesign") + "\n" + (_model?.Summary ?? "");
			BuildToggles();
			_fitPending = true;
			if (_canvas.Width > 0) Fit();
			_canvas.Invalidate();

			int layerCount = _model?.Layers?.Count ?? 0;
			return $"loaded {layerCount} layer(s) from {Path.GetFileName(path)}";
		}

		private void BuildToggles()
		{
			// The toggles hold references to the Layer objects themselves. Ticking a box flips
			// Visible on the model, which also persists in a cached candidate model.
			_toggles.Controls.Clear();
			if (_model?.Layers == null) return;
			foreach (var l in _model.Layers)
			{
				var cb = new CheckBox
				{
					Text = l.Label ?? l.Id,
					Checked = l.Visible,
					AutoSize = true,
					Margin = new Padding(4, 2, 8, 2),
					Font = new Font("Segoe UI", 8f),
					Tag = l,
				};
				cb.CheckedChanged += (s, e) =>
				{
					((Layer)((CheckBox)s).Tag).Visible = ((CheckBox)s).Checked;
					_canvas.Invalidate();
				};
				_toggles.Controls.Add(cb);
			}
		}

		// ── pan/zoom ─────────────────────────────────────

		private void Fit()
		{
			// Cleared first, so a model without usable bounds still counts as fitted and is not
			// retried on every resize.
			_fitPending = false;
			if (_model?.Bounds == null) return;
			var b = _model.Bounds;
			double w = b.Maxx - b.Minx, h = b.Maxy - b.Miny;
			// With zero-width or zero-height bounds, or a canvas smaller than 4 px, the current
			// zoom and pan are kept.
			if (w <= 0 || h <= 0 || _canvas.Width < 4 || _canvas.Height < 4) return;
			// The smaller axis ratio wins, with a 6% margin. For example, a 1000×500 model on a
			// 400×400 canvas gives scale min(0.4, 0.8) × 0.94 = 0.376.
			double s = Math.Min(_canvas.Width / w, _canvas.Height / h) * 0.94;
			_scale = s;
			// Centres the scaled extent. In the example, (400 − 376) / 2 = 12 px from the left
			// before subtracting the Minx offset.
			_offX = (_canvas.Width - w * s) / 2 - b.Minx * s;
			_offY = (_canvas.Height - h * s) / 2 - b.Miny * s;
		}

		private float SX(double x) { return (float)(x * _scale + _offX); }
		/// <summary>
		/// _offY is measured upward from the bottom edge, because screen Y grows downward and model
		/// Y grows upward.
		/// </summary>
		private float SY(double y) { return (float)(_canvas.Height - (y * _scale + _offY)); }  // Y flip (PDF-style)

		private void Canvas_MouseMove(object sender, MouseEventArgs e)
		{
			if (!_drag) return;
			_offX += e.X - _last.X;
			// Subtracted because of the Y flip: dragging down must lower the model, which means
			// reducing the bottom-up offset.
			_offY -= e.Y - _last.Y;
			_last = e.Location;
			_canvas.Invalidate();
		}

		private void Canvas_MouseWheel(object sender, MouseEventArgs e)
		{
			// Each wheel notch zooms by 15%, regardless of Delta size. Two notches in give 1.15² ≈
			// 1.32×.
			double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
			// Finds the model point under the cursor before scaling. The offsets are then
			// re-solved so that same point stays under the cursor.
			double wx = (e.X - _offX) / _scale;
			double wy = (_canvas.Height - e.Y - _offY) / _scale;
			_scale *= factor;
			_offX = e.X - wx * _scale;
			_offY = _canvas.Height - e.Y - wy * _scale;
			_canvas.Invalidate();
		}

		// ── rendering ────────────────────────────────────

		private void Canvas_Paint(object sender, PaintEventArgs e)
		{
			var g = e.Graphics;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;

			if (_model?.Layers == null)
			{
				TextRenderer.DrawText(g, "No render model. Run LEAFCABLEVIEW.", Font,
					_canvas.ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				return;
			}

			foreach (var layer in _model.Layers)
			{
				// Hidden or empty layers are skipped. An unknown Kind also falls through the
				// switch and draws nothing.
				if (!layer.Visible || layer.Data == null || layer.Data.Count == 0) continue;
				switch (layer.Kind)
				{
					case "seg": DrawSegments(g, layer); break;
					case "segc": DrawColouredSegments(g, layer); break;
					case "pt": DrawMarkers(g, layer, false); break;
					case "sq": DrawMarkers(g, layer, true); break;
				}
			}
		}

		private void DrawSegments(Graphics g, Layer layer)
		{
			// Width 0 draws a one-pixel line at any zoom, so segments stay hairline when zoomed
			// in.
			using (var pen = new Pen(Hex(layer.Color, Color.Gray), 0))
			{
				var d = layer.Data;
				// Data is read in groups of four. A trailing incomplete group is ignored rather
				// than read past the end.
				for (int i = 0; i + 3 < d.Count; i += 4)
					g.DrawLine(pen, SX(d[i]), SY(d[i + 1]), SX(d[i + 2]), SY(d[i + 3]));
			}
		}

		private void DrawColouredSegments(Graphics g, Layer layer)
		{
			// One pen per colour index, created on demand and all disposed in finally, even if a
			// draw throws.
			var pens = new Dictionary<int, Pen>();
			try
			{
				var d = layer.Data;
				var pal = layer.Palette;
				for (int i = 0; i + 4 < d.Count; i += 5)
				{
					// The colour index is stored as a double in the data and truncated here.
					// Indexes outside the palette, or a missing palette, fall back to SteelBlue.
					int ci = (int)d[i + 4];
					Pen p;
					if (!pens.TryGetValue(ci, out p))
					{
						var c = pal != null && ci >= 0 && ci < pal.Count ? Hex(pal[ci], Color.SteelBlue) : Color.SteelBlue;
						p = new Pen(c, 0);
						pens[ci] = p;
					}
					g.DrawLine(p, SX(d[i]), SY(d[i + 1]), SX(d[i + 2]), SY(d[i + 3]));
				}
			}
			finally
			{
				foreach (var kv in pens) kv.Value.Dispose();
			}
		}

		private void DrawMarkers(Graphics g, Layer layer, bool square)
		{
			// Size is a diameter in pixels, unaffected by zoom. 0 or less gives a default radius
			// of 3 px.
			float r = layer.Size > 0 ? layer.Size / 2f : 3f;
			using (var brush = new SolidBrush(Hex(layer.Color, Color.Black)))
			using (var pen = new Pen(Color.Black, 0.6f))
			{
				var d = layer.Data;
				for (int i = 0; i + 1 < d.Count; i += 2)
				{
					float x = SX(d[i]), y = SY(d[i + 1]);
					// Markers more than 20 px outside the canvas are skipped. The margin keeps
					// partly visible squares drawn.
					if (x < -20 || y < -20 || x > _canvas.Width + 20 || y > _canvas.Height + 20) continue;
					if (square) { g.FillRectangle(brush, x - r, y - r, r * 2, r * 2); g.DrawRectangle(pen, x - r, y - r, r * 2, r * 2); }
					else g.FillEllipse(brush, x - r, y - r, r * 2, r * 2);
				}
			}
		}

		private static Color Hex(string s, Color fallback)
		{
			// Empty or unparseable colour strings give the fallback instead of throwing during
			// paint.
			try { return string.IsNullOrEmpty(s) ? fallback : ColorTranslator.FromHtml(s); }
			catch { return fallback; }
		}

		// ── A/B/C candidate store (pure values — engine-instance-free) ──

		/// <summary>
		/// One in-dialog A/B/C candidate: the engine result for a Simulate run, the
		/// options that produced it, and the already-transformed render model — so
		/// re-rendering is just pointing _lastRes/_lastOpt/_model at it.
		/// </summary>
		private sealed class Candidate
		{
			public string Label;
			public LightweightCablingOptions Opt;
			public LightweightCablingResult Res;
			public RenderModel Model;
			public string Status;
		}

		private sealed class DoubleBufferedPanel : Panel
		{
			public DoubleBufferedPanel()
			{
				DoubleBuffered = true;
				SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				// Selectable and TabStop let the canvas take focus on hover or click, which is
				// what routes wheel events to it.
				SetStyle(ControlStyles.Selectable, true);
				TabStop = true;
			}
		}
	}
}
