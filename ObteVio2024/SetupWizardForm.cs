/*
 * Runs a three-step first-run dialog. Step 0 is a sign-in gate, step 1 checks the host ribbon for
 * a matching tab, and step 2 describes the demo. ShowStep clears contentPanel and calls one
 * builder per step, so only the current step's controls exist at any time. The same call resets
 * the navigation buttons and the title-bar close box from currentStep and the sign-in state. The
 * caller reads the outcome from DialogResult, LaunchDemo and OpenCuiAfterClose. FinishSetup saves
 * CompletedSetup and returns OK, while the CUI button returns Cancel with OpenCuiAfterClose set.
 * OnFormClosing blocks user closes until sign-in succeeds, unless BRANCH_AUTOMATION is "1".
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// First-run welcome dialog that introduces users to the ribbon tab,
    /// explains the workflow, and offers the demo.
    /// </summary>
    public class SetupWizardForm : Form
    {
        /// <summary>
        /// Holds only the current step's controls; ShowStep clears it before each builder runs, so
        /// builders always add into an empty panel at fixed coordinates.
        /// </summary>
        private Panel contentPanel;
        private Panel navPanel;
        /// <summary>
        /// Has no child controls; its three dots are drawn by DotPanel_Paint from currentStep, and
        /// ShowStep invalidates it so the highlight follows the step.
        /// </summary>
        private Panel dotPanel;
        private Button nextButton;
        private Button backButton;
        private Button skipButton;
        /// <summary>
        /// Zero-based step index from 0 to TOTAL_STEPS - 1, written only by ShowStep and read by
        /// the dot painter and the Back and Next handlers.
        /// </summary>
        private int currentStep;
        /// <summary>
        /// Refers to the button created by the most recent BuildWelcomeStep; the Shown handler and
        /// OnFormClosing click it to start sign-in.
        /// </summary>
        private Button signInButton;
        /// <summary>
        /// Set before the automatic click so the Shown handler starts sign-in at most once per form
        /// instance.
        /// </summary>
        private bool autoSignInTriggered;

        /// <summary>
        /// BranchBlue and AccentBlue hold the same ARGB value, so the demo card accents match the
        /// buttons and header bars.
        /// </summary>
        private static readonly System.Drawing.Color BranchBlue = System.Drawing.Color.FromArgb(0, 120, 215);
        private static readonly System.Drawing.Color BranchBlueHover = System.Drawing.Color.FromArgb(0, 100, 185);
        private static readonly System.Drawing.Color SubtleGray = System.Drawing.Color.FromArgb(248, 248, 248);
        private static readonly System.Drawing.Color TextPrimary = System.Drawing.Color.FromArgb(30, 30, 30);
        private static readonly System.Drawing.Color TextSecondary = System.Drawing.Color.FromArgb(100, 100, 100);
        private static readonly System.Drawing.Color AccentBlue = System.Drawing.Color.FromArgb(0, 120, 215);

        /// <summary>
        /// Drives the dot count, the last-step test in NextButton_Click and Skip's visibility; the
        /// switch in ShowStep handles only 0, 1 and 2, so a new step needs a new case there too.
        /// </summary>
        private const int TOTAL_STEPS = 3;

        /// <summary>True if user wants to open the demo drawing after closing.</summary>
        public bool LaunchDemo { get; private set; }

        /// <summary>True if the user clicked the "Open CUI Editor" button. The
        /// wizard closes itself so the caller can open the CUI editor afterwards.</summary>
        public bool OpenCuiAfterClose { get; private set; }

        /// <summary>
        /// InitializeWizard must run before ShowStep(0), because ShowStep sets properties on the
        /// navigation buttons and dotPanel that it creates.
        /// </summary>
        public SetupWizardForm()
        {
            InitializeWizard();
            ShowStep(0);
            // Shown is raised after the first display, so the automatic sign-in starts only once
            // the dialog is visible.
            this.Shown += SetupWizardForm_Shown;
        }

        /// <summary>
        /// Auto-trigger Sign In when the wizard first appears, as long as we're
        /// not in an automation context and the user isn't already signed in.
        /// This saves them a click on the most common path.
        /// </summary>
        private void SetupWizardForm_Shown(object sender, EventArgs e)
        {
            // Each guard ends the handler early: a previous run, an existing session, automation
            // mode, or no usable Sign In button all skip the automatic click.
            if (autoSignInTriggered) return;
            if (Auth0Service.IsAuthenticated) return;
            if (IsAutomationContext) return;
            // The button is disabled when the user was already signed in when step 0 was built, or
            // while a sign-in is running.
            if (signInButton == null || !signInButton.Enabled) return;

            // Fire only once.
            autoSignInTriggered = true;
            // PerformClick runs the same async handler as a real click, so the status text and
            // button states update the same way.
            signInButton.PerformClick();
        }

        private void InitializeWizard()
        {
            // All coordinates below are 96-dpi logical pixels; with Dpi scaling the form scales
            // them to the monitor's DPI.
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;

            this.Text = "Welcome to Branch";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // The 520-pixel client height is split into contentPanel (0 to 450) and navPanel (450
            // to 520), matching the two panel rectangles below.
            this.ClientSize = new Size(620, 520);
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F);

            // Content panel
            contentPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(620, 450),
                BackColor = Color.White
            };
            this.Controls.Add(contentPanel);

            // Navigation bar
            navPanel = new Panel
            {
                Location = new Point(0, 450),
                Size = new Size(620, 70),
                BackColor = SubtleGray
            };
            this.Controls.Add(navPanel);

            // Step indicator dots
            dotPanel = new Panel
            {
                Size = new Size(66, 12),
                BackColor = Color.Transparent
            };
            // Centres the dots horizontally: (620 - 66) / 2 = 277. The width 66 fits three
            // 22-pixel cells.
            dotPanel.Location = new Point((620 - dotPanel.Width) / 2, 8);
            dotPanel.Paint += DotPanel_Paint;
            navPanel.Controls.Add(dotPanel);

            // Skip button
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
            // Skip finishes setup without the demo, so it also saves CompletedSetup; ShowStep
            // hides it on the last step and while sign-in is pending.
            skipButton.Click += (s, e) => FinishSetup(false);
            navPanel.Controls.Add(skipButton);

            // Back button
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
            // The guard keeps the index from going below zero. Back is hidden on step 0 anyway.
            backButton.Click += (s, e) => { if (currentStep > 0) ShowStep(currentStep - 1); };
            navPanel.Controls.Add(backButton);

            // Next button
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

            this.AcceptButton = nextButton;
        }

        /// <summary>
        /// Draws one dot per step in device pixels. At 96 dpi spacing is 22, so dot i sits at x = i
        /// * 22. The current dot is 10 pixels at offset 0. The others are 8 pixels shifted by 1 on
        /// both axes, which centres them inside the 10-pixel cell.
        /// </summary>
        private void DotPanel_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int spacing = dotPanel.LogicalToDevice(22);
            int baseSize = dotPanel.LogicalToDevice(10);
            int smallSize = dotPanel.LogicalToDevice(8);
            int offset = dotPanel.LogicalToDevice(1);
            for (int i = 0; i < TOTAL_STEPS; i++)
            {
                // A fresh brush is created per dot and disposed at the end of the iteration.
                var brush = i == currentStep ? new SolidBrush(BranchBlue) : new SolidBrush(Color.FromArgb(200, 200, 200));
                int size = i == currentStep ? baseSize : smallSize;
                int yOff = i == currentStep ? 0 : offset;
                e.Graphics.FillEllipse(brush, i * spacing + yOff, yOff, size, size);
                brush.Dispose();
            }
        }

        /// <summary>
        /// Steps 0 and 1 advance. On the last step (index 2), Next ends the wizard with LaunchDemo
        /// true, which is why ShowStep relabels it "Run Branch".
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            if (currentStep < TOTAL_STEPS - 1)
                ShowStep(currentStep + 1);
            else
                FinishSetup(true);
        }

        private void ShowStep(int step)
        {
            currentStep = step;
            // Removing the previous step's controls here lets each builder lay out its step from
            // scratch, including a new signInButton each time step 0 is shown.
            contentPanel.Controls.Clear();
            dotPanel.Invalidate();

            backButton.Visible = step > 0;

            // Step 0 is the auth gate. Skip is hidden, Next stays disabled
            // until sign-in completes.
            bool needsAuth = (step == 0) && !Auth0Service.IsAuthenticated && !IsAutomationContext;
            // Skip shows on steps 0 and 1 only, and not on step 0 while sign-in is pending. For
            // example, an unauthenticated user on step 0 sees neither Skip nor an enabled Next.
            skipButton.Visible = step < TOTAL_STEPS - 1 && !needsAuth;
            // Set on every step, so Next becomes enabled again on steps 1 and 2, and on step 0
            // once the user is authenticated or in automation mode.
            nextButton.Enabled = !needsAuth;
            // Hide title-bar X on step 0 when auth is pending so the dialog
            // can't be escaped.
            this.ControlBox = !needsAuth;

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
                    // The last step's label signals that Next now calls FinishSetup(true) instead
                    // of advancing.
                    nextButton.Text = "Run Branch  →";
                    BuildDemoStep();
                    break;
            }
        }

        /// <summary>
        /// Step 0: Welcome. Next button stays disabled until the user is
        /// authenticated.
        /// </summary>
        private void BuildWelcomeStep()
        {
            // Controls are placed top to bottom in a fixed vertical layout: accent bar, logo,
            // heading, intro, bullets at 255, status line at 372 and Sign In at 398, all within
            // the 450-pixel content panel.
            var topBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(620, 6),
                BackColor = BranchBlue
            };
            contentPanel.Controls.Add(topBar);

            var iconPanel = new Panel
            {
                Location = new Point(185, 40),
                Size = new Size(250, 80),
                BackColor = Color.Transparent
            };
            iconPanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width and height minus one keep the right and bottom edges of the path inside
                // the panel. The corner size is converted to device pixels so it scales like the
                // panel.
                using (var path = CreateRoundedRect(0, 0, iconPanel.Width - 1, iconPanel.Height - 1, iconPanel.LogicalToDevice(16)))
                using (var brush = new SolidBrush(BranchBlue))
                    e.Graphics.FillPath(brush, path);
                using (var font = new Font("Segoe UI", 30F, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.White))
                {
                    var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    e.Graphics.DrawString("Branch", font, brush, new RectangleF(0, 0, iconPanel.Width, iconPanel.Height), sf);
                }
            };
            contentPanel.Controls.Add(iconPanel);

            contentPanel.Controls.Add(new Label
            {
                Text = "Welcome to Sunfield Systems",
                Location = new Point(0, 140),
                Size = new Size(620, 40),
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = TextPrimary,
                TextAlign = ContentAlignment.MiddleCenter
            });

            contentPanel.Controls.Add(new Label
            {
                Text = "Branch automates solar PV electrical design inside AutoCAD.\nThis quick setup will help you find your tools and get started.",
                Location = new Point(60, 190),
                Size = new Size(500, 50),
                Font = new Font("Segoe UI", 11F),
                ForeColor = TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter
            });

            string[] bullets = {
                "Detect panels and create panel groups automatically",
                "Generate optimised strings and assign inverters",
                "Route homerun cables and export cable schedules",
                "Import SolarEdge designs directly from PDF"
            };
            // Four bullets at 26-pixel steps land at 255, 281, 307 and 333; the last ends at 357,
            // above the status label at 372.
            int y = 255;
            foreach (var b in bullets)
            {
                contentPanel.Controls.Add(CreateBulletLabel("✓  " + b, 100, y, 420));
                y += 26;
            }

            // "Sign in" button sits below the marketing copy. Always rendered on
            // step 0 — already-authenticated users see a disabled "Signed In" state.
            var authStatus = new Label
            {
                Text = Auth0Service.IsAuthenticated
                    ? "✓  You're signed in. Click Next to continue."
                    : "Sign in with your Sunfield Systems account to continue.",
                Location = new Point(0, 372),
                Size = new Size(620, 20),
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Auth0Service.IsAuthenticated ? ZalvaBex.GreenOnLight : TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter
            };
            contentPanel.Controls.Add(authStatus);

            // Built disabled and labelled "Signed In" when a session already exists, so neither a
            // user click nor the automatic click can start a second login.
            signInButton = new Button
            {
                Text = Auth0Service.IsAuthenticated ? "Signed In" : "Sign In",
                Location = new Point((620 - 160) / 2, 398),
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
            // The button is disabled first so a second click cannot start another login while one
            // is awaited. Any exception from LoginAsync is caught and discarded, and the result
            // depends only on IsAuthenticated afterwards.
            signInButton.Click += async (s, e) =>
            {
                signInButton.Enabled = false;
                signInButton.Text = "Signing in…";
                authStatus.Text = "A browser window has opened. Complete sign-in there.";
                try { await Auth0Service.LoginAsync(); } catch { }

                // On success, this branch restores what ShowStep turned off for a pending sign-in:
                // Next becomes usable and the title-bar close box returns.
                if (Auth0Service.IsAuthenticated)
                {
                    authStatus.Text = "✓  You're signed in. Click Next to continue.";
                    authStatus.ForeColor = ZalvaBex.GreenOnLight;
                    signInButton.Text = "Signed In";
                    signInButton.Enabled = false;
                    nextButton.Enabled = true;
                    this.ControlBox = true;  // re-enable title-bar X now that we have auth
                }
                else
                {
                    // On failure, Next stays disabled and the close box stays hidden, and the
                    // button is re-enabled so the user can retry.
                    authStatus.Text = "Sign-in didn't complete. Please try again.";
                    authStatus.ForeColor = System.Drawing.Color.FromArgb(180, 40, 40);
                    signInButton.Text = "Sign In";
                    signInButton.Enabled = true;
                }
            };
            contentPanel.Controls.Add(signInButton);
        }

        /// <summary>
        /// True only when BRANCH_AUTOMATION is exactly "1" under ordinal comparison; values such as
        /// "true" or " 1" do not count. The variable is read on every access.
        /// </summary>
        private static bool IsAutomationContext
        {
            get
            {
                return string.Equals(
                    System.Environment.GetEnvironmentVariable("BRANCH_AUTOMATION"),
                    "1",
                    StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Cancels user-initiated closes while no session exists outside automation mode. Closes
        /// for any other reason, or any close once authenticated, go to the base implementation.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!Auth0Service.IsAuthenticated && e.CloseReason == CloseReason.UserClosing && !IsAutomationContext)
            {
                e.Cancel = true;
                // Cancel is already set, so the wizard stays open whichever button the prompt
                // returns. OK only adds a sign-in attempt, and only if the step-0 button exists
                // and is enabled.
                using (var prompt = new AuthSignInRequiredDialog(
                    "Sign in required",
                    "You need to sign in with your Sunfield Systems account before you can use Branch. " +
                    "Click Sign in now to start the Branch sign-in, or Cancel to dismiss."))
                {
                    if (prompt.ShowDialog(this) == DialogResult.OK
                        && signInButton != null
                        && signInButton.Enabled)
                    {
                        signInButton.PerformClick();
                    }
                }
                return;
            }
            // Reached only when the close is allowed, so FormClosing subscribers see only closes
            // that will go ahead.
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Step 1: Show the Branch ribbon tab as a styled visual AND verify it exists.
        /// If it doesn't exist, guide the user toward CUI editor.
        /// </summary>
        private void BuildRibbonStep()
        {
            // The ribbon check runs each time this step is built, so going Back and Next again
            // rechecks the host ribbon.
            AddStepHeader("Find Your Tools: The Ribbon Tab");

            bool ribbonPresent = IsBranchRibbonTabPresent();

            var desc = new Label
            {
                Text = ribbonPresent
                    ? "Branch has added a ribbon tab to AutoCAD. This is your main toolbar with buttons for every step of the design workflow."
                    : "Branch tried to add a ribbon tab to AutoCAD, but we can't see it in your current workspace yet. You can add it via the CUI editor - see below.",
                Location = new Point(40, 80),
                Size = new Size(540, 50),
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = TextSecondary
            };
            contentPanel.Controls.Add(desc);

            var ribbonPanel = new Panel
            {
                Location = new Point(40, 145),
                Size = new Size(540, 220),
                BackColor = SubtleGray,
                BorderStyle = BorderStyle.None
            };
            ribbonPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                    e.Graphics.DrawRectangle(pen, 0, 0, ribbonPanel.Width - 1, ribbonPanel.Height - 1);
            };
            contentPanel.Controls.Add(ribbonPanel);

            var tabBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(540, 32),
                BackColor = Color.FromArgb(60, 60, 60)
            };
            ribbonPanel.Controls.Add(tabBar);

            tabBar.Controls.Add(new Label
            {
                Text = "  BRANCH",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            });

            string[] panels = { "Panel Groups", "Strings", "Inverters", "Home Runs", "Cables", "Support" };
            string[][] buttons = {
                new[] { "Create", "Add", "Remove" },
                new[] { "Auto String", "Single", "Multi", "Flip", "Delete" },
                new[] { "Add", "Add All", "Assign", "Move", "Balance" },
                new[] { "Generate", "Adjust" },
                new[] { "Export" },
                new[] { "Settings", "Demo", "Commands", "Login" }
            };

            int px = 8;
            for (int i = 0; i < panels.Length; i++)
            {
                // Each box is 62 pixels per button plus 10, with a minimum of 80. "Strings" with
                // five buttons gets 320. "Cables" with one button gets max(72, 80) = 80.
                int panelW = Math.Max(buttons[i].Length * 62 + 10, 80);

                var panelBox = new Panel
                {
                    Location = new Point(px, 40),
                    Size = new Size(panelW, 170),
                    BackColor = Color.White
                };
                // Reads the size from the sender, so each box draws its own border with the same
                // handler body.
                panelBox.Paint += (s, e) =>
                {
                    using (var pen = new Pen(Color.FromArgb(210, 210, 210)))
                        e.Graphics.DrawRectangle(pen, 0, 0, ((Panel)s).Width - 1, ((Panel)s).Height - 1);
                };
                ribbonPanel.Controls.Add(panelBox);

                panelBox.Controls.Add(new Label
                {
                    Text = panels[i],
                    Font = new Font("Segoe UI", 7.5F),
                    ForeColor = TextSecondary,
                    Size = new Size(panelW, 18),
                    Location = new Point(0, 150),
                    TextAlign = ContentAlignment.MiddleCenter
                });

                int bx = 5;
                for (int j = 0; j < buttons[i].Length; j++)
                {
                    var btnPanel = new Panel
                    {
                        Location = new Point(bx, 8),
                        Size = new Size(55, 60),
                        BackColor = SubtleGray
                    };
                    btnPanel.Paint += (s, e) =>
                    {
                        // 54 by 59 is the 55 by 60 button panel minus one, keeping the border
                        // inside its bounds.
                        using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                            e.Graphics.DrawRectangle(pen, 0, 0, 54, 59);
                    };
                    panelBox.Controls.Add(btnPanel);

                    var icon = new Panel
                    {
                        Location = new Point(15, 6),
                        Size = new Size(25, 25),
                        BackColor = Color.FromArgb(120, 120, 120)
                    };
                    btnPanel.Controls.Add(icon);

                    btnPanel.Controls.Add(new Label
                    {
                        Text = buttons[i][j],
                        Font = new Font("Segoe UI", 6.5F),
                        ForeColor = TextPrimary,
                        Size = new Size(55, 24),
                        Location = new Point(0, 34),
                        TextAlign = ContentAlignment.TopCenter
                    });

                    // 55-pixel buttons plus a 7-pixel gap; the first starts at x = 5.
                    bx += 62;
                }
                // Next box starts 6 pixels after this one. With the first box at 8 and width 196,
                // the second starts at 210.
                px += panelW + 6;
            }

            if (ribbonPresent)
            {
                contentPanel.Controls.Add(new Label
                {
                    Text = "✓  BRANCH ribbon tab detected in your workspace.",
                    Location = new Point(40, 375),
                    Size = new Size(540, 24),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    ForeColor = ZalvaBex.GreenOnLight,
                    TextAlign = ContentAlignment.MiddleCenter
                });
                contentPanel.Controls.Add(new Label
                {
                    Text = "Look at the top of AutoCAD for the BRANCH tab and click it to see all commands.",
                    Location = new Point(40, 400),
                    Size = new Size(540, 36),
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Italic),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleCenter
                });
            }
            else
            {
                contentPanel.Controls.Add(new Label
                {
                    Text = "⚠  BRANCH ribbon tab not detected in your workspace",
                    Location = new Point(40, 372),
                    Size = new Size(540, 22),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(180, 95, 0),
                    TextAlign = ContentAlignment.MiddleCenter
                });
                contentPanel.Controls.Add(new Label
                {
                    Text = "Click the button below to open the CUI editor. In CUI: select your workspace → Customize Workspace → expand Ribbon Tabs → check Leaf → Done → OK.",
                    Location = new Point(40, 392),
                    Size = new Size(540, 30),
                    Font = new Font("Segoe UI", 8.5F),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleCenter
                });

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
                // Returns Cancel with OpenCuiAfterClose set. Unlike FinishSetup, it does not save
                // CompletedSetup and leaves LaunchDemo false.
                openCuiBtn.Click += (s, e) =>
                {
                    // Close the wizard and flag that the CUI editor should be
                    // opened once it has returned.
                    OpenCuiAfterClose = true;
                    this.DialogResult = DialogResult.Cancel;
                    this.Close();
                };
                contentPanel.Controls.Add(openCuiBtn);
            }
        }

        /// <summary>
        /// Finds the loaded AdWindows assembly and reads the static ComponentManager.Ribbon, then
        /// scans its Tabs, all by reflection. It returns false when the assembly, ribbon or tab
        /// list is missing, or when any step throws. It returns true for the first tab whose Title
        /// or Id contains "Branch" or "Leaf", ignoring case.
        /// </summary>
        private static bool IsBranchRibbonTabPresent()
        {
            try
            {
                var adWindows = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AdWindows", StringComparison.OrdinalIgnoreCase));
                if (adWindows == null) return false;

                var cmType = adWindows.GetType("Autodesk.Windows.ComponentManager");
                var ribbonProp = cmType?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
                var ribbon = ribbonProp?.GetValue(null);
                if (ribbon == null) return false;

                var tabsProp = ribbon.GetType().GetProperty("Tabs");
                var tabs = tabsProp?.GetValue(ribbon) as IEnumerable;
                if (tabs == null) return false;

                foreach (var tab in tabs)
                {
                    if (tab == null) continue;
                    var tabType = tab.GetType();
                    // A missing property or a non-string value becomes an empty string, which
                    // matches none of the tests below.
                    string title = tabType.GetProperty("Title")?.GetValue(tab) as string ?? "";
                    string id = tabType.GetProperty("Id")?.GetValue(tab) as string ?? "";
                    // For example, a Title of "BRANCH" or an Id of "leaf_tab" returns true,
                    // because IndexOf ignores case here.
                    if (title.IndexOf("Branch", StringComparison.OrdinalIgnoreCase) >= 0
                        || title.IndexOf("Leaf", StringComparison.OrdinalIgnoreCase) >= 0
                        || id.IndexOf("Branch", StringComparison.OrdinalIgnoreCase) >= 0
                        || id.IndexOf("Leaf", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private void BuildDemoStep()
        {
            AddStepHeader("Learn by Doing: Interactive Demo");

            contentPanel.Controls.Add(new Label
            {
                Text = "The fastest way to learn Branch is the built-in interactive demo. It opens a sample drawing and walks you through the entire workflow step by step.",
                Location = new Point(40, 80),
                Size = new Size(540, 50),
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = TextSecondary
            });

            // Cards are 70 pixels tall and placed 80 apart, at 150, 230 and 310, so the last ends
            // at 380 inside the 450-pixel content area.
            int y = 150;
            AddDemoCard("Rooftop Design",
                "Landscape panels on a rooftop system.\nCreate groups, string, add inverters, route cables.",
                "C&I rooftop designers", y);
            y += 80;
            AddDemoCard("Ground Mount Design",
                "Portrait panels with combiner boxes.\nExtract from blocks, configure combiners, route to boxes.",
                "Community / utility developers", y);
            y += 80;
            AddDemoCard("SolarEdge Import",
                "Import an existing SolarEdge Designer PDF.\nReview the import, create homeruns, export cable data.",
                "C&I rooftops with rapid shutdown", y);
        }

        /// <summary>
        /// Builds one display-only card with no click handler. It places the badge directly after
        /// the measured title text, so the title can be any length.
        /// </summary>
        private void AddDemoCard(string title, string description, string badge, int y)
        {
            var card = new Panel
            {
                Location = new Point(40, y),
                Size = new Size(540, 70),
                BackColor = SubtleGray
            };
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };
            contentPanel.Controls.Add(card);

            var accent = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(5, 70),
                BackColor = AccentBlue
            };
            card.Controls.Add(accent);

            var headerFont = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            int titleX = 18;
            int titleY = 8;

            var titleLabel = new Label
            {
                Text = title,
                Location = new Point(titleX, titleY),
                AutoSize = true,
                Font = headerFont,
                ForeColor = TextPrimary,
                BackColor = Color.Transparent
            };
            card.Controls.Add(titleLabel);

            // The width comes from the same font the title label uses. For example, a 150-pixel
            // title puts the badge at x = 168, and the 3-pixel drop lines the smaller italic text
            // up with the title.
            int titleWidth = System.Windows.Forms.TextRenderer.MeasureText(title, headerFont).Width;
            var badgeLabel = new Label
            {
                Text = "-  " + badge,
                Location = new Point(titleX + titleWidth, titleY + 3),
                AutoSize = true,
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(130, 130, 130),
                BackColor = Color.Transparent
            };
            card.Controls.Add(badgeLabel);

            card.Controls.Add(new Label
            {
                Text = description,
                Location = new Point(titleX, 30),
                Size = new Size(505, 36),
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = TextSecondary,
                BackColor = Color.Transparent
            });
        }

        /// <summary>
        /// Shared by steps 1 and 2: a 4-pixel accent bar and a title from y = 25 to 65, so step
        /// descriptions start at 80.
        /// </summary>
        private void AddStepHeader(string text)
        {
            var accentBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(620, 4),
                BackColor = BranchBlue
            };
            contentPanel.Controls.Add(accentBar);

            contentPanel.Controls.Add(new Label
            {
                Text = text,
                Location = new Point(40, 25),
                Size = new Size(540, 40),
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = TextPrimary
            });
        }

        /// <summary>
        /// The fixed 24-pixel height with the caller's 26-pixel spacing leaves a 2-pixel gap
        /// between bullet lines.
        /// </summary>
        private Label CreateBulletLabel(string text, int x, int y, int width)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 24),
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = TextPrimary
            };
        }

        /// <summary>
        /// r is the size of each arc's bounding square, so the visible corner radius is r / 2. The
        /// arcs run clockwise from the top-left, and CloseFigure adds the straight edges. For the
        /// 249 by 79 logo rectangle with r = 16, the right arcs start at x = 233 and the bottom
        /// arcs at y = 63.
        /// </summary>
        private static GraphicsPath CreateRoundedRect(int x, int y, int w, int h, int r)
        {
            var path = new GraphicsPath();
            path.AddArc(x, y, r, r, 180, 90);
            path.AddArc(x + w - r, y, r, r, 270, 90);
            path.AddArc(x + w - r, y + h - r, r, r, 0, 90);
            path.AddArc(x, y + h - r, r, r, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Called by Skip (launchDemo false) and by Next on the last step (true). It saves
        /// CompletedSetup before setting LaunchDemo and returning OK, so both paths save the same
        /// setting.
        /// </summary>
        private void FinishSetup(bool launchDemo)
        {
            ObteVio.Properties.Settings.Default.CompletedSetup = true;
            ObteVio.Properties.Settings.Default.Save();
            LaunchDemo = launchDemo;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
