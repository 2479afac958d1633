/*
 * Runs a three-step first-run dialog inside AutoCAD: a sign-in welcome page, a mock of the BRANCH
 * ribbon with a live check for the real tab, and a page of demo descriptions. ShowStep is the
 * single place that sets currentStep, clears contentPanel and calls one Build*Step method to
 * rebuild that page's controls, while the fixed nav panel's Back, Next and Skip buttons drive it.
 * While Auth0Service reports no signed-in user (and BRANCH_AUTOMATION is not "1"), step 0 locks
 * Next, Skip and the title-bar close box, and OnFormClosing cancels user closes. The caller reads
 * DialogResult, LaunchDemo and OpenCuiAfterClose after the dialog ends.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// First-run setup wizard that shows users how the Branch ribbon tab works.
    /// </summary>
    public class SetupWizardForm : Form
    {
        /// <summary>
        /// Host for the current step's controls; ShowStep clears it, so every control built by a
        /// step builder lives only until the next step change.
        /// </summary>
        private Panel contentPanel;
        /// <summary>
        /// Fixed footer below contentPanel (450 + 70 = the 520-pixel client height) that keeps the
        /// dots and buttons across steps.
        /// </summary>
        private Panel navPanel;
        /// <summary>
        /// Owner-drawn step indicator; its Paint handler reads currentStep, so ShowStep must
        /// invalidate it whenever the step changes.
        /// </summary>
        private Panel dotPanel;
        private Button nextButton;
        private Button backButton;
        private Button skipButton;
        /// <summary>
        /// Zero-based index of the page on screen, from 0 to TOTAL_STEPS - 1; changed only through
        /// ShowStep.
        /// </summary>
        private int currentStep = 0;
        /// <summary>
        /// Must match the cases in ShowStep's switch and the dot count drawn by DotPanel_Paint; the
        /// last index (2) is the one that turns Next into "Run Branch".
        /// </summary>
        private const int TOTAL_STEPS = 3;

        /// <summary>
        /// Set only by FinishSetup: true when Next is pressed on the last step, false when Skip is
        /// pressed.
        /// </summary>
        public bool LaunchDemo { get; private set; } = false;

        /// <summary>
        /// True when the user clicked "Open CUI Editor" on the ribbon step.
        /// The caller should run the _CUI command after the wizard closes.
        /// </summary>
        public bool OpenCuiAfterClose { get; private set; } = false;

        /// <summary>
        /// Builds the fixed frame first and then step 0, because ShowStep needs the nav buttons and
        /// dotPanel to exist, and step 0 creates signInButton, which the Shown handler uses.
        /// </summary>
        public SetupWizardForm()
        {
            InitializeWizard();
            ShowStep(0);

            // Defer the interactive login until the form is actually visible.
            Shown += SetupWizardForm_Shown;
        }

        /// <summary>
        /// Clicks the sign-in button automatically once the form is on screen, so the browser login
        /// starts without a user click. It does nothing if it has already run, a user is already
        /// signed in, automation mode is on, or the button is missing or disabled.
        /// </summary>
        private void SetupWizardForm_Shown(object sender, EventArgs e)
        {
            if (autoSignInTriggered) return;
            if (Auth0Service.IsAuthenticated) return;
            if (IsAutomationContext) return;
            if (signInButton == null || !signInButton.Enabled) return;
            // Set before PerformClick so the automatic login is started at most once for this
            // form.
            autoSignInTriggered = true;
            signInButton.PerformClick();
        }

        /// <summary>
        /// Lays out the fixed frame in 96-DPI logical pixels. With AutoScaleMode.Dpi, WinForms
        /// scales these positions and sizes to the monitor's DPI, while the owner-drawn parts
        /// convert their own sizes with LogicalToDeviceUnits.
        /// </summary>
        private void InitializeWizard()
        {
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;

            Text = "Welcome to Branch";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(620, 520);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5F);

            // === CONTENT PANEL ===
            contentPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(620, 450),
                BackColor = Color.White
            };
            Controls.Add(contentPanel);

            // === NAVIGATION PANEL ===
            navPanel = new Panel
            {
                Location = new Point(0, 450),
                Size = new Size(620, 70),
                BackColor = SubtleGray
            };
            Controls.Add(navPanel);

            // Step indicator dots (owner-drawn for DPI)
            dotPanel = new Panel { Size = new Size(66, 12), BackColor = Color.Transparent };
            // Centres the 66-pixel dot strip in the 620-pixel width: (620 - 66) / 2 = 277.
            dotPanel.Location = new Point((620 - dotPanel.Width) / 2, 8);
            dotPanel.Paint += DotPanel_Paint;
            navPanel.Controls.Add(dotPanel);

            // Buttons
            skipButton = new Button
            {
                Text = "Skip",
                Location = new Point(20, 30),
                Size = new Size(80, 35),
                FlatStyle = FlatStyle.Flat,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand
            };
            skipButton.FlatAppearance.BorderColor = Color.LightGray;
            // Skip completes setup without the demo; ShowStep hides this button on the last step
            // and while sign-in is required.
            skipButton.Click += (s, e) => FinishSetup(false);
            navPanel.Controls.Add(skipButton);

            backButton = new Button
            {
                Text = "←  Back",
                Location = new Point(390, 30),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Visible = false
            };
            backButton.FlatAppearance.BorderColor = Color.LightGray;
            // The guard keeps the step from going below zero; ShowStep itself does not check its
            // range.
            backButton.Click += (s, e) => { if (currentStep > 0) ShowStep(currentStep - 1); };
            navPanel.Controls.Add(backButton);

            nextButton = new Button
            {
                Text = "Next  →",
                Location = new Point(490, 30),
                Size = new Size(110, 35),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            nextButton.FlatAppearance.BorderSize = 0;
            nextButton.FlatAppearance.MouseOverBackColor = BranchBlueHover;
            nextButton.Click += NextButton_Click;
            navPanel.Controls.Add(nextButton);

            // Enter presses Next; while ShowStep has disabled Next for sign-in, Enter does
            // nothing.
            AcceptButton = nextButton;
        }

        #region DPI-Aware Step Indicator

        /// <summary>
        /// Draws one circle per step, larger and blue for the current one. Sizes are converted from
        /// logical pixels on each paint so they follow the panel's DPI. At 96 DPI the gap is 22, so
        /// circles start at x = 0, 22 and 44, and the last 10-pixel circle ends at 54, inside the
        /// 66-pixel panel.
        /// </summary>
        private void DotPanel_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int gap = dotPanel.LogicalToDeviceUnits(22);
            int inactive = dotPanel.LogicalToDeviceUnits(8);
            int active = dotPanel.LogicalToDeviceUnits(10);
            int q = dotPanel.LogicalToDeviceUnits(1);

            for (int i = 0; i < TOTAL_STEPS; i++)
            {
                var brush = (i == currentStep)
                    ? new SolidBrush(BranchBlue)
                    : new SolidBrush(Color.FromArgb(200, 200, 200));
                int sz = i == currentStep ? active : inactive;
                // Shifts the 8-pixel inactive dot by 1 on both axes so its centre lines up with
                // the 10-pixel active dot: both centres sit 5 pixels in from the slot's corner
                // (e.g. slot 1: 22 + 1 + 4 = 27 = 22 + 5).
                int dy = i == currentStep ? 0 : q;
                e.Graphics.FillEllipse(brush, i * gap + dy, dy, sz, sz);
                brush.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Moves forward until the last step; on the last step the same button finishes setup with
        /// LaunchDemo set to true.
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            if (currentStep < TOTAL_STEPS - 1)
                ShowStep(currentStep + 1);
            else
                FinishSetup(true);
        }

        /// <summary>
        /// Switches pages by rebuilding them from scratch: old controls are removed, the nav state
        /// is recomputed, then the builder for the step adds new controls. A step outside 0-2
        /// matches no case and leaves contentPanel empty.
        /// </summary>
        private void ShowStep(int step)
        {
            currentStep = step;
            contentPanel.Controls.Clear();
            dotPanel.Invalidate();

            backButton.Visible = step > 0;
            // Sign-in is only enforced on the welcome page; later steps can be reached only after
            // Next was enabled there, which needs a signed-in user or automation mode.
            bool mustSignIn = step == 0 && !Auth0Service.IsAuthenticated && !IsAutomationContext;
            // Skip is hidden on the last step, where Next already finishes, and while sign-in is
            // required so it can't be used to bypass the login.
            skipButton.Visible = step < TOTAL_STEPS - 1 && !mustSignIn;
            nextButton.Enabled = !mustSignIn;
            // Hiding the title-bar buttons removes the X while sign-in is pending; the sign-in
            // handler turns it back on after a successful login.
            ControlBox = !mustSignIn;

            switch (step)
            {
                case 0:
                    nextButton.Text = "Next  →";
                    BuildWelcomeStep();
                    break;
                case 1:
                    nextButton.Text = "Next  →";
                    BuildRibbonStep();
                    break;
                case 2:
                    nextButton.Text = "Run Branch  →";
                    BuildDemoStep();
                    break;
            }
        }

        #region Step Builders

        /// <summary>
        /// Sign-in button on the welcome step, so the user can sign in while the wizard is up.
        /// </summary>
        private System.Windows.Forms.Button signInButton;
        /// <summary>
        /// Guards the Shown handler so the automatic sign-in click runs only once.
        /// </summary>
        private bool autoSignInTriggered = false;
        /// <summary>
        /// Read again on every access; only the exact string "1" in BRANCH_AUTOMATION turns on
        /// automation mode, which removes every sign-in gate in this form.
        /// </summary>
        private static bool IsAutomationContext =>
            string.Equals(System.Environment.GetEnvironmentVariable("BRANCH_AUTOMATION"), "1", StringComparison.Ordinal);

        /// <summary>
        /// Walking away (ESC, X) from the wizard while the user isn't signed in keeps the wizard open
        /// and prompts them to sign in first.
        /// During automation the sign-in is skipped entirely so the guard stays out of the way.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes started by the user are intercepted; other close reasons, signed-in
            // users and automation mode fall through to the base handler and close normally.
            if (!Auth0Service.IsAuthenticated && e.CloseReason == CloseReason.UserClosing && !IsAutomationContext)
            {
                // The close is cancelled before the prompt is shown, so the wizard stays open
                // whatever the user picks in the dialog.
                e.Cancel = true;
                using (var dialog = new AuthSignInRequiredDialog(
                    "Sign in required",
                    "You need to sign in with your Sunridge Labs account before you can use Branch. Click Sign in now to start the Branch sign-in, or Cancel to dismiss."))
                {
                    // Choosing OK in the prompt starts the same login path as the Sign In button,
                    // but only if that button exists and isn't already busy or disabled.
                    if (dialog.ShowDialog(this) == DialogResult.OK && signInButton != null && signInButton.Enabled)
                    {
                        signInButton.PerformClick();
                    }
                }
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Builds the welcome page: a header bar, a painted logo block, text, a four-item feature
        /// list at y = 255, 281, 307 and 333, and an auth status line with a Sign In button whose
        /// text and enabled state depend on the current auth state.
        /// </summary>
        private void BuildWelcomeStep()
        {
            // Blue header accent
            var headerAccent = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(620, 6),
                BackColor = BranchBlue
            };
            contentPanel.Controls.Add(headerAccent);

            // Branch icon area
            var iconPanel = new Panel
            {
                Location = new Point(185, 40),
                Size = new Size(250, 80),
                BackColor = Color.Transparent
            };
            iconPanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The corner size is converted to device pixels at paint time; CreateRoundedRect
                // uses it as the arc's box size, so at 96 DPI the 16 gives about 8-pixel rounded
                // corners.
                int radius = iconPanel.LogicalToDeviceUnits(16);
                using (var path = CreateRoundedRect(0, 0, iconPanel.Width - 1, iconPanel.Height - 1, radius))
                using (var brush = new SolidBrush(BranchBlue))
                {
                    e.Graphics.FillPath(brush, path);
                }
                using (var font = new Font("Segoe UI", 30, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.White))
                {
                    var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    e.Graphics.DrawString("Branch", font, brush,
                        new RectangleF(0, 0, iconPanel.Width, iconPanel.Height), sf);
                }
            };
            contentPanel.Controls.Add(iconPanel);

            // Welcome text
            var welcomeLabel = new Label
            {
                Text = "Welcome to Sunridge Labs",
                Location = new Point(0, 140),
                Size = new Size(620, 40),
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = TextPrimary,
                TextAlign = ContentAlignment.MiddleCenter
            };
            contentPanel.Controls.Add(welcomeLabel);

            var descLabel = new Label
            {
                Text = "Branch automates solar PV electrical design inside AutoCAD.\nThis quick setup will help you find your tools and get started.",
                Location = new Point(60, 190),
                Size = new Size(500, 50),
                Font = new Font("Segoe UI", 11F),
                ForeColor = TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter
            };
            contentPanel.Controls.Add(descLabel);

            string[] features = { "Detect panels and create panel groups automatically",
                                  "Generate optimised strings and assign inverters",
                                  "Route homerun cables and export cable schedules",
                                  "Import SolarEdge designs directly from PDF" };
            // Each bullet is 24 pixels tall and placed 26 apart, leaving a 2-pixel gap; the last
            // one ends at 357, above the auth status label at 372.
            int y = 255;
            foreach (var f in features)
            {
                var bullet = CreateBulletLabel("✓  " + f, 100, y, 420);
                contentPanel.Controls.Add(bullet);
                y += 26;
            }

            // Auth status + sign-in button
            var authStatus = new Label
            {
                Text = Auth0Service.IsAuthenticated
                    ? "✓  You're signed in. Click Next to continue."
                    : "Sign in with your Sunridge Labs account to continue.",
                Location = new Point(0, 372),
                Size = new Size(620, 20),
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Auth0Service.IsAuthenticated ? ZalvaBex.GreenOnLight : TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter
            };
            contentPanel.Controls.Add(authStatus);

            signInButton = new Button
            {
                Text = Auth0Service.IsAuthenticated ? "Signed In" : "Sign In",
                Location = new Point(230, 398),
                Size = new Size(160, 36),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Enabled = !Auth0Service.IsAuthenticated
            };
            signInButton.FlatAppearance.BorderSize = 0;
            signInButton.FlatAppearance.MouseOverBackColor = BranchBlueHover;
            // Runs the interactive login and then rereads Auth0Service.IsAuthenticated to decide
            // the outcome. Any exception from LoginAsync is dropped, so a thrown error and a
            // cancelled login both end up in the retry branch. Because this captures authStatus,
            // it updates the label of the page that built it.
            signInButton.Click += async (s, e) =>
            {
                // Disabling the button first keeps a second click, or the automatic click from
                // Shown or OnFormClosing, from starting a parallel login.
                signInButton.Enabled = false;
                signInButton.Text = "Signing in…";
                authStatus.Text = "A browser window has opened. Complete sign-in there.";
                try
                {
                    await Auth0Service.LoginAsync(null);
                }
                catch
                {
                }

                // On success this undoes ShowStep's sign-in lock by enabling Next and the close
                // box, so the user can go on without the page being rebuilt.
                if (Auth0Service.IsAuthenticated)
                {
                    authStatus.Text = "✓  You're signed in. Click Next to continue.";
                    authStatus.ForeColor = ZalvaBex.GreenOnLight;
                    signInButton.Text = "Signed In";
                    signInButton.Enabled = false;
                    nextButton.Enabled = true;
                    ControlBox = true;
                }
                else
                {
                    authStatus.Text = "Sign-in didn't complete. Please try again.";
                    authStatus.ForeColor = System.Drawing.Color.FromArgb(180, 40, 40);
                    // On failure the button is enabled again, so the next attempt can come from a
                    // user click or from the close prompt.
                    signInButton.Text = "Sign In";
                    signInButton.Enabled = true;
                }
            };
            contentPanel.Controls.Add(signInButton);
        }

        /// <summary>
        /// Builds the ribbon page: a static drawing of the BRANCH tab and its groups, followed by
        /// either a confirmation or a warning with an Open CUI Editor button, depending on
        /// IsBranchRibbonTabPresent.
        /// </summary>
        private void BuildRibbonStep()
        {
            AddStepHeader("Find Your Tools: The Ribbon Tab");

            // Checked once when the page is built; the user must come back to this step for a
            // changed result to show.
            bool tabPresent = IsBranchRibbonTabPresent();

            var desc = new Label
            {
                Text = tabPresent
                    ? "Branch has added a ribbon tab to AutoCAD. This is your main toolbar with buttons for every step of the design workflow."
                    : "Branch tried to add a ribbon tab to AutoCAD, but we can't see it in your current workspace yet. You can add it via the CUI editor - see below.",
                Location = new Point(40, 80), Size = new Size(540, 50),
                Font = new Font("Segoe UI", 10.5F), ForeColor = TextSecondary
            };
            contentPanel.Controls.Add(desc);

            // Simulated ribbon
            var ribbonPanel = new Panel
            {
                Location = new Point(40, 145),
                Size = new Size(540, 220),
                BackColor = SubtleGray,
                BorderStyle = BorderStyle.None
            };
            ribbonPanel.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(Color.FromArgb(220, 220, 220)))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, ribbonPanel.Width - 1, ribbonPanel.Height - 1);
            };
            contentPanel.Controls.Add(ribbonPanel);

            // Tab bar
            var tabBar = new Panel { Location = new Point(0, 0), Size = new Size(540, 32), BackColor = Color.FromArgb(60, 60, 60) };
            ribbonPanel.Controls.Add(tabBar);

            var tabLabel = new Label
            {
                Text = "  BRANCH",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            tabBar.Controls.Add(tabLabel);

            // Panel groups
            string[] panelNames = { "Panel Groups", "Strings", "Inverters", "Home Runs", "Cables", "Support" };
            string[][] panelButtons = {
                new[] { "Create", "Add", "Remove" },
                new[] { "Auto String", "Single", "Multi", "Flip", "Delete" },
                new[] { "Add", "Add All", "Assign", "Move", "Balance" },
                new[] { "Generate", "Adjust" },
                new[] { "Export" },
                new[] { "Settings", "Demo", "Commands", "Login" }
            };
            // Running x position for group boxes inside ribbonPanel; each box is placed 6 pixels
            // after the previous one ends.
            int bx = 8;
            for (int p = 0; p < panelNames.Length; p++)
            {
                // Group width fits its buttons at 62 pixels each plus 10, with a floor of 80: 3
                // buttons give 196, 5 give 320, 2 give 134, 4 give 258, and the single "Export"
                // button gives 72, raised to 80.
                int pWidth = Math.Max(panelButtons[p].Length * 62 + 10, 80);
                var panelBox = new Panel
                {
                    Location = new Point(bx, 40),
                    Size = new Size(pWidth, 170),
                    BackColor = Color.White
                };
                // Reads the size from the sender rather than capturing panelBox, so each handler
                // draws the border of its own box.
                panelBox.Paint += (s, e) =>
                {
                    using (var pen = new Pen(Color.FromArgb(210, 210, 210)))
                        e.Graphics.DrawRectangle(pen, 0, 0, ((Panel)s).Width - 1, ((Panel)s).Height - 1);
                };
                ribbonPanel.Controls.Add(panelBox);

                var groupLabel = new Label
                {
                    Text = panelNames[p],
                    Font = new Font("Segoe UI", 7.5F),
                    ForeColor = TextSecondary,
                    Size = new Size(pWidth, 18),
                    Location = new Point(0, 150),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                panelBox.Controls.Add(groupLabel);

                // Buttons start 5 pixels in and step 62 pixels, so each 55-pixel button has a
                // 7-pixel gap; with 3 buttons the last ends at 5 + 124 + 55 = 184, inside the
                // 196-pixel box.
                int bx2 = 5;
                for (int b = 0; b < panelButtons[p].Length; b++)
                {
                    var btn = new Panel
                    {
                        Location = new Point(bx2, 8),
                        Size = new Size(55, 60),
                        BackColor = SubtleGray
                    };
                    btn.Paint += (s, e) =>
                    {
                        using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                            e.Graphics.DrawRectangle(pen, 0, 0, 54, 59);
                    };
                    panelBox.Controls.Add(btn);

                    // Icon placeholder
                    var icon = new Panel
                    {
                        Location = new Point(15, 6),
                        Size = new Size(25, 25),
                        BackColor = Color.FromArgb(120, 120, 120)
                    };
                    btn.Controls.Add(icon);

                    var btnLabel = new Label
                    {
                        Text = panelButtons[p][b],
                        Font = new Font("Segoe UI", 6.5F),
                        ForeColor = TextPrimary,
                        Size = new Size(55, 24),
                        Location = new Point(0, 34),
                        TextAlign = ContentAlignment.TopCenter
                    };
                    btn.Controls.Add(btnLabel);

                    bx2 += 62;
                }

                bx += pWidth + 6;
            }

            // Both branches place their controls below the mock ribbon, which ends at y = 365, and
            // above the bottom of contentPanel at 450.
            if (tabPresent)
            {
                var confirmLabel = new Label
                {
                    Text = "✓  BRANCH ribbon tab detected in your workspace.",
                    Location = new Point(40, 375),
                    Size = new Size(540, 24),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    ForeColor = ZalvaBex.GreenOnLight,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                contentPanel.Controls.Add(confirmLabel);

                var tipLabel = new Label
                {
                    Text = "Look at the top of AutoCAD for the BRANCH tab and click it to see all commands.",
                    Location = new Point(40, 400),
                    Size = new Size(540, 36),
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Italic),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                contentPanel.Controls.Add(tipLabel);
            }
            else
            {
                var warningLabel = new Label
                {
                    Text = "⚠  BRANCH ribbon tab not detected in your workspace",
                    Location = new Point(40, 372),
                    Size = new Size(540, 22),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(180, 95, 0),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                contentPanel.Controls.Add(warningLabel);

                var tipLabel = new Label
                {
                    Text = "Click the button below to open the CUI editor. In CUI: select your workspace → Customize Workspace → expand Ribbon Tabs → check Leaf → Done → OK.",
                    Location = new Point(40, 392),
                    Size = new Size(540, 30),
                    Font = new Font("Segoe UI", 8.5F),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                contentPanel.Controls.Add(tipLabel);

                var openCuiBtn = new Button
                {
                    Text = "Open CUI Editor",
                    Location = new Point(220, 420),
                    Size = new Size(180, 28),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    BackColor = BranchBlue,
                    ForeColor = Color.White,
                    Cursor = Cursors.Hand
                };
                openCuiBtn.FlatAppearance.BorderSize = 0;
                openCuiBtn.FlatAppearance.MouseOverBackColor = BranchBlueHover;
                // Ends the wizard without calling FinishSetup, so CompletedSetup is not saved and
                // LaunchDemo stays false; the caller sees DialogResult.Cancel with
                // OpenCuiAfterClose set to true.
                openCuiBtn.Click += (s, e) =>
                {
                    OpenCuiAfterClose = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                contentPanel.Controls.Add(openCuiBtn);
            }
        }

        /// <summary>
        /// Checks whether the BRANCH ribbon tab is actually registered in this AutoCAD session.
        /// The ribbon is inspected through AdWindows by reflection.
        /// </summary>
        private static bool IsBranchRibbonTabPresent()
        {
            // Every step uses reflection and null checks, so the code needs no compile-time
            // reference to AdWindows. Any missing assembly, type, property or value makes the
            // method return false.
            try
            {
                // Only looks at assemblies already loaded in this AppDomain; it never loads
                // AdWindows itself.
                var adWindows = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AdWindows", StringComparison.OrdinalIgnoreCase));
                if (adWindows == null) return false;

                var componentManagerType = adWindows.GetType("Autodesk.Windows.ComponentManager");
                var ribbonProp = componentManagerType?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
                var ribbon = ribbonProp?.GetValue(null);
                if (ribbon == null) return false;

                var tabsProp = ribbon.GetType().GetProperty("Tabs");
                // The Tabs value only has to be enumerable; a missing property or a non-enumerable
                // value counts as not present.
                if (!(tabsProp?.GetValue(ribbon) is System.Collections.IEnumerable tabs)) return false;

                foreach (var tab in tabs)
                {
                    if (tab == null) continue;
                    var tabType = tab.GetType();
                    // A missing or non-string Title or Id becomes an empty string, which then
                    // can't match.
                    string title = tabType.GetProperty("Title")?.GetValue(tab) as string ?? "";
                    string id = tabType.GetProperty("Id")?.GetValue(tab) as string ?? "";
                    // The match is a case-insensitive substring test on either the title or the
                    // id, for "Branch" or "Leaf". For example, a tab titled "BRANCH" or with id
                    // "Leaf_Tab" counts as present, and so would any other tab whose name contains
                    // those words.
                    if (title.IndexOf("Branch", StringComparison.OrdinalIgnoreCase) >= 0
                        || title.IndexOf("Leaf", StringComparison.OrdinalIgnoreCase) >= 0
                        || id.IndexOf("Branch", StringComparison.OrdinalIgnoreCase) >= 0
                        || id.IndexOf("Leaf", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // AdWindows isn't available — can't confirm. Assume absent so the CUI fix is offered.
            }

            return false;
        }

        /// <summary>
        /// Builds the last page: a description and three cards placed at y = 150, 230 and 310. Each
        /// card is 70 pixels tall, so the last one ends at 380, inside the 450-pixel content area.
        /// </summary>
        private void BuildDemoStep()
        {
            AddStepHeader("Learn by Doing: Interactive Demo");

            var desc = new Label
            {
                Text = "The fastest way to learn Branch is the built-in interactive demo. It opens a sample drawing and walks you through the entire workflow step by step.",
                Location = new Point(40, 80), Size = new Size(540, 50),
                Font = new Font("Segoe UI", 10.5F), ForeColor = TextSecondary
            };
            contentPanel.Controls.Add(desc);

            int y = 150;
            AddDemoCard("Rooftop Design", "Landscape panels on a rooftop system.\nCreate groups, string, add inverters, route cables.", "C&I rooftop designers", y);
            y += 80;
            AddDemoCard("Ground Mount Design", "Portrait panels with combiner boxes.\nExtract from blocks, configure combiners, route to boxes.", "Community / utility developers", y);
            y += 80;
            AddDemoCard("SolarEdge Import", "Import an existing SolarEdge Designer PDF.\nReview the import, create homeruns, export cable data.", "C&I rooftops with rapid shutdown", y);
        }

        /// <summary>
        /// Draws one card: a bordered gray panel with a blue left strip, a bold title, an italic
        /// tag placed right after the title, and a two-line description below. y is the card's top
        /// in contentPanel.
        /// </summary>
        private void AddDemoCard(string title, string description, string badge, int y)
        {
            var card = new Panel
            {
                Location = new Point(40, y), Size = new Size(540, 70),
                BackColor = SubtleGray
            };
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };
            contentPanel.Controls.Add(card);

            var accent = new Panel { Location = new Point(0, 0), Size = new Size(5, 70), BackColor = AccentBlue };
            card.Controls.Add(accent);

            var titleFont = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            var titleLabel = new Label
            {
                Text = title, Location = new Point(18, 8), AutoSize = true,
                Font = titleFont, ForeColor = TextPrimary, BackColor = Color.Transparent
            };
            card.Controls.Add(titleLabel);

            // Measure title width to place badge right after it
            int titleWidth = System.Windows.Forms.TextRenderer.MeasureText(title, titleFont).Width;
            var badgeLabel = new Label
            {
                Text = "-  " + badge, Location = new Point(18 + titleWidth, 11), AutoSize = true,
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(130, 130, 130), BackColor = Color.Transparent
            };
            card.Controls.Add(badgeLabel);

            var descLabel = new Label
            {
                Text = description, Location = new Point(18, 30), Size = new Size(505, 36),
                Font = new Font("Segoe UI", 8.5F), ForeColor = TextSecondary, BackColor = Color.Transparent
            };
            card.Controls.Add(descLabel);
        }

        /// <summary>
        /// Shared top of the ribbon and demo pages: a 4-pixel blue bar across the full width and a
        /// large header at y = 25, above the descriptions that start at y = 80.
        /// </summary>
        private void AddStepHeader(string text)
        {
            var accent = new Panel { Location = new Point(0, 0), Size = new Size(620, 4), BackColor = BranchBlue };
            contentPanel.Controls.Add(accent);

            var header = new Label
            {
                Text = text, Location = new Point(40, 25), Size = new Size(540, 40),
                Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = TextPrimary
            };
            contentPanel.Controls.Add(header);
        }

        /// <summary>
        /// Returns a 24-pixel-tall label without adding it; the caller is responsible for adding it
        /// to a container.
        /// </summary>
        private Label CreateBulletLabel(string text, int x, int y, int width)
        {
            return new Label
            {
                Text = text, Location = new Point(x, y), Size = new Size(width, 24),
                Font = new Font("Segoe UI", 10.5F), ForeColor = TextPrimary
            };
        }

        /// <summary>
        /// Builds a closed path from four quarter arcs, clockwise from the top-left corner, with
        /// CloseFigure drawing the straight edges between them. r is the width and height of each
        /// arc's bounding box, so the visible corner radius is r / 2; r is assumed to be no larger
        /// than w or h.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRect(int x, int y, int w, int h, int r)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(x, y, r, r, 180, 90);
            path.AddArc(x + w - r, y, r, r, 270, 90);
            path.AddArc(x + w - r, y + h - r, r, r, 0, 90);
            path.AddArc(x, y + h - r, r, r, 90, 90);
            path.CloseFigure();
            return path;
        }

        #endregion

        /// <summary>
        /// The only place that saves CompletedSetup, which it does before closing; both Skip and
        /// the final Next come through here with DialogResult.OK.
        /// </summary>
        private void FinishSetup(bool launchDemo)
        {
            ObteVio.Properties.Settings.Default.CompletedSetup = true;
            ObteVio.Properties.Settings.Default.Save();
            LaunchDemo = launchDemo;
            DialogResult = DialogResult.OK;
            Close();
        }

        #region Colors

        /// <summary>
        /// Used for the Next and Sign In buttons, header bars and the active dot; BranchBlueHover
        /// is the darker shade shown while the mouse is over those buttons.
        /// </summary>
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color BranchBlueHover = Color.FromArgb(0, 100, 185);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        /// <summary>
        /// Same value as BranchBlue; used only for the left strip on the demo cards.
        /// </summary>
        private static readonly Color AccentBlue = Color.FromArgb(0, 120, 215);

        #endregion
    }
}
