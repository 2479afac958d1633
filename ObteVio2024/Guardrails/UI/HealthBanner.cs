/*
 * Shows a status strip docked at the top that summarizes guardrail results. UpdateHealth tallies
 * results by severity through GuardrailEngine, builds a counts line, and picks the background,
 * status text and colour from the overall health. The two labels are created once in the
 * constructor, and after that only their text and colours change. SetHealthy is the shared path
 * for empty input and for any health below Warning.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// Health banner — compact status strip docked at the top of its parent.
    /// 
    /// States:
    ///   HEALTHY (green) — no issues, shows pass count
    ///   WARNINGS (amber) — issues found, shows count breakdown
    ///   ERRORS (red) — blocking issues, shows critical count
    /// </summary>
    public class HealthBanner : UserControl
    {
        private static readonly Color HealthyBg = Color.FromArgb(232, 245, 233);
        private static readonly Color WarningBg = Color.FromArgb(255, 249, 230);
        private static readonly Color ErrorBg = Color.FromArgb(255, 235, 238);
        private static readonly Color HealthyFg = ZalvaBex.GreenOnLight;
        private static readonly Color WarningFg = Color.FromArgb(200, 140, 0);
        private static readonly Color ErrorFg = Color.FromArgb(200, 50, 50);

        private Label _statusLabel;
        private Label _countsLabel;

        public HealthBanner()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            // A fixed height of 44 leaves room for the status label at y 6 and the counts label
            // below it at y 26.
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

        /// <summary>
        /// Update the banner based on guardrail evaluation results.
        /// </summary>
        public void UpdateHealth(List<GuardrailResult> results)
        {
            // Null or empty input shows as healthy with a fixed note instead of a zero breakdown.
            if (results == null || results.Count == 0)
            {
                SetHealthy("No rules evaluated");
                return;
            }

            var counts = GuardrailEngine.CountBySeverity(results);
            var health = GuardrailEngine.OverallHealth(results);

            // A severity missing from the dictionary counts as zero, so a missing key never
            // reaches the indexer.
            int critical = counts.ContainsKey(GuardrailSeverity.Critical) ? counts[GuardrailSeverity.Critical] : 0;
            int errors   = counts.ContainsKey(GuardrailSeverity.Error)    ? counts[GuardrailSeverity.Error]    : 0;
            int warnings = counts.ContainsKey(GuardrailSeverity.Warning)  ? counts[GuardrailSeverity.Warning]  : 0;
            int info     = counts.ContainsKey(GuardrailSeverity.Info)     ? counts[GuardrailSeverity.Info]     : 0;
            int pass     = counts.ContainsKey(GuardrailSeverity.Pass)     ? counts[GuardrailSeverity.Pass]     : 0;

            // Only nonzero severities other than pass are listed, from critical down to info, and
            // pass is always appended. For example, 1 critical, 2 errors and 5 passes give "1
            // critical  |  2 errors  |  5 pass". Only errors and warnings get a plural s.
            var details = new List<string>();
            if (critical > 0) details.Add($"{critical} critical");
            if (errors > 0)   details.Add($"{errors} error{(errors > 1 ? "s" : "")}");
            if (warnings > 0) details.Add($"{warnings} warning{(warnings > 1 ? "s" : "")}");
            if (info > 0)     details.Add($"{info} info");
            details.Add($"{pass} pass");

            string countsText = string.Join("  |  ", details);

            // Critical gets its own status text, while plain Error reads as errors detected. Both
            // share the error colours.
            if (health >= GuardrailSeverity.Error)
            {
                BackColor = ErrorBg;
                _statusLabel.ForeColor = ErrorFg;
                _statusLabel.Text = health == GuardrailSeverity.Critical ? "CRITICAL" : "ERRORS DETECTED";
            }
            else if (health >= GuardrailSeverity.Warning)
            {
                BackColor = WarningBg;
                _statusLabel.ForeColor = WarningFg;
                _statusLabel.Text = "WARNINGS";
            }
            else
            {
                // Health below Warning still shows the full breakdown, so info counts can appear
                // under a healthy banner.
                SetHealthy(countsText);
                return;
            }

            _countsLabel.Text = countsText;
        }

        /// <summary>
        /// Resets background, status colour, status text and counts text together, which clears any
        /// error or warning look left by an earlier update.
        /// </summary>
        private void SetHealthy(string details)
        {
            BackColor = HealthyBg;
            _statusLabel.ForeColor = HealthyFg;
            _statusLabel.Text = "HEALTHY";
            _countsLabel.Text = details;
        }
    }
}
