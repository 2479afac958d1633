using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Performance
{
    /// <summary>
    /// The Performance tab of the Branch command center: shows the health check, the command
    /// profile or the storage audit of the active drawing in a read-only box. (Written for the
    /// build: BranchCommandCenter adds it and no file defines it.)
    /// </summary>
    public class PerformanceTabContent : UserControl
    {
        private readonly TextBox _report;
        private readonly Button _healthButton;
        private readonly Button _profileButton;
        private readonly Button _storageButton;

        public PerformanceTabContent()
        {
            _report = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 8.5f),
            };
            _healthButton = new Button { Text = "Health check", AutoSize = true };
            _profileButton = new Button { Text = "Command profile", AutoSize = true };
            _storageButton = new Button { Text = "Storage audit", AutoSize = true };
            _healthButton.Click += (s, e) => ShowReport(doc => PerformanceHealthAnalyzer.Analyze(doc).ToCommandLineText());
            _profileButton.Click += (s, e) => ShowReport(doc => PerformanceCommandProfiler.BuildReport());
            _storageButton.Click += (s, e) => ShowReport(doc => PerformanceStorageAnalyzer.Analyze(doc).ToCommandLineText());

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            buttons.Controls.Add(_healthButton);
            buttons.Controls.Add(_profileButton);
            buttons.Controls.Add(_storageButton);
            Controls.Add(_report);
            Controls.Add(buttons);
            Size = new Size(420, 320);
        }

        /// <summary>Runs one report against the active drawing (under its lock) and shows the text.</summary>
        private void ShowReport(Func<Document, string> build)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                string text;
                if (doc == null)
                    text = build(null);
                else
                    using (doc.LockDocument())
                        text = build(doc);
                _report.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine).TrimStart();
            }
            catch (Exception ex)
            {
                _report.Text = "Report failed: " + ex.Message;
            }
        }
    }
}
