/*
 * Shows a strip docked to the top of its parent that summarizes a set of guardrail results as a
 * status word, a background and text colour pair, and a line of per-severity counts. UpdateHealth
 * gets the counts and the overall health from GuardrailEngine. It then picks one of three looks:
 * red for Error or Critical, amber for Warning, and green otherwise. SetHealthy applies the green
 * look with a given detail line. The two labels are created once in the constructor, and
 * afterwards only their text and colours change.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.UI
{
    public class HealthBanner : UserControl
    {
        private Label _statusLabel;
        private Label _countsLabel;

        /// <summary>
        /// Each state pairs a light background with a darker text colour for the status label.
        /// </summary>
        private static readonly Color HealthyBg = Color.FromArgb(232, 245, 233);
        private static readonly Color WarningBg = Color.FromArgb(255, 249, 230);
        private static readonly Color ErrorBg = Color.FromArgb(255, 235, 238);
        private static readonly Color HealthyFg = ZalvaBex.GreenOnLight;
        private static readonly Color WarningFg = Color.FromArgb(200, 140, 0);
        private static readonly Color ErrorFg = Color.FromArgb(200, 50, 50);

        public HealthBanner()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            // A height of 44 fits the status label at y 6 and the counts label at y 26.
            Height = 44;
            BackColor = HealthyBg;
            Padding = new Padding(16, 6, 16, 6);

            _statusLabel = new Label
            {
                Text = "HEALTHY",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = HealthyFg,
                AutoSize = true,
                Location = new Point(16, 6)
            };
            Controls.Add(_statusLabel);

            _countsLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextSecondary,
                AutoSize = true,
                Location = new Point(16, 26)
            };
            Controls.Add(_countsLabel);
        }

        public void UpdateHealth(List<GuardrailResult> results)
        {
            // A null or empty list shows green with "No rules evaluated" and does not call
            // GuardrailEngine.
            if (results == null || results.Count == 0)
            {
                SetHealthy("No rules evaluated");
                return;
            }

            var counts = GuardrailEngine.CountBySeverity(results);
            var overall = GuardrailEngine.OverallHealth(results);

            // Severities missing from the counts dictionary are read as zero.
            int crit = counts.ContainsKey(GuardrailSeverity.Critical) ? counts[GuardrailSeverity.Critical] : 0;
            int err = counts.ContainsKey(GuardrailSeverity.Error) ? counts[GuardrailSeverity.Error] : 0;
            int warn = counts.ContainsKey(GuardrailSeverity.Warning) ? counts[GuardrailSeverity.Warning] : 0;
            int info = counts.ContainsKey(GuardrailSeverity.Info) ? counts[GuardrailSeverity.Info] : 0;
            int pass = counts.ContainsKey(GuardrailSeverity.Pass) ? counts[GuardrailSeverity.Pass] : 0;

            // Zero counts are left out except pass, which is always shown. For example, 1
            // critical, 2 errors, 0 warnings, 3 info and 5 pass give "1 critical  |  2 errors  |
            // 3 info  |  5 pass". Only errors and warnings get a plural "s", and only when the
            // count is above one.
            var parts = new List<string>();
            if (crit > 0) parts.Add($"{crit} critical");
            if (err > 0) parts.Add($"{err} error{(err > 1 ? "s" : "")}");
            if (warn > 0) parts.Add($"{warn} warning{(warn > 1 ? "s" : "")}");
            if (info > 0) parts.Add($"{info} info");
            parts.Add($"{pass} pass");

            string countsText = string.Join("  |  ", parts);

            // These comparisons rely on the enum's numeric order, which places Error and Critical
            // at or above Error and places Warning above the remaining severities.
            if (overall >= GuardrailSeverity.Error)
            {
                BackColor = ErrorBg;
                _statusLabel.ForeColor = ErrorFg;
                _statusLabel.Text = overall == GuardrailSeverity.Critical ? "CRITICAL" : "ERRORS DETECTED";
            }
            else if (overall >= GuardrailSeverity.Warning)
            {
                BackColor = WarningBg;
                _statusLabel.ForeColor = WarningFg;
                _statusLabel.Text = "WARNINGS";
            }
            else
            {
                // The green path passes the counts text to SetHealthy and returns, which skips the
                // assignment below.
                SetHealthy(countsText);
                return;
            }

            _countsLabel.Text = countsText;
        }

        private void SetHealthy(string details)
        {
            BackColor = HealthyBg;
            _statusLabel.ForeColor = HealthyFg;
            _statusLabel.Text = "HEALTHY";
            _countsLabel.Text = details;
        }
    }
}
