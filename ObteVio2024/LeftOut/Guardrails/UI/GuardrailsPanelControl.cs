/*
 * Shows the guardrail results inside the palette. The layout has a fixed header with the Validate
 * button and last-check time, a health banner, a scrolling list of rule cards grouped by category,
 * and a footer for report export. Clicking Validate does not evaluate anything directly. It queues
 * the GUARDRAILSVALIDATE command, which calls RunValidation and then CompleteValidation to restore
 * the button. RunValidation collects a snapshot, evaluates the rules through the engine, redraws
 * the cards and banner, and keeps the results for export.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ObteVio.Demo.V3.Panel;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.UI
{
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
        /// One engine per panel is reused for every validation.
        /// </summary>
        private GuardrailEngine _engine;
        /// <summary>
        /// This is null until the first validation. Export reads it and refuses to run while it is
        /// null or empty.
        /// </summary>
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

            // The Dock and Height set here are overridden once the panel goes into the root table,
            // where the row size sets its height.
            _footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = DemoPanelControl.SubtleGray,
                Padding = new Padding(14, 8, 14, 8)
            };

            // Both header and footer buttons get their Location from RepositionControls, which
            // runs on every resize of this control.
            _exportButton = new Button
            {
                Text = "Export Report",
                Size = new Size(100, 28),
                FlatStyle = FlatStyle.Flat,
                ForeColor = DemoPanelControl.TextSecondary,
                Font = new Font("Segoe UI", 8.5f),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _exportButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
            _exportButton.Click += new System.EventHandler(ExportButton_Click);
            _footerPanel.Controls.Add(_exportButton);

            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = DemoPanelControl.BackgroundWhite,
                Padding = new Padding(14, 8, 14, 0)
            };

            Label titleLabel = new Label
            {
                Text = "Design Guardrails",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextPrimary,
                AutoSize = true,
                Location = new Point(14, 8)
            };
            _headerPanel.Controls.Add(titleLabel);

            _validateButton = new Button
            {
                Text = "Validate",
                Size = new Size(80, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = DemoPanelControl.BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _validateButton.FlatAppearance.BorderSize = 0;
            _validateButton.Click += new System.EventHandler(ValidateButton_Click);
            _headerPanel.Controls.Add(_validateButton);

            _lastCheckLabel = new Label
            {
                Text = "Not yet validated",
                Font = new Font("Segoe UI", 8f),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = true,
                Location = new Point(14, 42)
            };
            _headerPanel.Controls.Add(_lastCheckLabel);

            _healthBanner = new HealthBanner();

            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = DemoPanelControl.BackgroundWhite,
                Padding = new Padding(4, 4, 4, 4)
            };

            _cardsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0)
            };
            _contentPanel.Controls.Add(_cardsPanel);

            // Use TableLayoutPanel for header/content/footer so header and footer are
            // guaranteed to stay fixed while content fills the remaining space.
            // Dock.Fill inside TableLayoutPanel cells forces the inner controls to fill
            // their assigned cell — no two controls ever share the same coordinates.
            TableLayoutPanel rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The absolute rows match the header's 66-pixel and footer's 46-pixel heights. The
            // content row takes all the remaining height.
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));   // header
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));   // health banner
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // content (fills)
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));   // footer

            _headerPanel.Dock = DockStyle.Fill;
            _healthBanner.Dock = DockStyle.Fill;
            _contentPanel.Dock = DockStyle.Fill;
            _footerPanel.Dock = DockStyle.Fill;

            rootLayout.Controls.Add(_headerPanel,  0, 0);
            rootLayout.Controls.Add(_healthBanner, 0, 1);
            rootLayout.Controls.Add(_contentPanel, 0, 2);
            rootLayout.Controls.Add(_footerPanel,  0, 3);

            Controls.Add(rootLayout);

            // Reposition header buttons and anchored header/footer controls on resize.
            Resize += delegate
            {
                RepositionControls();
            };
        }

        /// <summary>
        /// Example: a header 480 pixels wide puts the 80-pixel Validate button at x = 480 - 80 - 14
        /// = 386. A footer of the same width puts the 100-pixel export button at x = 366.
        /// </summary>
        private void RepositionControls()
        {
            if (_validateButton != null && _headerPanel != null)
            {
                _validateButton.Location = new Point(
                    _headerPanel.ClientSize.Width - _validateButton.Width - 14, 8);
            }

            if (_exportButton != null && _footerPanel != null)
            {
                _exportButton.Location = new Point(
                    _footerPanel.ClientSize.Width - _exportButton.Width - 14, 8);
            }

            // FlowLayoutPanel children do not reliably fill the panel width like Dock.Fill
            // controls; stretch each card and header label to the viewport width.
            int cardContentWidth = System.Math.Max(_cardsPanel.ClientSize.Width - 8, 300);
            // Cards and category headers are set to the panel width minus 8, but never below 300.
            // For example, a 250-pixel panel still gives 300-pixel cards.
            foreach (object ctrl in _cardsPanel.Controls)
            {
                ((Control)ctrl).Width = cardContentWidth;
            }
        }

        /// <summary>
        /// A null snapshot does nothing, so the previous cards, results and time stamp stay in
        /// place.
        /// </summary>
        public void RunValidation(DesignSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            _lastResults = _engine.EvaluateAll(snapshot);
            // For a partial snapshot, a warning result is added after the engine runs, so it is
            // shown and exported along with the rule results.
            if (snapshot.CollectionIncomplete)
            {
                _lastResults.Add(new GuardrailResult
                {
                    RuleId = "SNAPSHOT-COLLECTION",
                    RuleTitle = "Design snapshot collection",
                    Category = "Code Safety",
                    Severity = GuardrailSeverity.Warning,
                    Description = "Guardrails collected a partial design snapshot. Some pass/skip results may be based on incomplete drawing data.",
                    SourceRef = "DesignSnapshotCollector"
                });
            }
            // "h:mm:ss tt" gives a 12-hour time such as 3:07:45 PM, with the AM/PM text taken from
            // the current culture.
            _lastCheckLabel.Text = string.Format("Last check: {0}",
                System.DateTime.Now.ToString("h:mm:ss tt"));

            RefreshCards(_lastResults);
        }

        public void RunValidation()
        {
            // Called from the commands. It does not touch the Validate button, which the
            // GUARDRAILSVALIDATE command restores afterwards.
            DesignSnapshot snapshot = DesignSnapshotCollector.Collect();
            RunValidation(snapshot);
        }

        private void RefreshCards(List<GuardrailResult> results)
        {
            // The engine decides the order. A header is added whenever a card's category differs
            // from the previous card's, so each category gets a single header only if the ordering
            // keeps its results together.
            List<GuardrailResult> ordered = GuardrailEngine.OrderForDisplay(results);

            // Layout is suspended while the cards are swapped, so the panel lays out only once, at
            // ResumeLayout.
            _cardsPanel.SuspendLayout();
            // Reset the viewport after content changes so the scrollbar does not grow without bound.
            _contentPanel.AutoScrollPosition = Point.Empty;

            // Old cards and headers are removed and disposed one at a time. A Label's Font is
            // captured first and disposed after the label, because each label made here gets its
            // own Font.
            while (_cardsPanel.Controls.Count > 0)
            {
                Control old = _cardsPanel.Controls[0];
                Font ownFont = old is Label ? old.Font : null;
                _cardsPanel.Controls.RemoveAt(0);
                old.Dispose();
                if (ownFont != null) ownFont.Dispose();
            }

            // With no results, a single hint label is shown, and the banner is still updated with
            // the empty list.
            if (ordered.Count == 0)
            {
                Label emptyLabel = new Label
                {
                    Text = "No rules evaluated. Click Validate to check your design.",
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = DemoPanelControl.TextSecondary,
                    AutoSize = true,
                    Padding = new Padding(10, 20, 10, 20)
                };
                _cardsPanel.Controls.Add(emptyLabel);
                _cardsPanel.ResumeLayout();
                _healthBanner.UpdateHealth(ordered);
                return;
            }

            int cardWidth = System.Math.Max(_cardsPanel.ClientSize.Width - 8, 300);
            string lastCategory = null;
            foreach (GuardrailResult result in ordered)
            {
                // Example: categories Electrical, Electrical, Code Safety produce ELECTRICAL,
                // card, card, CODE SAFETY, card. A null category is grouped as Other.
                string category = result.Category ?? "Other";
                if (!string.Equals(category, lastCategory, System.StringComparison.Ordinal))
                {
                    lastCategory = category;
                    _cardsPanel.Controls.Add(CreateCategoryHeader(category, cardWidth));
                }

                RuleCard card = new RuleCard();
                card.Width = cardWidth;
                card.SetResult(result);
                _cardsPanel.Controls.Add(card);
            }

            _cardsPanel.ResumeLayout();
            // The scroll position is reset again once the new cards exist, so the list opens at
            // the top.
            _contentPanel.AutoScrollPosition = Point.Empty;
            _contentPanel.PerformLayout();
            _healthBanner.UpdateHealth(ordered);
        }

        /// <summary>
        /// Each header has the same width as the cards and its own Font, which the clearing loop
        /// disposes.
        /// </summary>
        private static Label CreateCategoryHeader(string category, int cardWidth)
        {
            return new Label
            {
                Text = category.ToUpperInvariant(),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = false,
                Height = 24,
                Width = cardWidth,
                Padding = new Padding(10, 8, 0, 0)
            };
        }

        /// <summary>
        /// The trailing space in the queued string submits the command. GUARDRAILSVALIDATE then
        /// runs later from the command line, not inside this click handler. The button stays
        /// disabled until that command's finally calls CompleteValidation.
        /// </summary>
        private void ValidateButton_Click(object sender, System.EventArgs e)
        {
            _validateButton.Enabled = false;
            _validateButton.Text = "Checking...";
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document document =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    throw new System.InvalidOperationException("No active drawing is available.");
                }

                document.SendStringToExecute("GUARDRAILSVALIDATE ", true, false, true);
            }
            catch (System.Exception ex)
            {
                // If queuing fails, no command will run to restore the button, so it is restored
                // here.
                CompleteValidation();
                Test1.Telemetry.Telemetry.TrackException(ex, "GuardrailsPanelControl.ValidateButton_Click");
                Autodesk.AutoCAD.EditorInput.Editor ed =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null) ed.WriteMessage($"\n[Guardrails] Could not queue validation: {ex.Message}");
            }
        }

        /// <summary>
        /// Public so that the GUARDRAILSVALIDATE command can return the button to its idle state.
        /// </summary>
        public void CompleteValidation()
        {
            _validateButton.Enabled = true;
            _validateButton.Text = "Validate";
        }

        private void ExportButton_Click(object sender, System.EventArgs e)
        {
            if (_lastResults == null || _lastResults.Count == 0)
            {
                MessageBox.Show("Run validation first before exporting.", "Guardrails",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Text Report (*.txt)|*.txt|JSON Report (*.json)|*.json";
                sfd.Title = "Export Guardrails Report";
                sfd.FileName = "guardrails-report";

                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // Only a .json extension, in any letter case, gives JSON. Any other extension,
                    // including .txt, gives the text report.
                    string ext = Path.GetExtension(sfd.FileName).ToLowerInvariant();
                    if (ext == ".json")
                    {
                        GuardrailsReportExporter.ExportJson(sfd.FileName, _lastResults);
                    }
                    else
                    {
                        GuardrailsReportExporter.ExportText(sfd.FileName, _lastResults);
                    }
                }
            }
        }
    }
}
