/*
 * A modal launcher that lays out three clickable track cards plus Cancel and a setup link. The
 * Rooftop and Ground Mount cards set SelectedTrack and close with OK straight away. The SolarEdge
 * card instead opens SolarEdgeVariantSelector as a nested modal, and only an OK from that picker
 * sets both the track and the variant and closes the launcher. Cancel sets SelectedTrack to None,
 * so callers should check DialogResult rather than the property alone.
 */
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.Tracks;

namespace ObteVio.Demo
{
    /// <summary>
    /// Modal launcher; read SelectedTrack, and SelectedSolarEdgeVariant when the track is
    /// SolarEdge, only after ShowDialog returns OK.
    /// </summary>
    public class DemoTrackSelector : Test1.BaseForm
    {
        /// <summary>
        /// Every OK path sets this before it sets DialogResult, so the value is final by the time
        /// ShowDialog returns.
        /// </summary>
        public DemoTrack SelectedTrack { get; private set; }
        /// <summary>
        /// Only set when the SolarEdge track is chosen; otherwise it keeps the enum default.
        /// </summary>
        public SolarEdgeVariant SelectedSolarEdgeVariant { get; private set; }

        public DemoTrackSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cards are stacked 100 px apart (90 height plus 10 spacing), so they start at y 100, 200
        /// and 300. Cancel and the setup link are placed from ClientSize, which follows the Size
        /// set at the top, so that Size must stay ahead of those calculations.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.Text = "Branch Demo - Select Workflow";
            this.Size = new Size(600, 450);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;

            // Title
            Label titleLabel = new Label
            {
                Text = "Select a Demo Workflow",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(560, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);

            // Subtitle
            Label subtitleLabel = new Label
            {
                Text = "Choose which workflow you'd like to learn. Each demo will guide you through the complete process.",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray,
                Location = new Point(20, 55),
                Size = new Size(560, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(subtitleLabel);

            int yPos = 100;
            int cardHeight = 90;
            int spacing = 10;

            // Track 1: Rooftop
            var rooftopCard = CreateTrackCard(
                "Rooftop Design",
                "Landscape-oriented panels on rooftop systems. Configure settings, create panel groups, generate strings, add inverters, and export cable data.",
                "10 steps | Uses demo.dwg",
                DemoTrack.Rooftop,
                yPos
            );
            this.Controls.Add(rooftopCard);
            yPos += cardHeight + spacing;

            // Track 2: Ground Mount
            var groundMountCard = CreateTrackCard(
                "Ground Mount Design",
                "Portrait-oriented panels with combiner boxes. Learn to extract panels from blocks, configure combiner connections, and route to combiner boxes.",
                "10 steps | Uses groundmount_demo.dwg",
                DemoTrack.GroundMount,
                yPos
            );
            this.Controls.Add(groundMountCard);
            yPos += cardHeight + spacing;

            // Track 3: SolarEdge Import (with variant selector)
            var solarEdgeCard = CreateSolarEdgeTrackCard(yPos);
            this.Controls.Add(solarEdgeCard);

            // Cancel Button
            Button cancelButton = new Button
            {
                Text = "Cancel",
                Size = new Size(100, 35),
                Location = new Point(this.ClientSize.Width - 120, this.ClientSize.Height - 55),
                FlatStyle = FlatStyle.Flat
            };
            cancelButton.FlatAppearance.BorderColor = Color.LightGray;
            cancelButton.Click += (s, e) =>
            {
                SelectedTrack = DemoTrack.None;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(cancelButton);
            cancelButton.BringToFront();

            // Setup Wizard Link (bottom left)
            var setupLink = new LinkLabel
            {
                Text = "Setup Wizard",
                Location = new Point(20, this.ClientSize.Height - 48),
                AutoSize = true,
                Font = new Font("Segoe UI", 8),
                LinkColor = Color.FromArgb(120, 120, 120),
                ActiveLinkColor = Color.FromArgb(0, 120, 215),
                TabStop = false
            };
            setupLink.LinkClicked += (s, e) =>
            {
                ObteVioCommands.ShowSetupWizard();
            };
            this.Controls.Add(setupLink);
            setupLink.BringToFront();

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Builds one clickable card; the Start button, the panel and each label all pick the same
        /// track and close with OK.
        /// </summary>
        private Panel CreateTrackCard(string title, string description, string details, DemoTrack track, int yPosition)
        {
            // The panel is 85 px tall but the stacking step is 100 px, which leaves a 15 px gap
            // between cards.
            Panel card = new Panel
            {
                Location = new Point(20, yPosition),
                Size = new Size(545, 85),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };

            Label titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(15, 10),
                Size = new Size(400, 22),
                BackColor = Color.Transparent
            };
            // Labels must be added before the loop below, which only wires controls already in the
            // card.
            card.Controls.Add(titleLabel);

            Label descLabel = new Label
            {
                Text = description,
                Font = new Font("Segoe UI", 9),
                Location = new Point(15, 32),
                Size = new Size(515, 32),
                BackColor = Color.Transparent
            };
            card.Controls.Add(descLabel);

            Label detailsLabel = new Label
            {
                Text = details,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                Location = new Point(15, 62),
                Size = new Size(300, 18),
                BackColor = Color.Transparent
            };
            card.Controls.Add(detailsLabel);

            Button selectButton = new Button
            {
                Text = "Start",
                Size = new Size(80, 30),
                Location = new Point(450, 27),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Without this the flat style draws a border around the blue fill.
            selectButton.FlatAppearance.BorderSize = 0;
            // Setting DialogResult on a modal form already ends the dialog; Close is kept
            // alongside it.
            selectButton.Click += (s, e) =>
            {
                // The lambda captures the track parameter, so each card reports its own track even
                // though all three handlers share this code.
                SelectedTrack = track;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            // The button is added after the labels are in place but is skipped by the label loop,
            // so it keeps its single handler.
            card.Controls.Add(selectButton);

            // Card hover and click events
            card.MouseEnter += (s, e) => card.BackColor = Color.FromArgb(240, 248, 255);
            card.MouseLeave += (s, e) => card.BackColor = Color.White;
            // A click on the panel's bare background, outside any child control, lands here.
            card.Click += (s, e) =>
            {
                SelectedTrack = track;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            // Make all child labels clickable too
            foreach (Control ctrl in card.Controls)
            {
                // Child labels cover most of the card and swallow clicks, so each gets the same
                // handler as the panel itself.
                if (ctrl is Label)
                {
                    // Each label gets its own closure over the same track, so a click anywhere on
                    // the text behaves like a click on the card.
                    ctrl.Click += (s, e) =>
                    {
                        SelectedTrack = track;
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    };
                }
            }

            return card;
        }

        /// <summary>
        /// Same layout as CreateTrackCard, but every click path opens the variant picker instead of
        /// closing at once.
        /// </summary>
        private Panel CreateSolarEdgeTrackCard(int yPosition)
        {
            // The geometry duplicates CreateTrackCard, so a size or position change must be made
            // in both methods to keep the three cards aligned.
            Panel card = new Panel
            {
                Location = new Point(20, yPosition),
                Size = new Size(545, 85),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };

            Label titleLabel = new Label
            {
                Text = "SolarEdge Import",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(15, 10),
                Size = new Size(400, 22),
                BackColor = Color.Transparent
            };
            card.Controls.Add(titleLabel);

            Label descLabel = new Label
            {
                Text = "Import an existing SolarEdge design from PDF. Review the import, create homeruns, and export cable data.",
                Font = new Font("Segoe UI", 9),
                Location = new Point(15, 32),
                Size = new Size(515, 32),
                BackColor = Color.Transparent
            };
            card.Controls.Add(descLabel);

            Label detailsLabel = new Label
            {
                Text = "5 steps | Choose 1:1 or 2:1 demo project",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                Location = new Point(15, 62),
                Size = new Size(300, 18),
                BackColor = Color.Transparent
            };
            card.Controls.Add(detailsLabel);

            Button selectButton = new Button
            {
                Text = "Select",
                Size = new Size(80, 30),
                Location = new Point(450, 27),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            selectButton.FlatAppearance.BorderSize = 0;
            // No DialogResult is set here. The launcher stays open until the nested picker reports
            // OK.
            selectButton.Click += (s, e) =>
            {
                ShowSolarEdgeVariantSelector();
            };
            card.Controls.Add(selectButton);

            // Card hover and click events
            card.MouseEnter += (s, e) => card.BackColor = Color.FromArgb(240, 248, 255);
            card.MouseLeave += (s, e) => card.BackColor = Color.White;
            card.Click += (s, e) =>
            {
                ShowSolarEdgeVariantSelector();
            };

            // Make all child labels clickable too
            foreach (Control ctrl in card.Controls)
            {
                // Only labels are wired in this loop. The Select button already has its own
                // handler, so it gets no second one that would open the picker twice.
                if (ctrl is Label)
                {
                    ctrl.Click += (s, e) =>
                    {
                        ShowSolarEdgeVariantSelector();
                    };
                }
            }

            return card;
        }

        /// <summary>
        /// Closes this launcher only when a variant is picked; cancelling the picker leaves the
        /// launcher open and the track unchanged.
        /// </summary>
        private void ShowSolarEdgeVariantSelector()
        {
            // Disposed on return; SelectedVariant is read inside the using block, before disposal.
            using (var variantSelector = new SolarEdgeVariantSelector())
            {
                // The nested picker blocks this launcher's handlers until it returns.
                if (variantSelector.ShowDialog() == DialogResult.OK)
                {
                    // The track and the variant are assigned together, so a caller that sees
                    // SolarEdge always gets the variant chosen in the same picker session.
                    SelectedTrack = DemoTrack.SolarEdge;
                    SelectedSolarEdgeVariant = variantSelector.SelectedVariant;
                    // This closes the launcher only after the picker has returned OK, so both
                    // modals close in turn.
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }
    }

    /// <summary>
    /// Second-level modal for the SolarEdge variant; SelectedVariant is only meaningful when
    /// ShowDialog returns OK.
    /// </summary>
    public class SolarEdgeVariantSelector : Test1.BaseForm
    {
        /// <summary>
        /// The Cancel path never assigns this, so after a cancel it holds the enum default and
        /// should not be read.
        /// </summary>
        public SolarEdgeVariant SelectedVariant { get; private set; }

        public SolarEdgeVariantSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The two variant buttons sit side by side at x 20 and x 200, each 160 px wide, inside the
        /// 400 px form. As in the launcher, Cancel is positioned from the ClientSize that results
        /// from the Size set first.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.Text = "Select SolarEdge Demo Project";
            this.Size = new Size(400, 300);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;

            // Title
            Label titleLabel = new Label
            {
                Text = "Choose Demo Project",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(360, 30),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);

            // 1:1 Button
            Button btn1to1 = new Button
            {
                Text = "1:1 DC/AC Ratio",
                Size = new Size(160, 60),
                Location = new Point(20, 70),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btn1to1.Click += (s, e) =>
            {
                SelectedVariant = SolarEdgeVariant.OneToOne;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(btn1to1);

            // 2:1 Button
            Button btn2to1 = new Button
            {
                Text = "2:1 DC/AC Ratio",
                Size = new Size(160, 60),
                Location = new Point(200, 70),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btn2to1.Click += (s, e) =>
            {
                SelectedVariant = SolarEdgeVariant.TwoToOne;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(btn2to1);

            // Info Label
            Label infoLabel = new Label
            {
                Text = "Both projects include a DWG file and matching SolarEdge PDF.\n" +
                       "The 1:1 project has fewer strings, while 2:1 has more panels per inverter.",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray,
                Location = new Point(20, 150),
                Size = new Size(360, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(infoLabel);

            // Cancel Button
            Button cancelButton = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 30),
                Location = new Point(this.ClientSize.Width - 100, this.ClientSize.Height - 50),
                FlatStyle = FlatStyle.Flat
            };
            cancelButton.FlatAppearance.BorderColor = Color.LightGray;
            cancelButton.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(cancelButton);

            this.ResumeLayout(false);
        }
    }
}
