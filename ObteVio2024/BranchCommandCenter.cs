/*
 * Hosts three tabs in one fixed-size window: a condensed settings form, a drawing-options form and
 * a performance panel, each embedded as a child control. The window resizes to the minimum size of
 * the form on the selected tab plus padding. The settings form is rebuilt on every visit to its
 * tab, and the options form is recreated whenever it closes. Settings are committed when leaving
 * the settings tab and when closing through OK, where a failed commit keeps the window open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObteVio
{
    public partial class BranchCommandCenter : Form
    {
        public BranchCommandCenter()
        {
            // Inicializar el diseñador
            this.InitializeComponent();
            LoadSubForms();
            ResizeToFitCurrentTab();
        }

        /// <summary>
        /// Fields are set before InitializeComponent and LoadSubForms run. The guided-mode increase
        /// is applied after the first resize, so it adds 100 on top of the height fitted to the
        /// settings form.
        /// </summary>
        public BranchCommandCenter(bool guidedMode, BranchOptionsPresets presets)
        {
            _guidedMode = guidedMode;
            _presets = presets;
            this.InitializeComponent();
            LoadSubForms();
            ResizeToFitCurrentTab();

            if (_guidedMode)
            {
                this.Height += 100;
            }
        }

        /// <summary>
        /// Loads subordinate forms SettingsCondensedLite, BranchSettings, and the performance tab content
        /// </summary>
        private void LoadSubForms()
        {
            // Set dock property before adding controls
            this.tabControl.Dock = DockStyle.Fill;

            // Create the tab pages
            this.tabControl.TabPages.Add(this.settingsTab);
            this.tabControl.TabPages.Add(this.optionsTab);
            this.tabControl.TabPages.Add(this.performanceTab);

            // Create the subordinate forms 
            SettingsCondensedLite sc = CreateSettingsCondensedLiteForm();

            AddFormToTab(sc, this.settingsTab);

            this.CreateRecurringForm<BranchSettings>(this.optionsTab, () => new BranchSettings(false));

            AddControlToTab(new ObteVio.Performance.PerformanceTabContent(), this.performanceTab);

            // Subscribe to FormClosing so that OK on settings commits the selected settings.
            this.FormClosing += (sender, e) =>
            {
                SettingsCondensed? settingsCondensed = this.settingsTab.Controls.OfType<SettingsCondensed>().FirstOrDefault();

                // Cancel and the title-bar close leave isClosingWithOkButton false, so only the OK
                // path commits. When CommitChanges returns false the close is cancelled and the
                // flag reset, so a later non-OK close will not retry the commit.
                if (settingsCondensed?.GetSelectedGroupBox() != null && this.isClosingWithOkButton)
                {
                    if (!settingsCondensed.CommitChanges(settingsCondensed.GetSelectedGroupBox()))
                    {
                        e.Cancel = true;
                        this.isClosingWithOkButton = false;
                    }
                }
            };

            // Leaving the settings tab commits the selected group box without checking the result,
            // so tab switching is never blocked.
            this.tabControl.Deselecting += (sender, e) =>
            {
                if (e.TabPage == this.settingsTab)
                {
                    SettingsCondensed? settingsCondensed =
                                      e.TabPage.Controls.OfType<SettingsCondensed>().FirstOrDefault();
                    if (settingsCondensed?.selectedGroupBox != null)
                    {
                        settingsCondensed.CommitChanges(settingsCondensed.selectedGroupBox);
                    }
                }
            };
        }

        /// <summary>
        /// Embeds a form built by factory. When that form closes, the whole tab page is cleared
        /// and, after 150 ms, a new form from the same factory is embedded with the same handler,
        /// so the tab is refilled after each close.
        /// </summary>
        private void CreateRecurringForm<T>(TabPage tabPage, Func<T> factory) where T : Test1.BaseForm
        {
            var form = factory();
            form.FormClosed += async (sender, e) =>
            {
                tabPage.Controls.Clear();

                await Task.Delay(150);
                this.CreateRecurringForm(tabPage, factory);
            };

            AddFormToTab(form, tabPage);
        }

        /// <summary>
        /// A Form must have TopLevel false before it can be added to another control's Controls
        /// collection, so the order here matters. Show is still needed because an embedded form
        /// starts hidden.
        /// </summary>
        private void AddFormToTab(System.Windows.Forms.Form form, TabPage tabPage)
        {
            // Set form properties 
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;

            // Add the form
            tabPage.Controls.Add(form);

            // CRITICAL: Set AutoSize = false for proper sizing
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.AutoSize = false;

            // Enable auto scrolling
            form.AutoScroll = true;

            // Show the form
            form.Show();
        }

        public void SelectPerformanceTab()
        {
            if (this.performanceTab == null)
            {
                return;
            }

            // Selecting a tab also raises SelectedIndexChanged. ResizeToFitCurrentTab then makes
            // no size change when the performance tab holds no Form.
            this.tabControl.SelectTab(this.performanceTab);
            ResizeToFitCurrentTab();
        }

        private void AddControlToTab(Control control, TabPage tabPage)
        {
            if (control == null || tabPage == null)
            {
                return;
            }

            control.Dock = DockStyle.Fill;
            tabPage.Controls.Add(control);
        }

        private SettingsCondensedLite CreateSettingsCondensedLiteForm()
        {
            SettingsCondensedLite settingsCondensedForm = new SettingsCondensedLite();

            TabControl tabControl = this.tabControl;
            // Double-clicking the drawing group box jumps to the Drawing Options tab, while this
            // form's OK and Cancel buttons close the whole window.
            settingsCondensedForm.drawingGroupBox.DoubleClick += (s, e) => tabControl.SelectTab(this.optionsTab);
            settingsCondensedForm.drawingGroupBox.Cursor = Cursors.Hand;

            settingsCondensedForm.GetCancelButton().Click += this.ButtonClickCancel;
            settingsCondensedForm.GetOkButton().Click += this.ButtonClickOk;

            return settingsCondensedForm;
        }

        private void ButtonClickOk(object? sender, EventArgs e)
        {
            this.isClosingWithOkButton = true;
            this.Close();
        }

        private void ButtonClickCancel(object? sender, EventArgs e)
        {
            // Clear the OK flag so that closing does not commit changes
            this.isClosingWithOkButton = false;
            this.Close();
        }

        /// <summary>
        /// The size is the first embedded Form's MinimumSize plus padding, so a 600 by 400 minimum
        /// gives 610 by 410. With no selected tab, or no Form on it, the size is left as it is.
        /// </summary>
        private void ResizeToFitCurrentTab()
        {
            if (this.tabControl.SelectedTab == null)
            {
                return;
            }

            // Get the current active form with custom minimum size
            var currentForm = this.tabControl.SelectedTab.Controls.OfType<System.Windows.Forms.Form>().FirstOrDefault();
            if (currentForm != null)
            {
                // Disable auto scroll to prevent scrollbars
                currentForm.AutoScroll = false;

                // Resize BranchCommandCenter to fit the current tab content
                this.Size = new System.Drawing.Size(
                    currentForm.MinimumSize.Width + this.widthPadding,
                    currentForm.MinimumSize.Height + this.heightPadding);
            }
        }

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            TabControl? tabControl = sender as TabControl;
            if (tabControl == null || tabControl.SelectedTab == null)
            {
                return;
            }

            foreach (var control in tabControl.SelectedTab.Controls)
            {
                if (control is System.Windows.Forms.Form form)
                {
                    // Resize BranchCommandCenter to fit the current tab content INSTANTLY
                    int heightMin = form.MinimumSize.Height + this.heightPadding;
                    int widthMin = form.MinimumSize.Width + this.widthPadding;

                    // Disable auto scroll to prevent scrollbars appearing
                    form.AutoScroll = false;

                    // Resize immediately when switching to tab
                    this.Size = new System.Drawing.Size(widthMin, heightMin);

                    // Re-initialize the base form if selected tab is settings
                    if (tabControl.SelectedTab == this.settingsTab)
                    {
                        this.settingsTab.Controls.Remove(form);
                        form.Close();
                        form.Dispose();

                        SettingsCondensedLite sc = CreateSettingsCondensedLiteForm();
                        AddFormToTab(sc, this.settingsTab);

                        // Ensure the Branch Command Center resizes immediately
                        this.Size = new System.Drawing.Size(sc.MinimumSize.Width + this.widthPadding, sc.MinimumSize.Height + this.heightPadding);
                    }
                }
            }
        }
    }
}
