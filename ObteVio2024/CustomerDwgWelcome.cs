/*
 * Decides whether to show a modeless welcome dialog when a drawing opens, builds that dialog, and
 * records the user's choice in the drawing. CustomerDwgWelcomeService builds a session key from
 * the drawing path and passes WelcomeSessionGate an analysis factory and a show test; when the
 * gate yields a context, the service shows CustomerDwgWelcomeForm with it. The form's buttons call
 * back into the service. The workflow button writes defaults into the drawing properties at once
 * and opens the palette. Skipping, or closing the window, keeps the context pending per document;
 * it is written after a command leaves the drawing modified or a non-autosave save begins, and
 * dropped if the document closes first.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using ObteVio;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>
    /// Carries the analyzer's counts and flags plus the user's earlier choices, shared by the
    /// service's show test, the form's text and the defaults written back to the drawing.
    /// </summary>
    internal sealed class CustomerDwgWelcomeContext
    {
        public string DrawingName { get; set; }
        public string DrawingPath { get; set; }
        public bool OpenedViaBranchCustomerFlow { get; set; }
        /// <summary>
        /// The service sets this after analysis, to true when the drawing came through the Branch
        /// flow or the suppression policy is on; the form uses it only to pick its warning header.
        /// </summary>
        public bool StartupDialogsSuppressed { get; set; }
        public bool HasLeafProject { get; set; }
        public bool ProjectSetupCanceled { get; set; }
        public bool WelcomeDismissed { get; set; }
        public bool IsTutorialFixture { get; set; }
        public bool HasPvcaseEvidence { get; set; }
        public bool HasBranchTrackerEvidence { get; set; }
        public int PvcaseTrackerCount { get; set; }
        public int BranchTrackerCount { get; set; }
        public int PvAreaCount { get; set; }
        public long ModuleCount { get; set; }
        public double TotalDcMw { get; set; }
        public int PanelGroupCount { get; set; }
        public int MissingXrefCount { get; set; }
        /// <summary>
        /// Get-only, so callers fill it in place, and Clone has to copy its items rather than
        /// assign the list.
        /// </summary>
        public List<string> MissingXrefDetails { get; } = new List<string>();
        public int ProxyEntityCount { get; set; }
        public int MissingProxyApplicationCount { get; set; }
        public List<string> ProxyDetails { get; } = new List<string>();
        public FlowType InferredFlow { get; set; }
        public string SuggestedProjectName { get; set; }

        /// <summary>
        /// Copies every scalar and string, then copies both detail lists item by item, so adding to
        /// the clone's lists leaves the source's lists unchanged.
        /// </summary>
        internal CustomerDwgWelcomeContext Clone()
        {
            var clone = new CustomerDwgWelcomeContext
            {
                DrawingName = DrawingName,
                DrawingPath = DrawingPath,
                OpenedViaBranchCustomerFlow = OpenedViaBranchCustomerFlow,
                StartupDialogsSuppressed = StartupDialogsSuppressed,
                HasLeafProject = HasLeafProject,
                ProjectSetupCanceled = ProjectSetupCanceled,
                WelcomeDismissed = WelcomeDismissed,
                IsTutorialFixture = IsTutorialFixture,
                HasPvcaseEvidence = HasPvcaseEvidence,
                HasBranchTrackerEvidence = HasBranchTrackerEvidence,
                PvcaseTrackerCount = PvcaseTrackerCount,
                BranchTrackerCount = BranchTrackerCount,
                PvAreaCount = PvAreaCount,
                ModuleCount = ModuleCount,
                TotalDcMw = TotalDcMw,
                PanelGroupCount = PanelGroupCount,
                MissingXrefCount = MissingXrefCount,
                ProxyEntityCount = ProxyEntityCount,
                MissingProxyApplicationCount = MissingProxyApplicationCount,
                InferredFlow = InferredFlow,
                SuggestedProjectName = SuggestedProjectName,
            };
            foreach (var xref in MissingXrefDetails)
                clone.MissingXrefDetails.Add(xref);
            foreach (var proxy in ProxyDetails)
                clone.ProxyDetails.Add(proxy);
            return clone;
        }

        public bool HasStartupWarnings =>
            MissingXrefCount > 0 || ProxyEntityCount > 0;

        /// <summary>
        /// Any single signal is enough: for example, a drawing with no trackers and no panel groups
        /// but one missing xref still counts as evidence through HasStartupWarnings.
        /// </summary>
        public bool HasDrawingEvidence =>
            HasPvcaseEvidence ||
            HasBranchTrackerEvidence ||
            PanelGroupCount > 0 ||
            HasStartupWarnings;

        /// <summary>
        /// Tutorial fixtures are excluded even when they contain trackers or warnings.
        /// </summary>
        public bool IsCustomerDwg =>
            !IsTutorialFixture && HasDrawingEvidence;
    }

    /// <summary>
    /// Modeless summary window for one context, with a toggleable details pane and two action
    /// buttons that hand the decision back to CustomerDwgWelcomeService.
    /// </summary>
    internal sealed class CustomerDwgWelcomeForm : Form
    {
        private readonly CustomerDwgWelcomeContext _context;
        private readonly TextBox _detailsBox;
        private readonly LinkLabel _detailsLink;
        private bool _detailsVisible;
        /// <summary>
        /// Set before a button closes the form, so the FormClosing handler does not record a second
        /// skip on top of the button's own action.
        /// </summary>
        private bool _handledByButton;

        public CustomerDwgWelcomeForm(CustomerDwgWelcomeContext context)
        {
            // A null context becomes an empty one, so every label can be formatted without null
            // checks; a null DrawingName then shows as "this drawing".
            _context = context ?? new CustomerDwgWelcomeContext();
            Text = "Welcome to Branch";
            Size = new Size(640, 430);
            MinimumSize = new Size(560, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(18),
                BackColor = Color.White,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 4 is the only percent row, so the details box takes all height left after the
            // auto-sized rows.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            var title = new Label
            {
                Text = "Welcome to Branch on " + (_context.DrawingName ?? "this drawing"),
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Color.FromArgb(30, 30, 30),
                Margin = new Padding(0, 0, 0, 14),
            };
            layout.Controls.Add(title, 0, 0);

            // Fixed height without AutoSize, so the summary wraps to the form's width and text
            // taller than 44 pixels is clipped.
            var summary = new Label
            {
                Text = "Detected: " + CustomerDwgStartupAnalyzer.FormatDetectedSummary(_context),
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 44,
                ForeColor = Color.FromArgb(45, 45, 45),
                Margin = new Padding(0, 0, 0, 4),
            };
            layout.Controls.Add(summary, 0, 1);

            var inferred = new Label
            {
                Text = "Inferred Project Type: " + CustomerDwgStartupAnalyzer.FlowDisplayName(_context.InferredFlow),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Color.FromArgb(45, 45, 45),
                Margin = new Padding(0, 0, 0, 14),
            };
            layout.Controls.Add(inferred, 0, 2);

            var warnings = new Label
            {
                Text = FormatWarningSummary(),
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 66,
                ForeColor = Color.FromArgb(45, 45, 45),
                Margin = new Padding(0, 0, 0, 2),
            };
            layout.Controls.Add(warnings, 0, 3);

            // The text is built once here, so later changes to the context are not reflected; the
            // box stays hidden until ToggleDetails shows it.
            _detailsBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248),
                Text = FormatDetails(),
            };
            layout.Controls.Add(_detailsBox, 0, 4);

            // Right-to-left flow puts the first added control on the right: the workflow button
            // ends up rightmost, then the skip button, with the details link on the left.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 14, 0, 0),
            };
            layout.Controls.Add(buttons, 0, 5);

            var workflow = new Button
            {
                Text = "Open Workflow Palette",
                Size = new Size(160, 32),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(8, 0, 0, 0),
            };
            workflow.FlatAppearance.BorderSize = 0;
            workflow.Click += (s, e) =>
            {
                // Marked before Close so the FormClosing handler treats this close as already
                // handled.
                _handledByButton = true;
                CustomerDwgWelcomeService.OpenWorkflow(_context);
                Close();
            };
            buttons.Controls.Add(workflow);

            var browse = new Button
            {
                Text = "Skip - just browse",
                Size = new Size(130, 32),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(8, 0, 0, 0),
            };
            browse.FlatAppearance.BorderColor = Color.FromArgb(210, 210, 210);
            // Records the skip explicitly, which the FormClosing handler would otherwise also do
            // for an unhandled close.
            browse.Click += (s, e) =>
            {
                _handledByButton = true;
                CustomerDwgWelcomeService.SkipBrowse(_context);
                Close();
            };
            buttons.Controls.Add(browse);

            _detailsLink = new LinkLabel
            {
                Text = "Show details",
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 8, 0, 0),
            };
            _detailsLink.LinkClicked += (s, e) => ToggleDetails();
            buttons.Controls.Add(_detailsLink);

            // Any close not started by a button (the title-bar close, or ShowModeless closing this
            // form to open a newer one) is treated as a skip.
            FormClosing += (s, e) =>
            {
                if (!_handledByButton)
                    CustomerDwgWelcomeService.SkipBrowse(_context);
            };
        }

        /// <summary>
        /// Lists only the non-zero warning kinds. For example, 2 missing xrefs and 1500 proxies
        /// from 3 missing applications give "2 missing xrefs" and "1,500 proxy entities from 3
        /// missing applications"; the proxy count uses N0 grouping and the xref count does not.
        /// </summary>
        private string FormatWarningSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine(_context.StartupDialogsSuppressed ? "Suppressed startup warnings:" : "Startup warnings detected:");
            if (_context.MissingXrefCount > 0)
                sb.AppendLine("  - " + _context.MissingXrefCount + " missing xrefs");
            if (_context.ProxyEntityCount > 0)
                sb.AppendLine("  - " + _context.ProxyEntityCount.ToString("N0") + " proxy entities" +
                              (_context.MissingProxyApplicationCount > 0 ? " from " + _context.MissingProxyApplicationCount + " missing applications" : ""));
            if (_context.MissingXrefCount == 0 && _context.ProxyEntityCount == 0)
                sb.AppendLine("  - None");
            return sb.ToString();
        }

        /// <summary>
        /// Empty detail lists print "- None" and the DC capacity line is left out unless TotalDcMw
        /// is positive.
        /// </summary>
        private string FormatDetails()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Drawing: " + _context.DrawingPath);
            sb.AppendLine("Project name: " + _context.SuggestedProjectName);
            sb.AppendLine("Workflow: " + CustomerDwgStartupAnalyzer.FlowDisplayName(_context.InferredFlow));
            sb.AppendLine();
            sb.AppendLine("Detected content");
            sb.AppendLine("- PVcase trackers: " + _context.PvcaseTrackerCount.ToString("N0"));
            sb.AppendLine("- Branch trackers: " + _context.BranchTrackerCount.ToString("N0"));
            sb.AppendLine("- PV areas: " + _context.PvAreaCount.ToString("N0"));
            sb.AppendLine("- Modules: " + _context.ModuleCount.ToString("N0"));
            if (_context.TotalDcMw > 0)
                sb.AppendLine("- DC capacity: " + _context.TotalDcMw.ToString("N2") + " MWdc");
            sb.AppendLine();
            sb.AppendLine("Missing xrefs");
            if (_context.MissingXrefDetails.Count == 0)
                sb.AppendLine("- None");
            foreach (var item in _context.MissingXrefDetails)
                sb.AppendLine("- " + item);
            sb.AppendLine();
            sb.AppendLine("Proxy entities");
            if (_context.ProxyDetails.Count == 0)
                sb.AppendLine("- None");
            foreach (var item in _context.ProxyDetails)
                sb.AppendLine("- " + item);
            return sb.ToString();
        }

        /// <summary>
        /// Switches between fixed heights of 520 and 430, so showing or hiding the details discards
        /// any height the user set by resizing.
        /// </summary>
        private void ToggleDetails()
        {
            _detailsVisible = !_detailsVisible;
            _detailsBox.Visible = _detailsVisible;
            _detailsLink.Text = _detailsVisible ? "Hide details" : "Show details";
            Height = _detailsVisible ? 520 : 430;
        }
    }

    // Pure decision logic for the skip persistence handlers.
    // No AutoCAD references so it stays unit-testable.
    public static class CustomerWelcomeDeferral
    {
        // Only persist when the drawing was modified (DBMOD bit 1).
        public static bool ShouldPersist(int dbmod) => (dbmod & 1) != 0;

        // Autosaves use a ".sv$" extension; empty names are treated the same.
        public static bool IsAutosave(string fileName) =>
            string.IsNullOrWhiteSpace(fileName) ||
            fileName.EndsWith(".sv$", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps per-session state for the welcome flow: which paths Branch opened, the single tracked
    /// form, and skips waiting to be written into their drawings.
    /// </summary>
    internal static class CustomerDwgWelcomeService
    {
        /// <summary>
        /// Path keys are compared case-insensitively, matching how Windows treats file names.
        /// </summary>
        private static readonly WelcomeSessionGate Gate =
            new WelcomeSessionGate(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds normalized paths; case-insensitive, so "C:\Jobs\Site.dwg" and "c:\jobs\site.dwg"
        /// are one entry.
        /// </summary>
        private static readonly HashSet<string> BranchOpenedPaths =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// At most one form is tracked; ShowModeless closes the previous one before replacing it.
        /// </summary>
        private static CustomerDwgWelcomeForm _activeForm;
        /// <summary>
        /// A document is in this map exactly while its three skip handlers are attached; each
        /// handler removes the entry and detaches all three together.
        /// </summary>
        private static readonly Dictionary<Document,
                                            CustomerDwgWelcomeContext> PendingSkips =
            new Dictionary<Document, CustomerDwgWelcomeContext>();
        /// <summary>
        /// Remembers the database object each document had at subscription time, so the save
        /// handler can map its sender back to a document and unsubscribe from that same database.
        /// </summary>
        private static readonly Dictionary<Document, Database> SkipDatabases =
            new Dictionary<Document, Database>();

        public static bool IsWelcomeActive =>
            _activeForm != null && !_activeForm.IsDisposed;

        private static event EventHandler ActiveWelcomeClosed;

        /// <summary>
        /// Runs the action at once when no welcome is open; otherwise it queues a one-shot handler
        /// that unsubscribes before running, so the action runs once, when the tracked form closes.
        /// </summary>
        public static void RunWhenActiveWelcomeCloses(Action action)
        {
            if (action == null)
                return;
            if (!IsWelcomeActive)
            {
                action();
                return;
            }

            EventHandler handler = null;
            handler = (s, e) =>
            {
                ActiveWelcomeClosed -= handler;
                action();
            };
            ActiveWelcomeClosed += handler;
        }

        /// <summary>
        /// Stored in normalized form so the lookup in ShowForDocumentIfNeeded matches regardless of
        /// relative segments or a trailing backslash.
        /// </summary>
        public static void MarkBranchOpenIntent(string path)
        {
            var normalized = NormalizePath(path);
            if (!string.IsNullOrWhiteSpace(normalized))
                BranchOpenedPaths.Add(normalized);
        }

        // Drawings whose path was marked as opened by Branch are treated as
        // opened via the customer flow.
        public static bool ShowForDocumentIfNeeded(Document doc)
        {
            // Headless sessions never show UI, so they report that nothing was shown.
            if (doc == null || doc.IsDisposed || App.IsHeadless)
                return false;
            // Normalized the same way as MarkBranchOpenIntent; an empty or unmarked path means the
            // drawing is treated as not opened through the Branch flow.
            var path = NormalizePath(SafeDocumentPath(doc));
            var intent = !string.IsNullOrWhiteSpace(path) &&
                         BranchOpenedPaths.Contains(path);
            return ShowForDocumentIfNeeded(doc, intent);
        }

        public static bool ShowForDocumentIfNeeded(Document doc,
                                                   bool openedViaBranchCustomerFlow)
        {
            // Headless runs continue silently.
            if (doc == null || doc.IsDisposed || App.IsHeadless)
                return false;
            // Keyed per drawing path, so the gate can tie its decision for this drawing to this
            // key within the session.
            var key = StartupScanReuse.SessionKey(SafeDocumentPath(doc));
            CustomerDwgWelcomeContext context;
            // The factory runs the analysis and the predicate decides whether to show. A
            // Branch-opened drawing with no evidence still qualifies, but an earlier cancel,
            // dismissal or tutorial fixture blocks it either way; a false result from the gate
            // means no form appears.
            if (!Gate.Decide(key, () =>
            {
                var analyzed = CustomerDwgStartupAnalyzer.Analyze(doc, openedViaBranchCustomerFlow);
                analyzed.StartupDialogsSuppressed = openedViaBranchCustomerFlow ||
                                                    CustomerDwgStartupDialogPolicy.SuppressionEnabled;
                return analyzed;
            }, analyzed => !analyzed.ProjectSetupCanceled &&
                           !analyzed.WelcomeDismissed &&
                           !analyzed.IsTutorialFixture &&
                           (analyzed.IsCustomerDwg || openedViaBranchCustomerFlow), out context))
                return false;

            ShowModeless(context);
            return true;
        }

        /// <summary>
        /// Writes defaults with canceled false and dismissed true, so an earlier
        /// LeafProjectCanceled is cleared; it acts on whichever document is active when the button
        /// is clicked.
        /// </summary>
        public static void OpenWorkflow(CustomerDwgWelcomeContext context)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            ApplyInferredProjectDefaults(doc, context, false, true);
            try
            {
                // A null context falls back to the rooftop flow, the same fallback
                // ApplyInferredProjectDefaults uses.
                var flow = context?.InferredFlow ?? FlowType.Rooftop;
                LeafPaletteSet.Show();
                PaletteController.Instance.SetFlow(flow, PaletteFlowChangeReason.DocumentAlignment);
            }
            catch (Exception ex)
            {
                // Palette failures are reported on the command line instead of being thrown into
                // the button handler.
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nBranch welcome: could not open workflow palette: " + ex.Message);
            }
        }

        /// <summary>
        /// Nothing is written now; the choice waits until the drawing is modified by a command or
        /// saved, so a skip alone does not dirty the drawing.
        /// </summary>
        public static void SkipBrowse(CustomerDwgWelcomeContext context)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.IsDisposed)
                return;
            // Keep the skip in memory and persist it into the drawing only
            // once the drawing is saved.
            if (!PendingSkips.ContainsKey(doc))
            {
                PendingSkips.Add(doc, context);
                doc.CommandEnded += PersistPendingSkipOnCommandEnded;
                doc.BeginDocumentClose += DropPendingSkipOnClose;
                var db = doc.Database;
                SkipDatabases[doc] = db;
                db.BeginSave += PersistPendingSkipOnBeginSave;
            }
            else
            {
                PendingSkips[doc] = context;
            }
        }

        /// <summary>
        /// Writes the pending skip once a command finishes with the drawing modified; state and all
        /// three handlers are removed before writing, so the skip is persisted at most once.
        /// </summary>
        private static void PersistPendingSkipOnCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                var doc = sender as Document;
                if (doc == null || !PendingSkips.ContainsKey(doc))
                    return;
                // Skips events for background documents, because the system variable read next and
                // ApplyInferredProjectDefaults both act on the active document.
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                    return;
                // For example, DBMOD 5 has bit 1 set and persists, while DBMOD 4 does not and the
                // skip stays pending.
                if (!CustomerWelcomeDeferral.ShouldPersist(Convert.ToInt32(
                        Application.GetSystemVariable("DBMOD"))))
                    return;

                var context = PendingSkips[doc];
                PendingSkips.Remove(doc);
                doc.CommandEnded -= PersistPendingSkipOnCommandEnded;
                doc.BeginDocumentClose -= DropPendingSkipOnClose;
                Database pendingDb;
                if (SkipDatabases.TryGetValue(doc, out pendingDb))
                {
                    SkipDatabases.Remove(doc);
                    pendingDb.BeginSave -= PersistPendingSkipOnBeginSave;
                }
                // canceled and dismissed are both true here, unlike OpenWorkflow, which passes
                // canceled false.
                ApplyInferredProjectDefaults(doc, context, true, true);
            }
            catch (Exception)
            {
                // Best-effort persistence.
            }
        }

        // Catches any save of a drawing's database; autosaves are ignored.
        private static void PersistPendingSkipOnBeginSave(object sender,
                                                          DatabaseIOEventArgs e)
        {
            try
            {
                var pendingDb = sender as Database;
                // Autosaves and unnamed saves leave the skip pending for a real save.
                if (pendingDb == null ||
                    CustomerWelcomeDeferral.IsAutosave(e?.FileName))
                    return;
                Document doc = null;
                // Matches on the unmanaged pointer rather than on the managed wrapper reference,
                // and ignores disposed documents.
                foreach (var entry in SkipDatabases)
                {
                    if (!entry.Key.IsDisposed &&
                        entry.Value.UnmanagedObject == pendingDb.UnmanagedObject)
                    {
                        doc = entry.Key;
                        break;
                    }
                }
                if (doc == null || !PendingSkips.ContainsKey(doc))
                    return;
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                    return;
                var context = PendingSkips[doc];
                PendingSkips.Remove(doc);
                doc.CommandEnded -= PersistPendingSkipOnCommandEnded;
                doc.BeginDocumentClose -= DropPendingSkipOnClose;
                Database cleanup;
                if (SkipDatabases.TryGetValue(doc, out cleanup))
                {
                    SkipDatabases.Remove(doc);
                    cleanup.BeginSave -= PersistPendingSkipOnBeginSave;
                }
                ApplyInferredProjectDefaults(doc, context, true, true);
            }
            catch (Exception)
            {
                // Best-effort persistence.
            }
        }

        /// <summary>
        /// Discards a pending skip without writing it when the document closes unsaved, and
        /// detaches every handler so nothing fires on the closed document.
        /// </summary>
        private static void DropPendingSkipOnClose(object sender,
                                                   DocumentBeginCloseEventArgs e)
        {
            try
            {
                var doc = sender as Document;
                if (doc == null)
                    return;
                PendingSkips.Remove(doc);
                doc.CommandEnded -= PersistPendingSkipOnCommandEnded;
                doc.BeginDocumentClose -= DropPendingSkipOnClose;
                Database pendingDb;
                if (SkipDatabases.TryGetValue(doc, out pendingDb))
                {
                    SkipDatabases.Remove(doc);
                    pendingDb.BeginSave -= PersistPendingSkipOnBeginSave;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any earlier form is closed first, which runs its FormClosing handler and records a skip
        /// for it unless a button already handled it.
        /// </summary>
        private static void ShowModeless(CustomerDwgWelcomeContext context)
        {
            try
            {
                if (_activeForm != null && !_activeForm.IsDisposed)
                    _activeForm.Close();

                _activeForm = new CustomerDwgWelcomeForm(context);
                _activeForm.FormClosed += (s, e) =>
                {
                    // A FormClosed from a form that is no longer tracked neither clears the newer
                    // form nor raises ActiveWelcomeClosed.
                    if (ReferenceEquals(_activeForm, s))
                    {
                        _activeForm = null;
                        ActiveWelcomeClosed?.Invoke(null, EventArgs.Empty);
                    }
                };
                Application.ShowModelessDialog(_activeForm);
            }
            catch (Exception ex)
            {
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nBranch welcome: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies only to the active, live document, under a document lock. The project name is
        /// filled only when empty; ground-mount flows always overwrite the installation design,
        /// rooftop fills it only when empty, and any other flow leaves it as it is.
        /// </summary>
        private static void ApplyInferredProjectDefaults(Document doc,
                                                         CustomerDwgWelcomeContext context,
                                                         bool canceled,
                                                         bool dismissed)
        {
            if (doc == null || doc.IsDisposed)
                return;
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                return;
            try
            {
                using (doc.LockDocument())
                {
                    var props = new DrawingProperties();
                    if (string.IsNullOrWhiteSpace(props.Default.ProjectName))
                        props.Default.ProjectName = context?.SuggestedProjectName ?? "Customer DWG";

                    var flow = context?.InferredFlow ?? FlowType.Rooftop;
                    switch (flow)
                    {
                        case FlowType.GroundMount:
                        case FlowType.GroundMountPhysical:
                        case FlowType.PvcaseParity:
                            props.Default.InstallationDesign = AppConstants.Ground;
                            break;
                        case FlowType.Rooftop:
                            if (string.IsNullOrWhiteSpace(props.Default.InstallationDesign))
                                props.Default.InstallationDesign = AppConstants.Roof;
                            break;
                    }

                    // The cancel flag is written both ways, so OpenWorkflow's false clears a
                    // cancel recorded earlier.
                    if (canceled)
                        props.Default.LeafProjectCanceled = true;
                    else
                        props.Default.LeafProjectCanceled = false;
                    // Dismissal is only ever set, never cleared, so the gate's predicate keeps
                    // blocking the welcome once it is saved.
                    if (dismissed)
                        props.Default.CustomerWelcomeDismissed = true;

                    props.Save();
                }
            }
            catch
            {
                // Defaults are useful, but never block BRANCH from opening.
            }
        }

        /// <summary>
        /// Prefers the database file name, then the document name, and returns "" if either read
        /// throws.
        /// </summary>
        private static string SafeDocumentPath(Document doc)
        {
            try { return doc?.Database?.Filename ?? doc?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Resolves to a full path and drops trailing backslashes, so "C:\Jobs\..\Jobs\Site.dwg"
        /// becomes "C:\Jobs\Site.dwg"; input that GetFullPath rejects falls back to the trimmed
        /// original.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            try
            {
                return Path.GetFullPath(path).TrimEnd('\\');
            }
            catch
            {
                return path.Trim();
            }
        }
    }
}
