/*
 * Builds a docked WinForms panel inside AutoCAD that lists guardrail rule results as cards under
 * category headers, below a health banner, with Validate and Export buttons. Validate does not
 * evaluate anything itself. It queues an AutoCAD command and leaves the button disabled, so the
 * code that runs that command is expected to call RunValidation with a snapshot and then
 * CompleteValidation. RunValidation stores the engine's results in _lastResults. The card list,
 * the health banner and the export all read from that one list. Export passes _lastResults to
 * GuardrailsReportExporter, which writes it as text or JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Demo.V3.Panel;
using ObteVio.Guardrails.Core;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// Main guardrails panel control — shows all rule results as cards
    /// organized by category, with a health banner at the top.
    /// Also exports reports as TXT or JSON.
    /// </summary>
    public class GuardrailsPanelControl : UserControl
    {
        private Panel _headerPanel;
        private Panel _contentPanel;
        private FlowLayoutPanel _cardsPanel;
        private Panel _footerPanel;
        private HealthBanner _healthBanner;
        private Button _validateButton;
        private Label _lastCheckLabel;
        private Button _exportButton;

        /// <summary>
        /// _lastResults stays null until the first RunValidation call with a non-null snapshot, and
        /// ExportButton_Click refuses to export while it is null or empty.
        /// </summary>
        private GuardrailEngine _engine;
        private List<GuardrailResult> _lastResults;

        public GuardrailsPanelControl()
        {
            _engine = new GuardrailEngine();
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            BackColor = DemoPanelControl.BackgroundWhite;
            Dock = DockStyle.Fill;
            Font = new Font("Segoe UI", 9.5f);

            // --- Footer (Export) ---
            _footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = DemoPanelControl.SubtleGray,
                Padding = new Padding(14, 8, 14, 8),
            };

            // No Location is set here, so the button sits at (0,0) until RepositionControls places
            // it 14 px from the footer's right edge on a resize.
            _exportButton = new Button
            {
                Text = "Export Report",
                Size = new Size(100, 28),
                FlatStyle = FlatStyle.Flat,
                ForeColor = DemoPanelControl.TextSecondary,
                Font = new Font("Segoe UI", 8.5f),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            _exportButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
            _exportButton.Click += ExportButton_Click;
            _footerPanel.Controls.Add(_exportButton);

            // --- Header ---
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = DemoPanelControl.BackgroundWhite,
                Padding = new Padding(14, 8, 14, 0),
            };

            var title = new Label
            {
                Text = "Design Guardrails",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextPrimary,
                AutoSize = true,
                Location = new Point(14, 8),
            };
            _headerPanel.Controls.Add(title);

            // Like the export button, this is placed by RepositionControls, 14 px from the
            // header's right edge and 8 px from its top.
            _validateButton = new Button
            {
                Text = "Validate",
                Size = new Size(80, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = DemoPanelControl.BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            // A border size of 0 removes the flat-style outline, so only the brand-blue fill
            // shows.
            _validateButton.FlatAppearance.BorderSize = 0;
            _validateButton.Click += ValidateButton_Click;
            _headerPanel.Controls.Add(_validateButton);

            _lastCheckLabel = new Label
            {
                Text = "Not yet validated",
                Font = new Font("Segoe UI", 8.0f),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = true,
                Location = new Point(14, 42),
            };
            _headerPanel.Controls.Add(_lastCheckLabel);

            // --- Health banner ---
            _healthBanner = new HealthBanner();

            // --- Scrollable content ---
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = DemoPanelControl.BackgroundWhite,
                Padding = new Padding(4, 4, 4, 4),
            };

            // AutoSize with GrowAndShrink lets the flow panel grow to the total height of its
            // cards, so the scrollbar comes from the outer AutoScroll _contentPanel and not from
            // the flow panel.
            _cardsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0),
            };

            _contentPanel.Controls.Add(_cardsPanel);

            // The header, banner and footer rows have fixed heights of 66, 44 and 46 px, and the
            // content row takes all the remaining height.
            var tableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));  // header
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));  // health banner
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // content
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));  // footer

            // The Top and Bottom docks set earlier are replaced with Fill, so each panel fills its
            // own table cell instead of docking inside the table.
            _headerPanel.Dock = DockStyle.Fill;
            _healthBanner.Dock = DockStyle.Fill;
            _contentPanel.Dock = DockStyle.Fill;
            _footerPanel.Dock = DockStyle.Fill;

            tableLayout.Controls.Add(_headerPanel, 0, 0);
            tableLayout.Controls.Add(_healthBanner, 0, 1);
            tableLayout.Controls.Add(_contentPanel, 0, 2);
            tableLayout.Controls.Add(_footerPanel, 0, 3);

            Controls.Add(tableLayout);

            // Layout is recomputed only when this control is resized; nothing else calls
            // RepositionControls.
            Resize += (s, e) => RepositionControls();
        }

        private void RepositionControls()
        {
            // The null checks let the handler run safely even if it fires before these fields are
            // assigned.
            if (_validateButton != null && _headerPanel != null)
                _validateButton.Location = new Point(_headerPanel.ClientSize.Width - _validateButton.Width - 14, 8);

            if (_exportButton != null && _footerPanel != null)
                _exportButton.Location = new Point(_footerPanel.ClientSize.Width - _exportButton.Width - 14, 8);

            // Cards are 8 px narrower than the flow panel but never narrower than 300 px. For
            // example, a client width of 250 gives 300 and a width of 500 gives 492. RefreshCards
            // uses the same formula for new cards.
            int cardWidth = Math.Max(_cardsPanel.ClientSize.Width - 8, 300);
            foreach (Control c in _cardsPanel.Controls)
                c.Width = cardWidth;
        }

        /// <summary>
        /// Run validation and display results using an explicit design snapshot.
        /// </summary>
        public void RunValidation(DesignSnapshot snapshot)
        {
            // A null snapshot returns early, leaving the previous results, label and cards
            // unchanged.
            if (snapshot == null) return;

            _lastResults = _engine.EvaluateAll(snapshot);

            // The synthetic warning is appended after evaluation, so it is shown as a card, passed
            // to the health banner and included in exports like any rule result.
            if (snapshot.CollectionIncomplete)
            {
                _lastResults.Add(new GuardrailResult
                {
                    RuleId = "SNAPSHOT-COLLECTION",
                    RuleTitle = "Design snapshot collection",
                    Category = "Code Safety",
                    Severity = GuardrailSeverity.Warning,
                    Description = "Guardrails collected a partial design snapshot. Some pass/skip results may be based on incomplete drawing data.",
                    SourceRef = "DesignSnapshotCollector",
                });
            }

            // Shows local time in 12-hour form with seconds, for example 3:07:45 PM.
            _lastCheckLabel.Text = $"Last check: {DateTime.Now:h:mm:ss tt}";
            RefreshCards(_lastResults);
        }

        /// <summary>
        /// Backward-compatible convenience method. The AutoCAD command path should
        /// use RunValidation(DesignSnapshot) because it runs on the document thread.
        /// </summary>
        public void RunValidation()
        {
            // Collection runs on whatever thread calls this overload, since it does no thread
            // switching of its own.
            var snapshot = DesignSnapshotCollector.Collect();
            RunValidation(snapshot);
        }

        private void RefreshCards(List<GuardrailResult> results)
        {
            // Grouping below depends on this order, because a category header is added only when
            // the category changes between consecutive results.
            var ordered = GuardrailEngine.OrderForDisplay(results);

            _cardsPanel.SuspendLayout();
            _contentPanel.AutoScrollPosition = Point.Empty;
            // Controls are removed from index 0 and disposed one at a time. A Label's Font is read
            // before disposal and disposed afterwards, because category headers and the
            // placeholder each own a separate Font instance.
            while (_cardsPanel.Controls.Count > 0)
            {
                var old = _cardsPanel.Controls[0];
                Font ownFont = old is Label ? old.Font : null;
                _cardsPanel.Controls.RemoveAt(0);
                old.Dispose();
                if (ownFont != null) ownFont.Dispose();
            }

            // With no results, a placeholder is shown and the banner still gets the empty list, so
            // it does not keep showing the previous health.
            if (ordered.Count == 0)
            {
                var placeholder = new Label
                {
                    Text = "No rules evaluated. Click Validate to check your design.",
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = DemoPanelControl.TextSecondary,
                    AutoSize = true,
                    Padding = new Padding(10, 20, 10, 20),
                };
                _cardsPanel.Controls.Add(placeholder);
                _cardsPanel.ResumeLayout();
                _healthBanner.UpdateHealth(ordered);
                return;
            }

            int cardWidth = Math.Max(_cardsPanel.ClientSize.Width - 8, 300);

            // Group by category
            string currentCategory = null;
            foreach (var result in ordered)
            {
                // A null category becomes Other, and the comparison ignores case. For example,
                // categories Load, load and null in sequence produce only two headers, LOAD and
                // OTHER.
                var cat = result.Category ?? "Other";
                if (!string.Equals(cat, currentCategory, StringComparison.OrdinalIgnoreCase))
                {
                    currentCategory = cat;
                    _cardsPanel.Controls.Add(CreateCategoryHeader(cat, cardWidth));
                }

                // Each card starts at the current computed width, and RepositionControls updates
                // it on later resizes.
                var card = new RuleCard { Width = cardWidth };
                card.SetResult(result);
                _cardsPanel.Controls.Add(card);
            }

            _cardsPanel.ResumeLayout();

            // Keep the viewport anchored at the health banner / report title.
            // This avoids AutoScroll leaving the panel visually detached from the header.
            _contentPanel.AutoScrollPosition = Point.Empty;
            // Adding cards grows the flow panel, so the scroll position is reset again after
            // ResumeLayout and layout is forced, keeping the view at the top.
            _contentPanel.PerformLayout();

            _healthBanner.UpdateHealth(ordered);
        }

        /// <summary>
        /// The method is static and keeps no state. The returned label owns its new Font, which
        /// RefreshCards disposes on the next refresh.
        /// </summary>
        private static Label CreateCategoryHeader(string category, int cardWidth)
        {
            return new Label
            {
                Text = category.ToUpperInvariant(),
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = false,
                Height = 24,
                Width = cardWidth,
                Padding = new Padding(10, 8, 0, 0),
            };
        }

        private void ValidateButton_Click(object sender, EventArgs e)
        {
            // The button stays disabled and reads "Checking..." until CompleteValidation is
            // called; within this method only the catch path calls it.
            _validateButton.Enabled = false;
            _validateButton.Text = "Checking...";

            try
            {
                // AutoCAD object/database collection must run on the main
                // document thread. This button can be called from WinForms
                // handlers, so route validation through a normal AutoCAD command.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    throw new InvalidOperationException("No active drawing is available.");

                // The trailing space submits the command like Enter. The flags ask AutoCAD to
                // activate the document, skip wrapping up an inactive document, and echo the
                // command.
                doc.SendStringToExecute("GUARDRAILSVALIDATE ", true, false, true);
            }
            catch (Exception ex)
            {
                // If queuing fails, no command will run, so the button is restored here right
                // away.
                CompleteValidation();
                Test1.Telemetry.Telemetry.TrackException(ex, "GuardrailsPanelControl.ValidateButton_Click");

                // The active document is read again here because doc may be null at this point.
                var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage($"\n[Guardrails] Could not queue validation: {ex.Message}");
            }
        }

        /// <summary>
        /// This is public so the code that runs the queued command can re-enable the button when it
        /// finishes.
        /// </summary>
        public void CompleteValidation()
        {
            _validateButton.Enabled = true;
            _validateButton.Text = "Validate";
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            // A validation that produced an empty list blocks export the same way as no validation
            // at all.
            if (_lastResults == null || _lastResults.Count == 0)
            {
                MessageBox.Show(
                    "Run validation first before exporting.",
                    "Guardrails",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "Text Report (*.txt)|*.txt|JSON Report (*.json)|*.json";
                sfd.Title = "Export Guardrails Report";
                sfd.FileName = "guardrails-report";

                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // The format comes from the file extension, not the selected filter. A .json
                    // extension in any case gives JSON, and anything else, including no extension,
                    // gives text.
                    var ext = Path.GetExtension(sfd.FileName).ToLowerInvariant();
                    if (ext == ".json")
                        GuardrailsReportExporter.ExportJson(sfd.FileName, _lastResults);
                    else
                        GuardrailsReportExporter.ExportText(sfd.FileName, _lastResults);
                }
            }
        }
    }
}
