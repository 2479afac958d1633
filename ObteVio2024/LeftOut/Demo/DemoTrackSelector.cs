/*
 * Builds two modal dialogs in code: one shows the demo workflows as clickable cards and records
 * the chosen track, and the other picks between two SolarEdge variants. On the Rooftop and Ground
 * Mount cards, clicking the Start button, the card background or any label sets SelectedTrack and
 * closes the dialog with OK. The SolarEdge card instead opens the variant dialog and closes the
 * outer form only when that nested dialog returns OK. Callers read SelectedTrack and
 * SelectedSolarEdgeVariant after ShowDialog returns; the variant is assigned only on the SolarEdge
 * path, and Cancel sets SelectedTrack to None.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo
{
    /// <summary>
    /// Form that allows users to select which demo track to complete.
    /// </summary>
    public class DemoTrackSelector : Test1.BaseForm
    {
        /// <summary>
        /// The selected track, or None if cancelled.
        /// </summary>
        public DemoTrack SelectedTrack { get; private set; }
        
        /// <summary>
        /// For SolarEdge track, which variant was selected (1:1 or 2:1).
        /// </summary>
        public Demo.Tracks.SolarEdgeVariant SelectedSolarEdgeVariant { get; private set; }
        
        public DemoTrackSelector()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Layout uses absolute positions: cards start at y=100 and step by buttonHeight + spacing
        /// (90 + 10), so the three cards sit at y=100, 200 and 300, each 85 high with a 15 px gap.
        /// Cancel and the Setup Wizard link are placed from ClientSize, which follows the 600x450
        /// Size set first, so that assignment must come before them. BringToFront keeps both drawn
        /// above the cards wherever they overlap. The wizard link only calls ShowSetupWizard and
        /// leaves this dialog open.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            // Form settings
            this.Text = "Branch Demo - Select Workflow";
            this.Size = new System.Drawing.Size(600, 450);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;
            
            // Title label
            var titleLabel = new Label
            {
                Text = "Select a Demo Workflow",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(560, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);
            
            // Subtitle
            var subtitleLabel = new Label
            {
                Text = "Choose which workflow you'd like to learn. Each demo will guide you through the complete process.",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray,
                Location = new Point(20, 55),
                Size = new Size(560, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(subtitleLabel);
            
            // Track buttons
            int yPos = 100;
            int buttonHeight = 90;
            int spacing = 10;
            
            // Rooftop track
            var rooftopPanel = CreateTrackCard(
                "Rooftop Design",
                "Landscape-oriented panels on rooftop systems. Configure settings, create panel groups, generate strings, add inverters, and export cable data.",
                "10 steps | Uses demo.dwg",
                DemoTrack.Rooftop,
                yPos);
            this.Controls.Add(rooftopPanel);
            yPos += buttonHeight + spacing;
            
            // Ground Mount track
            var groundMountPanel = CreateTrackCard(
                "Ground Mount Design",
                "Portrait-oriented panels with combiner boxes. Learn to extract panels from blocks, configure combiner connections, and route to combiner boxes.",
                "10 steps | Uses groundmount_demo.dwg",
                DemoTrack.GroundMount,
                yPos);
            this.Controls.Add(groundMountPanel);
            yPos += buttonHeight + spacing;
            
            // SolarEdge track
            var solarEdgePanel = CreateSolarEdgeTrackCard(yPos);
            this.Controls.Add(solarEdgePanel);
            
            // Cancel button
            var cancelButton = new Button
            {
                Text = "Cancel",
                Location = new Point(this.ClientSize.Width - 120, this.ClientSize.Height - 55),
                Size = new Size(100, 35),
                FlatStyle = FlatStyle.Flat
            };
            cancelButton.FlatAppearance.BorderColor = Color.LightGray;
            cancelButton.Click += (s, e) =>
            {
                this.SelectedTrack = DemoTrack.None;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(cancelButton);
            cancelButton.BringToFront();
            
            // Setup Wizard link
            var wizardLink = new LinkLabel
            {
                Text = "Setup Wizard",
                Location = new Point(20, this.ClientSize.Height - 48),
                AutoSize = true,
                Font = new Font("Segoe UI", 8),
                LinkColor = Color.FromArgb(120, 120, 120),
                ActiveLinkColor = Color.FromArgb(0, 120, 215),
                TabStop = false
            };
            wizardLink.LinkClicked += (s, e) => ObteVioCommands.ShowSetupWizard();
            this.Controls.Add(wizardLink);
            wizardLink.BringToFront();
            
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Builds a 545x85 bordered card with title, description and details labels and a Start
        /// button. Each click handler captures the track parameter, so every card remembers its own
        /// track and sets it before closing with OK.
        /// </summary>
        private Panel CreateTrackCard(string title, string description, string details, DemoTrack track, int yPosition)
        {
            var card = new Panel
            {
                Location = new Point(20, yPosition),
                Size = new Size(545, 85),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            
            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(15, 10),
                Size = new Size(400, 22),
                BackColor = Color.Transparent
            };
            card.Controls.Add(titleLabel);
            
            var descLabel = new Label
            {
                Text = description,
                Font = new Font("Segoe UI", 9),
                Location = new Point(15, 32),
                Size = new Size(515, 32),
                BackColor = Color.Transparent
            };
            card.Controls.Add(descLabel);
            
            var detailsLabel = new Label
            {
                Text = details,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                Location = new Point(15, 62),
                Size = new Size(300, 18),
                BackColor = Color.Transparent
            };
            card.Controls.Add(detailsLabel);
            
            var selectButton = new Button
            {
                Text = "Start",
                Location = new Point(450, 27),
                Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White
            };
            selectButton.FlatAppearance.BorderSize = 0;
            // The button, the panel and each label all run this same set-and-close sequence, so
            // the whole card behaves as one large button.
            selectButton.Click += (s, e) =>
            {
                this.SelectedTrack = track;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            card.Controls.Add(selectButton);
            
            // Hover effects
            card.MouseEnter += (s, e) => card.BackColor = Color.FromArgb(240, 248, 255);
            card.MouseLeave += (s, e) => card.BackColor = Color.White;
            card.Click += (s, e) =>
            {
                this.SelectedTrack = track;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            
            // Make all child controls also clickable
            foreach (Control ctrl in card.Controls)
            {
                // Only labels get a handler here because the Start button already has its own, and
                // wiring it again would run the selection twice. The loop enumerates card.Controls
                // as they stand, so it must run after every child has been added.
                if (ctrl is Label)
                {
                    ctrl.Click += (s, e) =>
                    {
                        this.SelectedTrack = track;
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    };
                }
            }
            
            return card;
        }

        /// <summary>
        /// Same layout as CreateTrackCard, except every click path opens the variant dialog instead
        /// of closing. If the user cancels that dialog, this selector stays open for another
        /// choice.
        /// </summary>
        private Panel CreateSolarEdgeTrackCard(int yPosition)
        {
            var card = new Panel
            {
                Location = new Point(20, yPosition),
                Size = new Size(545, 85),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            
            var titleLabel = new Label
            {
                Text = "SolarEdge Import",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(15, 10),
                Size = new Size(400, 22),
                BackColor = Color.Transparent
            };
            card.Controls.Add(titleLabel);
            
            var descLabel = new Label
            {
                Text = "Import an existing SolarEdge design from PDF. Review the import, create homeruns, and export cable data.",
                Font = new Font("Segoe UI", 9),
                Location = new Point(15, 32),
                Size = new Size(515, 32),
                BackColor = Color.Transparent
            };
            card.Controls.Add(descLabel);
            
            var detailsLabel = new Label
            {
                Text = "5 steps | Choose 1:1 or 2:1 demo project",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                Location = new Point(15, 62),
                Size = new Size(300, 18),
                BackColor = Color.Transparent
            };
            card.Controls.Add(detailsLabel);
            
            var selectButton = new Button
            {
                Text = "Select",
                Location = new Point(450, 27),
                Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White
            };
            selectButton.FlatAppearance.BorderSize = 0;
            selectButton.Click += (s, e) =>
            {
                ShowSolarEdgeVariantSelector();
            };
            card.Controls.Add(selectButton);
            
            // Hover effects
            card.MouseEnter += (s, e) => card.BackColor = Color.FromArgb(240, 248, 255);
            card.MouseLeave += (s, e) => card.BackColor = Color.White;
            card.Click += (s, e) => ShowSolarEdgeVariantSelector();
            
            // Make all child controls also clickable
            foreach (Control ctrl in card.Controls)
            {
                if (ctrl is Label)
                {
                    ctrl.Click += (s, e) => ShowSolarEdgeVariantSelector();
                }
            }
            
            return card;
        }
        
        /// <summary>
        /// The variant dialog is shown modally and disposed by the using block once it returns.
        /// Only an OK result sets the SolarEdge track, copies the variant and closes this form with
        /// OK. Cancel or closing the nested window changes nothing here.
        /// </summary>
        private void ShowSolarEdgeVariantSelector()
        {
            using (var variantForm = new SolarEdgeVariantSelector())
            {
                if (variantForm.ShowDialog() == DialogResult.OK)
                {
                    this.SelectedTrack = DemoTrack.SolarEdge;
                    this.SelectedSolarEdgeVariant = variantForm.SelectedVariant;
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }
    }
    
    /// <summary>
    /// Form to select which SolarEdge demo variant to use.
    /// </summary>
    public class SolarEdgeVariantSelector : Test1.BaseForm
    {
        /// <summary>
        /// Set only by the two variant buttons; Cancel leaves it at the enum's default value, so it
        /// is meaningful only when ShowDialog returned OK.
        /// </summary>
        public Demo.Tracks.SolarEdgeVariant SelectedVariant { get; private set; }
        
        public SolarEdgeVariantSelector()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Each variant button stores its variant and closes with OK, while Cancel returns Cancel
        /// without touching SelectedVariant. The Cancel button is placed from ClientSize after the
        /// 400x300 Size is applied.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            this.Text = "Select SolarEdge Demo Project";
            this.Size = new System.Drawing.Size(400, 300);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            
            var titleLabel = new Label
            {
                Text = "Choose Demo Project",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(360, 30),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);
            
            var oneToOneButton = new Button
            {
                Text = "1:1 DC/AC Ratio",
                Location = new Point(20, 70),
                Size = new Size(160, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            oneToOneButton.Click += (s, e) =>
            {
                this.SelectedVariant = Demo.Tracks.SolarEdgeVariant.OneToOne;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(oneToOneButton);
            
            var twoToOneButton = new Button
            {
                Text = "2:1 DC/AC Ratio",
                Location = new Point(200, 70),
                Size = new Size(160, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            twoToOneButton.Click += (s, e) =>
            {
                this.SelectedVariant = Demo.Tracks.SolarEdgeVariant.TwoToOne;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(twoToOneButton);
            
            var infoLabel = new Label
            {
                Text = "Both projects include a DWG file and matching SolarEdge PDF.\nThe 1:1 project has fewer strings, while 2:1 has more panels per inverter.",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray,
                Location = new Point(20, 150),
                Size = new Size(360, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(infoLabel);
            
            var cancelButton = new Button
            {
                Text = "Cancel",
                Location = new Point(this.ClientSize.Width - 100, this.ClientSize.Height - 50),
                Size = new Size(80, 30),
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
