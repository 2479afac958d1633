/*
 * A modal AutoCAD dialog for branch options. It reads per-drawing values from DrawingProperties
 * and user-level values from Settings into the controls, and updates the hardware fields as
 * inverter, module, combiner and optimizer choices change. On OK it checks the input and writes it
 * back to both stores. The constructor needs an active document, and it builds the code-created
 * hardware controls before the Load handler fills them. LayoutHardwareControls restacks the
 * hardware rows after each visibility change and moves the Strings group, the guided panel and the
 * buttons beneath them. Guided mode adds a four-step panel, project presets can refill every
 * field, and a chosen optimizer block is copied to and from a template DWG.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using System;
using System.Drawing;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Test1;
using ObteVio.Demo;
using ObteVio.Properties;

namespace ObteVio
{
    public partial class BranchSettings : BaseForm
    {
        /// <summary>
        /// Holds the three string-tag slots and the two delimiters between them. The OK handler
        /// stores it in Settings.Default.TaggingInformation, and the constructor reads it back
        /// through LoadExampleTag.
        /// </summary>
        [Serializable]
        public class TaggingInformation
        {
            /// <summary>
            /// Holds the first slot's combo box text. This is normally "Inv. #", "String #" or
            /// "MPPT #", the strings changeExampleTag compares against, but it is whatever the
            /// editable combo held when saved.
            /// </summary>
            public string FirstTag
            {
                get;
                set;
            }
            /// <summary>
            /// Holds the second slot's combo text. validateTagging rejects it when it equals either
            /// of the other slots.
            /// </summary>
            public string SecondTag
            {
                get;
                set;
            }
            /// <summary>
            /// Holds the third slot's combo text. The example tag places it after Delim2.
            /// </summary>
            public string ThirdTag
            {
                get;
                set;
            }

            /// <summary>
            /// Holds the separator placed between the first and second tags. validateTagging only
            /// lets a value through when it is exactly one character long.
            /// </summary>
            public string Delim1
            {
                get;
                set;
            }
            /// <summary>
            /// Holds the separator placed between the second and third tags. It follows the same
            /// one-character rule as Delim1.
            /// </summary>
            public string Delim2
            {
                get;
                set;
            }

            /// <summary>
            /// The argument order is tags first, then delimiters, which is the order the OK handler
            /// passes the combo and text box values in.
            /// </summary>
            public TaggingInformation(string firstTag, string secondTag, string thirdTag, string delim1, string delim2)
            {
                FirstTag = firstTag;
                SecondTag = secondTag;
                ThirdTag = thirdTag;
                Delim1 = delim1;
                Delim2 = delim2;
            }
        }

        /// <summary>
        /// The active drawing's database. Layer and block table reads run through it, and optimizer
        /// blocks are cloned into and out of it.
        /// </summary>
        Database mDb;
        /// <summary>
        /// The editor of the active drawing. Template save and import failures are written to its
        /// command line, and it is passed on to OptimizerBlockSelectionForm.
        /// </summary>
        Editor mEd;
        /// <summary>
        /// Captured once in the constructor. It is later handed to NecEditionGate and used to queue
        /// the DEMO command.
        /// </summary>
        Document mDoc;
        /// <summary>
        /// The name of the drawing's current layer. SetLayerCombo falls back to it, and it stays
        /// "0" until ListLayers reads the real current layer.
        /// </summary>
        string mClayer = "0";
        /// <summary>
        /// Built by ListLayers and read by SetLayerCombo. It is null until ListLayers runs, so
        /// enumerating it in SetLayerCombo before then would throw.
        /// </summary>
        List<string> mLayerNames;
        /// <summary>
        /// The tag color that the Load handler resolves from the drawing's TagColor description. It
        /// is public so callers can read it after the dialog closes.
        /// </summary>
        public Autodesk.AutoCAD.Colors.Color mColor;
        /// <summary>
        /// The per-drawing property store. Load reads its Default values, OK writes them, and
        /// SaveBranchOptions persists them. The Skip button replaces it with a fresh instance
        /// before reloading.
        /// </summary>
        DrawingProperties mDrawingProperties;
        /// <summary>
        /// Set from the constructor argument. When true, the constructor builds the step panel and
        /// Load applies _presets on top of the drawing values.
        /// </summary>
        private bool _guidedMode;
        /// <summary>
        /// Can be null. Every reader checks for null first, and a null value means the generic
        /// wording and no preset overrides.
        /// </summary>
        private BranchOptionsPresets _presets;
        /// <summary>
        /// The guided step panel and its controls exist only after SetupGuidedMode runs. Otherwise
        /// they stay null, which LayoutHardwareControls tests before moving the panel.
        /// </summary>
        private Panel _guidedInfoPanel;
        private Label _guidedInfoLabel;
        private Label _guidedStepLabel;
        private Button _skipWalkthroughButton;
        private Button _nextStepButton;
        private Button _prevStepButton;
        /// <summary>
        /// The current guided step, numbered from 1. The Next and Back handlers keep it within 1 to
        /// TOTAL_GUIDED_STEPS, and GetStepIndicatorText indexes its name array with it minus one.
        /// </summary>
        private int _guidedStep = 1;
        /// <summary>
        /// Must equal the number of names in GetStepIndicatorText's array. A larger value would
        /// index past the end of that array.
        /// </summary>
        private const int TOTAL_GUIDED_STEPS = 4;
        /// <summary>
        /// Whether the Max Panel Gap and Alignment Tolerance rows are shown. The link toggles it,
        /// and guided step 1 forces it on.
        /// </summary>
        private bool _advancedExpanded = false;
        private const int PANELS_COLLAPSED_HEIGHT = 160; // Panels groupbox height when Advanced is collapsed
        private const int PANELS_EXPANDED_HEIGHT = 219;  // Panels groupbox height when Advanced is expanded

        /// <summary>
        /// This control and the pattern-placement fields below it are not in the designer file.
        /// EnsurePatternPlacementControls creates them and adds them to hardwareGroupBox.
        /// </summary>
        private CheckBox patternPlacementCheckBox;
        private Label combinerEndOffsetLabel;
        private TextBox combinerEndOffsetTextBox;
        private Label combinerSidePreferenceLabel;
        private ComboBox combinerSidePreferenceComboBox;
        private Label inverterGridPitchLabel;
        private TextBox inverterGridPitchTextBox;
        private Label maxStringsPerCombinerLabel;
        private TextBox maxStringsPerCombinerTextBox;
        /// <summary>
        /// Created by EnsureNecEditionControls. Its item order matches NecEditionChoice, so the
        /// selected index converts through IndexOf and StorageAt.
        /// </summary>
        private Label necEditionLabel;
        private ComboBox necEditionComboBox;
        /// <summary>
        /// The NEC combo index as it was when loaded. OK writes the edition only when the current
        /// selection differs from it, so an unchanged choice leaves the drawing's stored value
        /// untouched.
        /// </summary>
        private int mLoadedNecEditionIndex;
        /// <summary>
        /// Raised while the preset combo is refilled or selected from code. The selection handler
        /// then returns at once instead of overwriting every field with a preset.
        /// </summary>
        private bool _suppressPresetChange;
        /// <summary>
        /// Created on the first call to UpdateTypeBSummaryLabel and reused after that.
        /// </summary>
        private Label typeBSummaryLabel;

        /// <summary>
        /// Each hint has its own ToolTip instance. The constructor attaches each one to a single
        /// control.
        /// </summary>
        private ToolTip mGroundToolTip = new ToolTip();
        private ToolTip mRoofToolTip = new ToolTip();
        private ToolTip mMaxGapToolTip = new ToolTip();
        private ToolTip mAlignmentToleranceToolTip = new ToolTip();

        private ToolTip mPanelGroupLayersComboBoxToolTip = new ToolTip();
        private ToolTip mPanelGroupNameHeightTextBoxToolTip = new ToolTip();
        private ToolTip mPanelGroupLineWidthTextBoxToolTip = new ToolTip();
        private ToolTip mPanelLayerContainsTextBoxToolTip = new ToolTip();

        private ToolTip mLayersComboBoxToolTip = new ToolTip();
        private ToolTip mStringWidthTextBoxToolTip = new ToolTip();
        private ToolTip mTextHeightTextBoxToolTip = new ToolTip();
        private ToolTip mTagColorTextBoxToolTip = new ToolTip();
        private ToolTip mTagColorSwatchToolTip = new ToolTip();
        private ToolTip mUseInverterColorToolTip = new ToolTip();
        /// <summary>
        /// Holds the hint for the code-created NEC combo. EnsureNecEditionControls attaches it.
        /// </summary>
        private ToolTip mNecEditionToolTip = new ToolTip();

        /// <summary>
        /// Initializes a new instance of the <see cref="BranchSettings"/> class.
        /// </summary>
        /// <param name="guidedMode">If true, shows the guided walkthrough mode with Skip option</param>
        /// <param name="presets">Optional presets to pre-populate fields (for guided mode)</param>
        public BranchSettings(bool guidedMode, BranchOptionsPresets presets)
        {
            // Capture the active document before building the UI; the dialog needs a drawing.
            mDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // This throws before any control is built, so the caller sees the exception instead of
            // a half-initialised dialog.
            if (mDoc == null)
            {
                throw new InvalidOperationException(
                    "BranchSettings requires an active drawing - open a DWG before opening this dialog.");
            }
            // The editor and database come from the same document, so all later reads and writes
            // target the drawing that was active when the dialog opened.
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            // InitializeComponent has to run before the two Ensure calls, because they add
            // controls to hardwareGroupBox, which it creates.
            InitializeComponent();

            // Controls that are created in code and attached to hardwareGroupBox.
            EnsurePatternPlacementControls();
            // Both Ensure methods run before the Load event fires. The Load handler reads
            // patternPlacementCheckBox and necEditionComboBox, which would still be null
            // otherwise.
            EnsureNecEditionControls();

            // Every default that the Load handler shows is read from this instance.
            mDrawingProperties = new DrawingProperties();

            _guidedMode = guidedMode;
            _presets = presets;

            // SetupGuidedMode runs here, before Load. On step 1 it already sets _advancedExpanded
            // to true, so the Advanced rows are open when Load calls UpdateAdvancedVisibility.
            if (_guidedMode)
            {
                SetupGuidedMode();
            }

            if (ObteVio.Properties.Settings.Default.TaggingInformation != null)
            {
                // This fills the tag combos and delimiter boxes before Load adds the combo items.
                // Setting the delimiter text raises TextChanged, which rebuilds the example tag
                // label.
                LoadExampleTag(ObteVio.Properties.Settings.Default.TaggingInformation);
            }

            mGroundToolTip.SetToolTip(this.mGroundRadioButton, "Rows of 'Ground Panels' are aligned with the longest Panel edge (eg Landscape orientation)");
            mRoofToolTip.SetToolTip(this.mRoofRadioButton, "Rows of 'Roof Panels' are aligned with the shortest Panel edge (eg Portrait orientation)");
            mMaxGapToolTip.SetToolTip(this.mMaxOffsetTextBox, "Maximum gap allowed between Panels to be included in same Panel Group");
            // The embedded "\n" splits this hint over two lines.
            mAlignmentToleranceToolTip.SetToolTip(this.mAlignmentToleranceTextBox, "Maximum allowable mis-alignment allowed between\nPanels to be considered in the same Row or Column");

            mPanelGroupLayersComboBoxToolTip.SetToolTip(this.mPanelGroupLayersComboBox, "AutoCAD Layer assigned to Panel Group Blocks");
            mPanelGroupNameHeightTextBoxToolTip.SetToolTip(this.mPanelGroupNameHeightTextBox, "Height of Panel Group Names");
            mPanelGroupLineWidthTextBoxToolTip.SetToolTip(this.mPaneGroupLineWidthTextBox, "Width of Panel Group Polyline Outline");

            mLayersComboBoxToolTip.SetToolTip(this.mLayersComboBox, "AutoCAD Layer assigned to Polyline Strings");
            mStringWidthTextBoxToolTip.SetToolTip(this.mStringWidthTextBox, "Width of Polyline Strings");
            mTextHeightTextBoxToolTip.SetToolTip(this.mTextHeightTextBox, "Height of String Tag Names");
            mTagColorTextBoxToolTip.SetToolTip(this.mTextHeightTextBox, "Color to use for unassigned string tags. Use Color Swatch to select.");

            // This is a provisional value. Load later runs SetLayerCombo on this combo, and that
            // sets SelectedIndex from the drawing's PanelGroupLayer, which replaces this text.
            mPanelGroupLayersComboBox.Text = ObteVio.Properties.Settings.Default.PanelGroupLayer;
        }

        /// <summary>
        /// Constructor without presets.
        /// </summary>
        public BranchSettings(bool demo = false)
            : this(demo, null)
        {
        }

        /// <summary>
        /// Setup the UI for guided onboarding mode with step-by-step instructions
        /// </summary>
        private void SetupGuidedMode()
        {
            // Calculate where to place the guided info panel (below the group boxes)
            int infoPanelTop = Math.Max(
                hardwareGroupBox.Location.Y + hardwareGroupBox.Height,
                Math.Max(groupBox3.Location.Y + groupBox3.Height,
                    Math.Max(groupBox1.Location.Y + groupBox1.Height,
                             groupBox2.Location.Y + groupBox2.Height))) + 10;

            // Adjust form size to accommodate info panel
            int infoPanelHeight = 95;
            // This holds the number of extra pixels needed, not a height. With the designer layout
            // the lowest group ends at 468+110=578, so infoPanelTop is 588. The growth is then
            // 588+95+45-611=117, and the form gets 117 pixels taller.
            int newFormHeight = infoPanelTop + infoPanelHeight + 45 - this.ClientSize.Height;
            // The form only grows here, never shrinks. LayoutHardwareControls later sets
            // ClientSize from the final control positions anyway.
            if (newFormHeight > 0)
            {
                this.Height += newFormHeight;
            }

            // Create the guided info panel
            _guidedInfoPanel = new Panel
            {
                Location = new Point(12, infoPanelTop),
                Size = new Size(this.ClientSize.Width - 24, infoPanelHeight),
                BackColor = Color.FromArgb(232, 245, 233),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Step indicator label
            _guidedStepLabel = new Label
            {
                Location = new Point(10, 8),
                Size = new Size(_guidedInfoPanel.Width - 20, 18),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(27, 94, 32),
                Text = GetStepIndicatorText()
            };
            // The step label spans the panel width minus a 10-pixel margin on each side, and the
            // explanation label below it does the same.
            _guidedInfoPanel.Controls.Add(_guidedStepLabel);

            // Explanation text label
            _guidedInfoLabel = new Label
            {
                Location = new Point(10, 28),
                Size = new Size(_guidedInfoPanel.Width - 20, 36),
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(27, 94, 32),
                Text = GetGuidedStepExplanation()
            };
            // The explanation label is 36 pixels tall, which leaves room for about two lines of
            // the longer step texts at this font.
            _guidedInfoPanel.Controls.Add(_guidedInfoLabel);

            // Previous step button
            _prevStepButton = new Button
            {
                Text = "< Back",
                Location = new Point(10, 68),
                Size = new Size(70, 23),
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            // Back starts disabled because the walkthrough opens on step 1.
            // UpdateGuidedStepHighlight re-enables it from step 2 onward.
            _prevStepButton.Click += PrevStepButton_Click;
            _guidedInfoPanel.Controls.Add(_prevStepButton);

            // Next step button
            _nextStepButton = new Button
            {
                Text = "Next >",
                Location = new Point(85, 68),
                Size = new Size(70, 23),
                FlatStyle = FlatStyle.Flat,
                BackColor = ZalvaBex.GreenOnLight,
                ForeColor = Color.White
            };
            // A zero border with the filled green back color makes Next the emphasised button.
            _nextStepButton.FlatAppearance.BorderSize = 0;
            _nextStepButton.Click += NextStepButton_Click;
            _guidedInfoPanel.Controls.Add(_nextStepButton);

            // Skip button on right side
            _skipWalkthroughButton = new Button
            {
                Text = "Use Defaults",
                Location = new Point(_guidedInfoPanel.Width - 160, 68),
                Size = new Size(145, 23),
                FlatStyle = FlatStyle.Flat
            };
            // The "Use Defaults" button reapplies demo presets when a demo is running, then
            // advances the step like Next.
            _skipWalkthroughButton.Click += SkipWalkthroughButton_Click;
            _guidedInfoPanel.Controls.Add(_skipWalkthroughButton);

            // The panel is added after InitializeComponent's controls. LayoutHardwareControls
            // places it below the Strings group whenever it is not null.
            this.Controls.Add(_guidedInfoPanel);

            // Reposition OK and Cancel buttons below the info panel
            int buttonTop = infoPanelTop + infoPanelHeight + 10;
            // OK and Cancel keep their X positions and move below the info panel.
            // LayoutHardwareControls recomputes this Y once Load runs.
            mOkButton.Location = new Point(mOkButton.Location.X, buttonTop);
            mCancelButton.Location = new Point(mCancelButton.Location.X, buttonTop);

            // Highlight the first step
            UpdateGuidedStepHighlight();
        }

        /// <summary>
        /// Get the step indicator text showing current position
        /// </summary>
        private string GetStepIndicatorText()
        {
            // The names line up with the steps: Panels is groupBox1, Hardware is hardwareGroupBox,
            // Strings is groupBox2, and Panel Groups is groupBox3.
            string[] stepNames = { "Panels", "Hardware", "Strings", "Panel Groups" };
            // For example, with _guidedStep at 2 this returns "Step 2 of 4: Hardware".
            return $"Step {_guidedStep} of {TOTAL_GUIDED_STEPS}: {stepNames[_guidedStep - 1]}";
        }

        /// <summary>
        /// Get the explanation text for the current guided step
        /// </summary>
        private string GetGuidedStepExplanation()
        {
            // Each case returns the text for one step. Steps 1 and 2 vary with the presets, and
            // steps 3 and 4 are fixed.
            switch (_guidedStep)
            {
                case 1:
                    // Step 1 has three wordings: rooftop presets, ground presets, and no presets
                    // (_presets is null).
                    bool isRoof = _presets != null && _presets.IsRooftop;
                    if (isRoof)
                        return "'Roof (Landscape)' is selected for rooftop panels. Layer filters which objects are considered panels. The auto-tuner optimizes panel grouping automatically. Advanced settings (Max Panel Gap, Alignment Tolerance) are available if needed.";
                    else if (_presets != null && !_presets.IsRooftop)
                        return "'Ground (Portrait)' is selected. 'Extract Panels from Blocks' is enabled since ground mount panels are often inside racking blocks. Layer filters panel detection. Advanced settings are available for fine-tuning.";
                    else
                        return "Select installation type, set the panel Layer, and 'Extract Panels from Blocks' if panels are inside block definitions. Advanced settings (Max Panel Gap, Alignment Tolerance) are available for fine-tuning.";
                case 2:
                    // The combiner box hint is shown only for ground presets. Rooftop presets and
                    // null presets both get the plain MPPT wording.
                    if (_presets != null && !_presets.IsRooftop)
                        return "Select your inverter and module from the database to auto-populate specs. Set String Length for panels per string. Enable 'Use Combiner Boxes' for ground mount systems - choose CB size and strings per CB.";
                    else
                        return "Select your inverter and module from the database to auto-populate MPPT count and strings per MPPT. Set String Length for panels per string.";
                case 3:
                    return "Strings connect panels in series. Configure the layer, line width, and tag format for string labels.";
                case 4:
                    return "Panel Groups organize your panels. The layer, name height, and line width control how groups appear in your drawing.";
                default:
                    break;
            }
            // A step outside 1 to 4 gives an empty explanation.
            return "";
        }

        /// <summary>
        /// Update visual highlighting for the current step
        /// </summary>
        private void UpdateGuidedStepHighlight()
        {
            // Reset all group box colors
            groupBox1.ForeColor = SystemColors.ControlText;
            // Every group is reset to the default text color first, so only the current step's
            // group stays green.
            groupBox3.ForeColor = SystemColors.ControlText;
            groupBox2.ForeColor = SystemColors.ControlText;
            hardwareGroupBox.ForeColor = SystemColors.ControlText;

            // Highlight current step
            var brandGreen = ZalvaBex.GreenOnLight;
            switch (_guidedStep)
            {
                case 1:
                    // Step 1 highlights the Panels group and opens the Advanced rows, so the gap
                    // and tolerance fields the explanation mentions are visible.
                    groupBox1.ForeColor = brandGreen;
                    // The check means UpdateAdvancedVisibility runs only when the rows were
                    // collapsed. Returning to step 1 reopens them if the user had closed them.
                    if (!_advancedExpanded)
                    {
                        _advancedExpanded = true;
                        UpdateAdvancedVisibility();
                    }
                    break;
                case 2:
                    hardwareGroupBox.ForeColor = brandGreen;
                    break;
                case 3:
                    groupBox2.ForeColor = brandGreen;
                    break;
                case 4:
                    groupBox3.ForeColor = brandGreen;
                    break;
            }

            // Update button states
            _prevStepButton.Enabled = (_guidedStep > 1);

            // Update button text on last step
            if (_guidedStep >= TOTAL_GUIDED_STEPS)
            {
                // On the last step Next reads "Done", matching NextStepButton_Click, which treats
                // a click at that step as OK.
                _nextStepButton.Text = "Done";
            }
            else
            {
                _nextStepButton.Text = "Next >";
            }

            // Update step indicator and explanation text
            _guidedStepLabel.Text = GetStepIndicatorText();
            // The indicator and the explanation are both rebuilt from _guidedStep, so they always
            // match the highlighted group.
            _guidedInfoLabel.Text = GetGuidedStepExplanation();
        }

        /// <summary>
        /// Handle Next button click - advance to next step or finish
        /// </summary>
        private void NextStepButton_Click(object sender, EventArgs e)
        {
            // At the last step this goes through the OK handler. Invalid input there shows a
            // warning and returns, so the dialog stays open on "Done".
            if (_guidedStep >= TOTAL_GUIDED_STEPS)
            {
                // Last step - save and close like OK button
                mOkButton_Click(sender, e);
            }
            else
            {
                // The step is only incremented below the last step, so _guidedStep never exceeds
                // TOTAL_GUIDED_STEPS.
                _guidedStep++;
                UpdateGuidedStepHighlight();
            }
        }

        /// <summary>
        /// Handle Previous button click - go back one step
        /// </summary>
        private void PrevStepButton_Click(object sender, EventArgs e)
        {
            // This guard keeps the step at 1 or higher, although the disabled Back button already
            // blocks clicks on step 1.
            if (_guidedStep > 1)
            {
                _guidedStep--;
                UpdateGuidedStepHighlight();
            }
        }
        /// <summary>
        /// Handle Skip button click - re-apply demo presets if a demo is running, then advance
        /// </summary>
        private void SkipWalkthroughButton_Click(object sender, EventArgs e)
        {
            // Check if we're in demo mode and have stored preset data
            var demoController = DemoController.Instance;
            // Both the controller instance and its state can be null. Either one means no demo is
            // running, and the preset block is skipped.
            if (demoController != null && demoController.CurrentState != null)
            {
                // Get and re-apply the preset for the current track
                var presetApplicator = DemoPresets.GetPresetApplicator(demoController.CurrentState.Track);
                // GetPresetApplicator may return null for a track. In that case nothing is
                // reapplied and the fields keep their values.
                if (presetApplicator != null)
                {
                    // The applicator runs first, then a fresh DrawingProperties is created and the
                    // Load handler is rerun. This lets the controls show the values the applicator
                    // just set.
                    presetApplicator();
                    // Reload the drawing properties with reset values
                    mDrawingProperties = new DrawingProperties();
                    // Refresh the UI with demo preset values
                    BranchSettings_Load(sender, e);
                }
            }
            
            // Finish on the last step, otherwise advance
            if (_guidedStep >= TOTAL_GUIDED_STEPS)
            {
                // At the last step Skip behaves like Done and goes through the OK handler's
                // validation and save.
                mOkButton_Click(sender, e);
            }
            else
            {
                // Below the last step, Skip moves on one step after any demo reset.
                _guidedStep++;
                UpdateGuidedStepHighlight();
            }
        }
        /// <summary>
        /// Apply preset values to input controls
        /// </summary>
        private void ApplyPresets()
        {
            // Without presets there is nothing to apply, and the drawing values Load has just set
            // stay as they are.
            if (_presets == null)
                return;

            // Both radio buttons are set explicitly, so exactly one is checked whatever their
            // previous state.
            mRoofRadioButton.Checked = _presets.IsRooftop;
            mGroundRadioButton.Checked = !_presets.IsRooftop;

            // Installation design fields (showByDefault)
            mMaxOffsetTextBox.Text = _presets.MaxPanelGap;
            // Preset values are strings and go straight into the boxes without Converter
            // formatting. The OK handler parses them like typed input.
            mAlignmentToleranceTextBox.Text = _presets.AlignmentTolerance;
            mRackPolylineExtractCheckBox.Checked = _presets.ExtractFromBlocks;

            // Panel Groups section
            mPanelGroupLayersComboBox.Text = _presets.PanelGroupLayer;
            // The panel group and string fields are overwritten too, so guided presets cover every
            // section the walkthrough steps through.
            mPanelGroupNameHeightTextBox.Text = _presets.PanelGroupNameHeight;
            mPaneGroupLineWidthTextBox.Text = _presets.PanelGroupLineWidth;

            // Strings section
            mLayersComboBox.Text = _presets.StringLayer;
            // The string layer goes into the editable combo's Text, so it can be a name that is
            // not in the drawing's layer list. OK validates it with ValidateSymbolName.
            mStringWidthTextBox.Text = _presets.StringWidth;
            mTextHeightTextBox.Text = _presets.TagHeight;
        }

        /// <summary>
        /// Initial form state: installation radios, string/panel-group defaults from
        /// DrawingProperties, layer combos populated from the drawing's layer table,
        /// and the hardware, tagging and SolarEdge controls.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        public void BranchSettings_Load(object sender, EventArgs e)
        {
            // Only an exact match with AppConstants.Roof selects Roof. Any other stored value,
            // including an unset one, shows Ground.
            if (mDrawingProperties.Default.InstallationDesign == AppConstants.Roof)
            {


                mGroundRadioButton.Checked = false;
                mRoofRadioButton.Checked = true;
            }
            else
            {

                mGroundRadioButton.Checked = true;
                mRoofRadioButton.Checked = false;
            }

            // The stored distances are shown through Converter.DistanceToString in the current
            // unit format. OK parses them back with StringToDistance in the same format.
            mMaxOffsetTextBox.Text = Converter.DistanceToString(mDrawingProperties.Default.BranchMaxOffset, DistanceUnitFormat.Current, -1);
            mAlignmentToleranceTextBox.Text = Converter.DistanceToString(mDrawingProperties.Default.AlignmentTolerance, DistanceUnitFormat.Current, -1);

            // ListLayers must run before any SetLayerCombo call, because it builds mLayerNames.
            // The string and panel-group layers are added to the list even when the drawing lacks
            // them.
            ListLayers(new List<string> { mDrawingProperties.Default.StringLayer, mDrawingProperties.Default.PanelGroupLayer });

            // Rack-block extraction is a per-drawing flag. OK writes it back to DrawingProperties
            // only.
            mRackPolylineExtractCheckBox.Checked = mDrawingProperties.Default.ExtractPanelsFromRackBlocks;

            // The panel-group combo gets the full layer list and selects the drawing's
            // PanelGroupLayer. If that is absent it selects the current layer, and failing that
            // the first entry.
            SetLayerCombo(mPanelGroupLayersComboBox, mDrawingProperties.Default.PanelGroupLayer);

            mPanelGroupNameHeightTextBox.Text = Converter.DistanceToString(mDrawingProperties.Default.PanelGroupLabelHeight, DistanceUnitFormat.Current, -1);
            mPaneGroupLineWidthTextBox.Text = Converter.DistanceToString(mDrawingProperties.Default.PanelGroupOutlineWidth, DistanceUnitFormat.Current, -1);

            // The panel layer comes from user-level Settings.ModuleLayer, not from
            // DrawingProperties. OK saves it only to Settings.
            SetLayerCombo(cboPanelLayer, ObteVio.Properties.Settings.Default.ModuleLayer);

            SetLayerCombo(mLayersComboBox, mDrawingProperties.Default.StringLayer);

            // String width and tag height are formatted the same way as the distances above, and
            // OK requires both to be greater than zero.
            mStringWidthTextBox.Text = Converter.DistanceToString(mDrawingProperties.Default.StringWidth, DistanceUnitFormat.Current, -1);

            mTextHeightTextBox.Text = Converter.DistanceToString(mDrawingProperties.Default.TagHeight, DistanceUnitFormat.Current, -1);

            // Apply guided mode presets after basic initialization
            if (_guidedMode && _presets != null)
            {
                // Presets are applied after the drawing values, so in guided mode they take
                // precedence for every field ApplyPresets sets.
                ApplyPresets();
            }

            // The color is resolved from its stored description and kept in the public mColor
            // field. No control in this dialog shows it.
            mColor = AcadCommandBase.GetColorFromDescription(mDrawingProperties.Default.TagColor);

            // Only the exact string "AlongSegment" selects Along Segment. Anything else, including
            // an empty setting, selects End of Segment, the same rule ApplyProjectPreset uses.
            if (ObteVio.Properties.Settings.Default.LabelPlacement == "AlongSegment")
            {
                labelTypeAlongSegmentRadioButton.Checked = true;
                labelTypeEndOfSegmentRadioButton.Checked = false;
            }
            else
            {
                labelTypeEndOfSegmentRadioButton.Checked = true;
                labelTypeAlongSegmentRadioButton.Checked = false;
            }

            // All three slots offer the same three choices. These are the exact strings
            // changeExampleTag and validateTagging compare.
            string[] initialItems = { "Inv. #", "String #", "MPPT #" };

            stringTag1_comboBox.Items.AddRange(initialItems);
            stringTag2_comboBox.Items.AddRange(initialItems);
            stringTag3_comboBox.Items.AddRange(initialItems);

            // The dialog is centered on its parent after the basic fields are filled, before the
            // hardware section resizes it.
            this.CenterToParent();

            // Load values from Settings (these override drawing properties for string design)
            stringLengthTextBox.Text = ObteVio.Properties.Settings.Default.NumPanelsInSequence.ToString();
            // MPPT count and strings per MPPT start from Settings. OnInverterChanged replaces them
            // below when the selected inverter is found in the database.
            numMpptTextBox.Text = ObteVio.Properties.Settings.Default.NumMppt.ToString();
            stringPerMpptTextBox.Text = ObteVio.Properties.Settings.Default.StringsPerMppt.ToString();
            // The combiner size and strings-per-box values come from Settings whether or not
            // combiner boxes are on. ToggleCombinerBox only controls whether they are visible.
            cbSizeComboBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxSize.ToString();
            cbStringsTextBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxConnections.ToString();
            combinerBoxCheckBox.Checked = ObteVio.Properties.Settings.Default.UseCombinerBox;
            // When combiner boxes are on, ToggleCombinerBox later forces this box checked and
            // hides it.
            useL2CheckBox.Checked = ObteVio.Properties.Settings.Default.UseL2Collectors;
            l1PerL2TextBox.Text = ObteVio.Properties.Settings.Default.L1CollectorsPerL2.ToString();
            l2NumMpptTextBox.Text = ObteVio.Properties.Settings.Default.L2NumMppt.ToString();
            l2StringsPerMpptTextBox.Text = ObteVio.Properties.Settings.Default.L2StringsPerMppt.ToString();
            patternPlacementCheckBox.Checked = ObteVio.Properties.Settings.Default.UsePatternPlacement;
            // Invariant formatting keeps the decimal point stable. OK parses these with
            // TryParseDoubleSetting, which accepts either current-culture or invariant text.
            combinerEndOffsetTextBox.Text = ObteVio.Properties.Settings.Default.CombinerEndOffsetM.ToString(CultureInfo.InvariantCulture);
            // A blank stored side preference is shown as "Auto", the first item in the side combo.
            combinerSidePreferenceComboBox.Text = string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.CombinerSidePreference) ? "Auto" : ObteVio.Properties.Settings.Default.CombinerSidePreference;
            inverterGridPitchTextBox.Text = ObteVio.Properties.Settings.Default.InverterGridPitchM.ToString(CultureInfo.InvariantCulture);
            maxStringsPerCombinerTextBox.Text = ObteVio.Properties.Settings.Default.MaxStringsPerCombiner.ToString(CultureInfo.InvariantCulture);
            solarEdgeContinuousCheckBox.Checked = ObteVio.Properties.Settings.Default.SolarEdgeContinuousNumbering;
            solarEdgeMatchColorsCheckBox.Checked = ObteVio.Properties.Settings.Default.SolarEdgeMatchPdfColors;

            // NEC edition picker - loads from the drawing properties
            necEditionComboBox.SelectedIndex = ObteVio.Engineering.NecEditionChoice.IndexOf(mDrawingProperties.Default.NecEdition);
            // This snapshot lets OK tell a user change from the loaded value. The String Sizer
            // button also refreshes it.
            mLoadedNecEditionIndex = necEditionComboBox.SelectedIndex;

            useOptimizersCheckBox.Checked = ObteVio.Properties.Settings.Default.UseOptimizers;
            // A null ratio setting falls back to "1:1", one of the two fixed items in this
            // drop-down list.
            cboOptimizerRatio.Text = ObteVio.Properties.Settings.Default.OptimizerRatio ?? "1:1";
            // This also imports the saved optimizer block from the template DWG when the drawing
            // lacks it, so that the saved name can be selected.
            ListOptimizerBlocks();

            // The toggles run in this order, and ToggleCombinerBox, which runs last, calls
            // LayoutHardwareControls to stack the rows for the visibility just set.
            ToggleOptimizerFields(useOptimizersCheckBox.Checked);
            TogglePatternPlacementFields(patternPlacementCheckBox.Checked);
            ToggleCombinerBox(combinerBoxCheckBox.Checked);

            // If the inverter or module lookup throws, the combos stay empty but still accept
            // typed names, and loading carries on.
            try
            {
                cboInverter.Items.AddRange(DBUtils.GetAllInverterNames().ToArray());
                cboModule.Items.AddRange(DBUtils.GetAllModuleNames().ToArray());
            }
            catch { }

            // With combiner boxes on, the main combo stands for the central inverter, so it shows
            // L2InverterSelection. This mirrors OK, which saves cboInverter to L2InverterSelection
            // in that mode.
            if (combinerBoxCheckBox.Checked)
            {
                cboInverter.Text = ObteVio.Properties.Settings.Default.L2InverterSelection ?? "";
            }
            else
            {
                cboInverter.Text = ObteVio.Properties.Settings.Default.InverterSelection ?? "";
            }
            // A null module setting becomes an empty string, so the combo is blank rather than
            // failing.
            cboModule.Text = ObteVio.Properties.Settings.Default.ModuleSelection ?? "";
            // These calls fill the MPPT fields from the inverter record, set the Edit buttons'
            // enabled state, and build the spec summary line.
            OnInverterChanged();
            OnModuleChanged();

            // The central inverter combo is filled from the same lookup in a separate try, so a
            // failure here does not affect the main combos.
            try
            {
                cboL2Inverter.Items.AddRange(DBUtils.GetAllInverterNames().ToArray());
            }
            catch { }

            cboL2Inverter.Text = ObteVio.Properties.Settings.Default.L2InverterSelection ?? "";
            // If the stored central inverter is found, its MPPT and inputs-per-MPPT values go into
            // the L2 fields and those fields become read-only.
            OnL2InverterChanged();

            // The Type B summary is created and shown or hidden from the suggested-inverter
            // settings.
            UpdateTypeBSummaryLabel();
            // The preset combo is rebuilt with "(Current Settings)" selected and Delete disabled,
            // under suppression so no preset is applied during load.
            PopulatePresetCombo();

            // This applies _advancedExpanded. In guided mode step 1 has already set it to true.
            UpdateAdvancedVisibility();

            // The links are placed from the OK button's Y, which LayoutHardwareControls has
            // already moved, so they line up with the final button row.
            int linkY = mOkButton.Location.Y + 5;
            var wizardLink = new LinkLabel
            {
                Text = "Setup Wizard",
                Location = new Point(15, linkY),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                LinkColor = Color.FromArgb(120, 120, 120),
                ActiveLinkColor = ZalvaBex.GreenOnLight,
                TabStop = false
            };
            // The wizard opens as a modal AutoCAD dialog on top of this one, which stays open
            // underneath.
            wizardLink.LinkClicked += (s2, e2) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(new SetupWizardForm());
            };
            Controls.Add(wizardLink);

            var demoLink = new LinkLabel
            {
                Text = "Launch Demo",
                Location = new Point(105, linkY),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                LinkColor = Color.FromArgb(120, 120, 120),
                ActiveLinkColor = ZalvaBex.GreenOnLight,
                TabStop = false
            };
            // The dialog closes with Cancel before the DEMO command is queued, so nothing from it
            // is saved. The trailing space in "DEMO " ends the command input.
            demoLink.LinkClicked += (s2, e2) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
                mDoc.SendStringToExecute("DEMO ", true, false, false);
            };
            Controls.Add(demoLink);
        }

        /// <summary>
        /// Lists the layers.
        /// </summary>
        /// <param name="defaultLayers">Layer names that are always offered.</param>
        /// Collects visible (not frozen, not off) layer names from the drawing's layer
        /// table and merges them with the supplied defaults. Also captures the
        /// current layer name.
        private void ListLayers(List<string> defaultLayers)
        {
            // The list is rebuilt on each call, so names from an earlier call do not carry over.
            mLayerNames = new List<string>();
            // An open-close transaction is used only for reading here and is not committed.
            using (var tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                var lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                // Every layer table record is visited, including ones that are frozen or turned
                // off.
                foreach (ObjectId curLayerId in lt)
                {
                    LayerTableRecord layer = tr.GetObject(curLayerId, OpenMode.ForRead) as LayerTableRecord;
                    foreach (string name in defaultLayers)
                    {
                        if (layer.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            break;
                        }
                    }
                    // Frozen layers and layers that are off are left out of the list. A default
                    // layer in that state is added back by the loop below.
                    if (!layer.IsFrozen && !layer.IsOff)
                    {
                        mLayerNames.Add(layer.Name);
                    }
                }
                // The current layer is read even if it is hidden, because SetLayerCombo falls back
                // to this name.
                LayerTableRecord clayer = tr.GetObject(mDb.Clayer, OpenMode.ForRead) as LayerTableRecord;
                mClayer = clayer.Name;
            }

            // Default names the drawing lacks are appended. With defaults "Strings" and "Groups"
            // and a drawing holding only "strings", "Groups" is added, and "Strings" is not
            // because the match ignores case.
            foreach (string s in defaultLayers)
            {
                bool found = false;
                foreach (string ls in mLayerNames)
                {
                    if (ls.Equals(s, StringComparison.CurrentCultureIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    mLayerNames.Add(s);
                }
            }

            // The merged list is sorted with the default string comparer, so every combo filled
            // from it shows the same order.
            mLayerNames.Sort();
        }

        /// <summary>
        /// Sets the layer combo.
        /// </summary>
        /// <param name="cb">The cb.</param>
        /// <param name="defaultLayer">The default layer.</param>
        /// Adds all known layer names into the combo and selects the one matching
        /// defaultLayer, falling back to the current layer, then to the first item.
        private void SetLayerCombo(ComboBox cb, string defaultLayer)
        {
            int index;
            // Items are appended without clearing, so each combo should be filled only once per
            // load.
            foreach (string layer in mLayerNames)
            {
                cb.Items.Add(layer);
            }

            // FindStringExact ignores case. It returns -1 when no item matches, which starts the
            // fallback chain below.
            index = cb.FindStringExact(defaultLayer);

            if (index < 0)
            {
                //Take the current layer
                index = cb.FindStringExact(mClayer);
            }
            // If neither the requested layer nor the current layer is listed, the first sorted
            // name is selected.
            if (index < 0)
            {
                index = 0;
            }
            cb.SelectedIndex = index;
        }

        /// <summary>
        /// Handles the Click event of the mOkButton control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        /// Validates user input, persists dialog state to Settings and DrawingProperties,
        /// then closes. Bad input shows a message box and keeps the dialog open.
        private void mOkButton_Click(object sender, EventArgs e)
        {
            // Each starting value is overwritten by the parse or abandoned by the return in the
            // catch, so it is never saved.
            double branchMaxOffset = 30;

            // Both a parse exception and the explicit throw for values of zero or less land in the
            // catch. The catch shows a warning and returns, leaving the dialog open.
            try
            {
                branchMaxOffset = Converter.StringToDistance(mMaxOffsetTextBox.Text.Trim(), DistanceUnitFormat.Current);

                if (branchMaxOffset <= 0)
                {
                    throw new System.Exception("Invalid");
                }
            }
            catch
            {
                MessageBox.Show("Invalid Max Panel Gap: \"" + mMaxOffsetTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double alignmentTolerance = 5;

            try
            {
                // Alignment tolerance follows the same rule as the gap: it must parse in the
                // current unit format and be greater than zero.
                alignmentTolerance = Converter.StringToDistance(mAlignmentToleranceTextBox.Text.Trim(), DistanceUnitFormat.Current);

                if (alignmentTolerance <= 0)
                {
                    throw new System.Exception("Invalid");
                }
            }
            catch
            {
                MessageBox.Show("Invalid Alignment Tolerance: \"" + mAlignmentToleranceTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // This changes only the in-memory DrawingProperties. A later validation failure
            // returns before SaveBranchOptions, so nothing reaches storage.
            mDrawingProperties.Default.ExtractPanelsFromRackBlocks = mRackPolylineExtractCheckBox.Checked;

            string panelGroupLayerName = mPanelGroupLayersComboBox.Text.Trim();

            try
            {
                // ValidateSymbolName throws for names AutoCAD would reject as a layer name, and
                // the false argument does not allow a vertical bar. The catch turns the throw into
                // a warning.
                SymbolUtilityServices.ValidateSymbolName(panelGroupLayerName, false);
            }
            catch
            {
                MessageBox.Show("Invalid Layer Name: \"" + panelGroupLayerName + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double panelGroupLabelHeight = 50;
            try
            {
                // Panel group name height must be a positive distance.
                panelGroupLabelHeight = Converter.StringToDistance(mPanelGroupNameHeightTextBox.Text.Trim(), DistanceUnitFormat.Current);

                if (panelGroupLabelHeight <= 0)
                {
                    throw new System.Exception("Invalid");
                }
            }
            catch
            {
                MessageBox.Show("Invalid Gap Distance: \"" + mPanelGroupNameHeightTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double panelGroupLineWidth = 0;
            try
            {
                // Panel group line width must be positive, so a zero-width outline is rejected.
                panelGroupLineWidth = Converter.StringToDistance(mPaneGroupLineWidthTextBox.Text.Trim(), DistanceUnitFormat.Current);

                if (panelGroupLineWidth <= 0)
                {
                    throw new System.Exception("Invalid");
                }
            }
            catch
            {
                MessageBox.Show("Invalid Panel Group Line Width: \"" + mPaneGroupLineWidthTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string layerName = mLayersComboBox.Text.Trim();

            try
            {
                // The string layer name goes through the same symbol-name check as the panel group
                // layer.
                SymbolUtilityServices.ValidateSymbolName(layerName, false);
            }
            catch
            {
                MessageBox.Show("Invalid Layer Name: \"" + layerName + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double stringWidth = 0;
            try
            {
                // String width must be a positive distance.
                stringWidth = Converter.StringToDistance(mStringWidthTextBox.Text.Trim(), DistanceUnitFormat.Current);

                if (stringWidth <= 0)
                {
                    throw new System.Exception("Invalid");
                }
            }
            catch
            {
                MessageBox.Show("Invalid String Width: \"" + mStringWidthTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            double textHeight = 0;
            try
            {
                // Tag height must be a positive distance. It is the last of the blocking checks
                // before values are written.
                textHeight = Converter.StringToDistance(mTextHeightTextBox.Text.Trim(), DistanceUnitFormat.Current);

                if (textHeight <= 0)
                {
                    throw new System.Exception("Invalid");
                }
            }
            catch
            {
                MessageBox.Show("Invalid Tag Height: \"" + mTextHeightTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // From here on each value goes both to user-level Settings, as the default for new
            // drawings, and to this drawing's properties.
            Settings.Default.BranchMaxOffset = branchMaxOffset;
            mDrawingProperties.Default.BranchMaxOffset = branchMaxOffset;

            Settings.Default.AlignmentTolerance = alignmentTolerance;
            mDrawingProperties.Default.AlignmentTolerance = alignmentTolerance;

            // The radio state is mapped to AppConstants.Ground when Ground is checked and to
            // AppConstants.Roof otherwise.
            Settings.Default.InstallationDesign = mGroundRadioButton.Checked ? AppConstants.Ground : AppConstants.Roof;
            mDrawingProperties.Default.InstallationDesign = mGroundRadioButton.Checked ? AppConstants.Ground : AppConstants.Roof;

            Settings.Default.PanelGroupLayer = panelGroupLayerName;
            mDrawingProperties.Default.PanelGroupLayer = panelGroupLayerName;

            Settings.Default.PanelGroupLabelHeight = panelGroupLabelHeight;
            mDrawingProperties.Default.PanelGroupLabelHeight = panelGroupLabelHeight;

            Settings.Default.PanelGroupOutlineWidth = panelGroupLineWidth;
            mDrawingProperties.Default.PanelGroupOutlineWidth = panelGroupLineWidth;

            // The panel layer is written only to Settings, matching the Load handler, which reads
            // it only from Settings.
            Settings.Default.ModuleLayer = cboPanelLayer.Text.Trim();

            Settings.Default.StringLayer = layerName;
            mDrawingProperties.Default.StringLayer = layerName;

            Settings.Default.StringWidth = stringWidth;
            mDrawingProperties.Default.StringWidth = stringWidth;

            Settings.Default.TagHeight = textHeight;
            mDrawingProperties.Default.TagHeight = textHeight;

            int valNumMppt;
            // Text that does not parse leaves the earlier Settings value unchanged.
            if (int.TryParse(numMpptTextBox.Text, out valNumMppt))
            {
                Settings.Default.NumMppt = valNumMppt;
            }

            int valStringsPerMppt;
            if (int.TryParse(stringPerMpptTextBox.Text, out valStringsPerMppt))
            {
                Settings.Default.StringsPerMppt = valStringsPerMppt;
            }

            // Optimizer use, ratio and block name are saved even when the optimizer rows are
            // hidden.
            Settings.Default.UseOptimizers = useOptimizersCheckBox.Checked;
            Settings.Default.OptimizerRatio = cboOptimizerRatio.Text;
            string optimizerBlockName = cboOptimizerBlock.Text;
            Settings.Default.OptimizerBlock = optimizerBlockName;

            // A named block is also written to the template DWG, so ListOptimizerBlocks can import
            // it into other drawings.
            if (!string.IsNullOrEmpty(optimizerBlockName))
            {
                SaveOptimizerBlockToTemplate(optimizerBlockName);
            }

            // Any placement other than Along Segment is stored as "EndOfSegment".
            Settings.Default.LabelPlacement = labelTypeAlongSegmentRadioButton.Checked ? "AlongSegment" : "EndOfSegment";

            // Invalid tagging does not stop OK. The earlier TaggingInformation stays in Settings,
            // and the rest of the options are still saved.
            if (validateTagging())
            {
                var ti = new TaggingInformation(stringTag1_comboBox.Text, stringTag2_comboBox.Text, stringTag3_comboBox.Text,
                stringTagDelim1_textBox.Text, stringTagDelim2_textBox.Text);

                ObteVio.Properties.Settings.Default.TaggingInformation = ti;
            }

            // Combiner size and strings per box are saved only while combiner boxes are on. Text
            // that does not parse keeps the previous value.
            if (combinerBoxCheckBox.Checked)
            {
                int valCbSize;
                if (int.TryParse(cbSizeComboBox.Text, out valCbSize))
                {
                    ObteVio.Properties.Settings.Default.CombinerBoxSize = valCbSize;
                }

                int valCbStrings;
                if (int.TryParse(cbStringsTextBox.Text, out valCbStrings))
                {
                    ObteVio.Properties.Settings.Default.CombinerBoxConnections = valCbStrings;
                }
            }

            Settings.Default.UseCombinerBox = combinerBoxCheckBox.Checked;
            Settings.Default.UseL2Collectors = useL2CheckBox.Checked;

            int valL1PerL2;
            // CB's per Inverter is saved whenever it parses, whether or not the field is visible.
            if (int.TryParse(l1PerL2TextBox.Text, out valL1PerL2))
            {
                Settings.Default.L1CollectorsPerL2 = valL1PerL2;
            }
            double parsedCombinerEndOffset;
            // The pattern-placement fields are checked even when they are hidden. A bad hidden
            // value still blocks OK with this warning.
            if (!TryParseDoubleSetting(combinerEndOffsetTextBox.Text, true, out parsedCombinerEndOffset))
            {
                MessageBox.Show("Invalid combiner end offset: \"" + combinerEndOffsetTextBox.Text + "\"",
                    "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Zero is allowed for the offset and the grid pitch, because allowZero is true.
            // Negative values or text that does not parse are rejected.
            double parsedInverterGridPitch;
            if (!TryParseDoubleSetting(inverterGridPitchTextBox.Text, true, out parsedInverterGridPitch))
            {
                MessageBox.Show("Invalid inverter grid pitch: \"" + inverterGridPitchTextBox.Text + "\"",
                    "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int parsedMaxStringsPerCombiner;
            // The combiner maximum must be a whole number of at least 1.
            if (!int.TryParse(maxStringsPerCombinerTextBox.Text, out parsedMaxStringsPerCombiner) || parsedMaxStringsPerCombiner <= 0)
            {
                MessageBox.Show("Invalid max strings per combiner: \"" + maxStringsPerCombinerTextBox.Text + "\"",
                    "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Settings.Default.UsePatternPlacement = patternPlacementCheckBox.Checked;
            Settings.Default.CombinerEndOffsetM = parsedCombinerEndOffset;
            // A blank side preference is stored as "Auto", the same default Load shows.
            Settings.Default.CombinerSidePreference = String.IsNullOrWhiteSpace(combinerSidePreferenceComboBox.Text) ? "Auto" : combinerSidePreferenceComboBox.Text;
            Settings.Default.InverterGridPitchM = parsedInverterGridPitch;
            Settings.Default.MaxStringsPerCombiner = parsedMaxStringsPerCombiner;

            // With combiner boxes on, the main inverter row holds the central inverter, so its
            // name and MPPT fields go to the L2 settings. Otherwise the separate central inverter
            // row supplies them.
            if (combinerBoxCheckBox.Checked)
            {
                Settings.Default.L2InverterSelection = cboInverter.Text;

                int valCbMppt;
                if (int.TryParse(numMpptTextBox.Text, out valCbMppt))
                {
                    Settings.Default.L2NumMppt = valCbMppt;
                }

                int valCbStrings;
                if (int.TryParse(stringPerMpptTextBox.Text, out valCbStrings))
                {
                    Settings.Default.L2StringsPerMppt = valCbStrings;
                }
            }
            else
            {
                Settings.Default.L2InverterSelection = cboL2Inverter.Text;

                int valL2Mppt;
                if (int.TryParse(l2NumMpptTextBox.Text, out valL2Mppt))
                {
                    Settings.Default.L2NumMppt = valL2Mppt;
                }

                int valL2Strings;
                if (int.TryParse(l2StringsPerMpptTextBox.Text, out valL2Strings))
                {
                    Settings.Default.L2StringsPerMppt = valL2Strings;
                }
            }

            // SolarEdge options
            Settings.Default.SolarEdgeContinuousNumbering = solarEdgeContinuousCheckBox.Checked;
            // The SolarEdge numbering and PDF-color flags are saved as they are, with no
            // dependency on other fields.
            Settings.Default.SolarEdgeMatchPdfColors = solarEdgeMatchColorsCheckBox.Checked;

            // Update CB size if needed
            int numMpptForCb, stringsPerMpptForCb;
            // Non-short-circuit & makes both TryParse calls run, so both out values are set.
            // cbParsed is true only when both texts parse.
            bool cbParsed = int.TryParse(numMpptTextBox.Text, out numMpptForCb);
            cbParsed = int.TryParse(stringPerMpptTextBox.Text, out stringsPerMpptForCb) & cbParsed;

            if (cbParsed && combinerBoxCheckBox.Checked)
            {
                int valCbSize;
                if (int.TryParse(cbSizeComboBox.Text, out valCbSize))
                {
                    ObteVio.Properties.Settings.Default.CombinerBoxSize = valCbSize;
                }

                int valCbStrings;
                if (int.TryParse(cbStringsTextBox.Text, out valCbStrings))
                {
                    ObteVio.Properties.Settings.Default.CombinerBoxConnections = valCbStrings;
                }
            }

            // Only the fields assigned below are filled here. SaveBranchOptions writes MaxPanelGap
            // and Installation only when they pass its own checks.
            BranchOptionsValues bOptions = new BranchOptionsValues();
            // For example, MPPT text "4" and strings text "2" give 4 and 2. If either text fails
            // to parse, both fields fall back to the Settings values.
            bOptions.Mppt = cbParsed ? numMpptForCb : Settings.Default.NumMppt;
            bOptions.StringsPerMppt = cbParsed ? stringsPerMpptForCb : Settings.Default.StringsPerMppt;
            int strLen;
            // The string length falls back to the stored NumPanelsInSequence when the box does not
            // hold an integer.
            bOptions.StringLength = int.TryParse(stringLengthTextBox.Text, out strLen) ? strLen : Settings.Default.NumPanelsInSequence;
            bOptions.Inverter = cboInverter.Text;
            bOptions.Module = cboModule.Text;
            // Pmp is not edited in this dialog, so the stored value is passed through unchanged.
            bOptions.Pmp = Settings.Default.Pmp;

            // Only write the NEC edition when the user changed the selection.
            if (necEditionComboBox.SelectedIndex >= 0 &&
                necEditionComboBox.SelectedIndex != mLoadedNecEditionIndex)
            {
                // StorageAt converts the combo index back to the stored form of the edition, the
                // reverse of IndexOf in Load.
                mDrawingProperties.Default.NecEdition = ObteVio.Engineering.NecEditionChoice.StorageAt(
                    necEditionComboBox.SelectedIndex);
            }

            // This is where Settings and DrawingProperties are saved, so every value set above is
            // persisted only once execution reaches this call.
            SaveBranchOptions(bOptions, mDrawingProperties);

            // Rotate the palette toward the sheet matching the installation design.
            ObteVio.Palette.PaletteController.RealignToInstallationIfCreated(
                mDrawingProperties.Default.InstallationDesign);

            Close();
        }

        /// <summary>
        /// Persist the branch options (MPPT, strings per MPPT, string length, inverter,
        /// module, Pmp, max gap, installation) to Settings and DrawingProperties.
        /// </summary>
        internal static void SaveBranchOptions(ObteVio.BranchOptionsValues values, DrawingProperties drawingProperties)
        {
            // The method is static and internal, so other dialogs can persist the same branch
            // options without creating this form.
            Settings.Default.NumMppt = values.Mppt;
            Settings.Default.StringsPerMppt = values.StringsPerMppt;
            Settings.Default.NumPanelsInSequence = values.StringLength;
            Settings.Default.InverterSelection = values.Inverter;
            Settings.Default.ModuleSelection = values.Module;
            Settings.Default.Pmp = values.Pmp;

            // A gap of zero or less leaves the drawing's stored maximum gap unchanged.
            if (values.MaxPanelGap > 0)
            {
                drawingProperties.Default.BranchMaxOffset = values.MaxPanelGap;
            }

            // Only the exact strings "Roof" and "Ground" update the installation design. Any other
            // value leaves both stores as they were.
            if (values.Installation == "Roof" || values.Installation == "Ground")
            {
                drawingProperties.Default.InstallationDesign = values.Installation;
                Settings.Default.InstallationDesign = values.Installation;
            }

            // Both stores are saved before the palette and group headers are refreshed, so those
            // refreshes see the new values.
            ObteVio.Properties.Settings.Default.Save();
            drawingProperties.Save();

            if (values.Installation == "Roof" || values.Installation == "Ground")
            {
                ObteVio.Palette.PaletteController.RealignToInstallationIfCreated(values.Installation);
            }

            // Refresh the panel group headers with the new values.
            try
            {
                // The panel group headers are redrawn with the new settings. Any failure is
                // swallowed, because the options are already saved at this point.
                BranchCmd branchCmd = new BranchCmd(false);
                branchCmd.UpdateAllGroupHeaders();
            }
            catch { }
        }

        /// Checks the string tag settings: the three tag slots must differ and each
        /// delimiter must be exactly one character.
        private bool validateTagging()
        {
            // Both checks always run, so the delimiter warning can appear even when the slots are
            // also duplicated.
            bool valid = true;

            // The comparison is exact and case-sensitive. "Inv. #", "String #", "Inv. #" fails,
            // and so do two empty slots, because they are equal. A duplicate only sets false and
            // shows no message.
            if (stringTag1_comboBox.Text.Equals(stringTag2_comboBox.Text) ||
                stringTag1_comboBox.Text.Equals(stringTag3_comboBox.Text) ||
                stringTag2_comboBox.Text.Equals(stringTag3_comboBox.Text))
            {
                valid = false;
            }

            // Each delimiter must be exactly one character. An empty box or "--" shows the warning
            // and makes the result false.
            if (stringTagDelim1_textBox.Text.Length != 1 || stringTagDelim2_textBox.Text.Length != 1)
            {
                MessageBox.Show("Each string tag delimiter must be exactly one character.", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Culture is tried first, then invariant. Under a comma-decimal culture "1,5" parses as
        /// 1.5 on the first try. "1.5" fails there because NumberStyles.Float does not allow group
        /// separators, and then parses as 1.5 on the invariant try.
        /// </summary>
        private static bool TryParseDoubleSetting(string text, bool allowZero, out double value)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            // With allowZero true, 0 and 2.5 pass and -1 fails. With it false, 0 also fails.
            return allowZero ? value >= 0 : value > 0;
        }

        /// Adds the NEC-edition label and dropdown to the hardware group box.
        /// The selected value is loaded in BranchSettings_Load().
        private void EnsureNecEditionControls()
        {
            // The null check makes a second call do nothing instead of adding a duplicate label
            // and combo.
            if (necEditionComboBox != null)
            {
                return; // already built
            }

            necEditionLabel = new Label();
            necEditionLabel.AutoSize = true;
            necEditionLabel.Name = "necEditionLabel";
            necEditionLabel.Text = "NEC edition:";

            necEditionComboBox = new ComboBox();
            necEditionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            necEditionComboBox.Name = "necEditionComboBox";
            necEditionComboBox.Width = 116;
            necEditionComboBox.TabIndex = 245;
            // The items come from NecEditionChoice.Items in its order, and that order defines the
            // index mapping used by IndexOf and StorageAt.
            necEditionComboBox.Items.AddRange(ObteVio.Engineering.NecEditionChoice.Items.Cast<object>().ToArray());
            mNecEditionToolTip.SetToolTip(necEditionComboBox,
                "NEC edition for this drawing's code citations. Not set keeps the 2017 wording.");

            // No position is set here. LayoutHardwareControls places the NEC row near the bottom
            // of the hardware group each time it runs.
            hardwareGroupBox.Controls.Add(necEditionLabel);
            hardwareGroupBox.Controls.Add(necEditionComboBox);
        }

        private void EnsurePatternPlacementControls()
        {
            // Like the NEC builder, this returns early once the checkbox exists, so the controls
            // are added only once.
            if (patternPlacementCheckBox != null)
            {
                return;
            }

            patternPlacementCheckBox = new System.Windows.Forms.CheckBox();
            patternPlacementCheckBox.AutoSize = true;
            patternPlacementCheckBox.Name = "patternPlacementCheckBox";
            patternPlacementCheckBox.Text = "Use pattern device placement";
            patternPlacementCheckBox.TabIndex = 240;
            patternPlacementCheckBox.UseVisualStyleBackColor = true;
            // Toggling the checkbox shows or hides the four pattern fields and restacks the
            // hardware rows, so the group grows or shrinks by two rows.
            patternPlacementCheckBox.CheckedChanged += (s, e) =>
            {
                TogglePatternPlacementFields(patternPlacementCheckBox.Checked);
                LayoutHardwareControls();
            };

            combinerSidePreferenceLabel = new Label();
            combinerSidePreferenceLabel.AutoSize = true;
            combinerSidePreferenceLabel.Name = "combinerSidePreferenceLabel";
            combinerSidePreferenceLabel.Text = "CB side:";

            combinerSidePreferenceComboBox = new ComboBox();
            combinerSidePreferenceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            combinerSidePreferenceComboBox.Name = "combinerSidePreferenceComboBox";
            combinerSidePreferenceComboBox.Width = 116;
            combinerSidePreferenceComboBox.TabIndex = 241;
            // The side combo is a drop-down list with these three choices. Load sets its text from
            // Settings with "Auto" as the default, and OK saves its text.
            combinerSidePreferenceComboBox.Items.AddRange(new object[] { "Auto", "Always Min-X", "Always Max-X" });

            maxStringsPerCombinerLabel = new Label();
            maxStringsPerCombinerLabel.AutoSize = true;
            maxStringsPerCombinerLabel.Name = "maxStringsPerCombinerLabel";
            maxStringsPerCombinerLabel.Text = "Max strings/CB:";

            maxStringsPerCombinerTextBox = new TextBox();
            maxStringsPerCombinerTextBox.Name = "maxStringsPerCombinerTextBox";
            maxStringsPerCombinerTextBox.Width = 34;
            maxStringsPerCombinerTextBox.TabIndex = 242;

            combinerEndOffsetLabel = new Label();
            combinerEndOffsetLabel.AutoSize = true;
            combinerEndOffsetLabel.Name = "combinerEndOffsetLabel";
            // The offset and grid pitch are saved to settings whose names end in M, and these
            // labels show "m" beside them.
            combinerEndOffsetLabel.Text = "CB offset m:";

            combinerEndOffsetTextBox = new TextBox();
            combinerEndOffsetTextBox.Name = "combinerEndOffsetTextBox";
            combinerEndOffsetTextBox.Width = 45;
            combinerEndOffsetTextBox.TabIndex = 243;

            inverterGridPitchLabel = new Label();
            inverterGridPitchLabel.AutoSize = true;
            inverterGridPitchLabel.Name = "inverterGridPitchLabel";
            inverterGridPitchLabel.Text = "Inv grid m:";

            inverterGridPitchTextBox = new TextBox();
            inverterGridPitchTextBox.Name = "inverterGridPitchTextBox";
            inverterGridPitchTextBox.Width = 45;
            inverterGridPitchTextBox.TabIndex = 244;

            // The controls are added without positions. LayoutHardwareControls sets their Top and
            // Left each time it runs.
            hardwareGroupBox.Controls.Add(patternPlacementCheckBox);
            hardwareGroupBox.Controls.Add(combinerSidePreferenceLabel);
            hardwareGroupBox.Controls.Add(combinerSidePreferenceComboBox);
            hardwareGroupBox.Controls.Add(maxStringsPerCombinerLabel);
            hardwareGroupBox.Controls.Add(maxStringsPerCombinerTextBox);
            hardwareGroupBox.Controls.Add(combinerEndOffsetLabel);
            hardwareGroupBox.Controls.Add(combinerEndOffsetTextBox);
            hardwareGroupBox.Controls.Add(inverterGridPitchLabel);
            hardwareGroupBox.Controls.Add(inverterGridPitchTextBox);
        }

        /// <summary>
        /// Handles the Click event of the mCancelButton control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void mCancelButton_Click(object sender, EventArgs e)
        {
            // Cancel writes nothing. The String Sizer button may already have saved inverter and
            // module selections to Settings during this session.
            Close();
        }

        private void mMaxOffsetTextBox_Enter(object sender, EventArgs e)
        {
            // These Enter handlers select the whole field on focus, so typing replaces the value
            // instead of adding to it.
            mMaxOffsetTextBox.SelectAll();
        }

        private void mAlignmentToleranceTextBox_Enter(object sender, EventArgs e)
        {
            mAlignmentToleranceTextBox.SelectAll();
        }

        private void mPanelLayerContainsTextBox_Enter(object sender, EventArgs e)
        {
            mPanelGroupLayersComboBox.SelectAll();
        }

        /// <summary>
        /// The editable layer combo selects its text on entry, the same way the text boxes do.
        /// </summary>
        private void mPanelGroupLayersComboBox_Enter(object sender, EventArgs e)
        {
            mPanelGroupLayersComboBox.SelectAll();
        }

        private void mPanelGroupNameHeightTextBox_Enter(object sender, EventArgs e)
        {
            mPanelGroupNameHeightTextBox.SelectAll();
        }

        private void mPaneGroupLineWidthTextBox_Enter(object sender, EventArgs e)
        {
            mPaneGroupLineWidthTextBox.SelectAll();
        }

        private void mLayersComboBox_Enter(object sender, EventArgs e)
        {
            mLayersComboBox.SelectAll();
        }

        private void mStringWidthTextBox_Enter(object sender, EventArgs e)
        {
            mStringWidthTextBox.SelectAll();
        }

        private void mTextHeightTextBox_Enter(object sender, EventArgs e)
        {
            mTextHeightTextBox.SelectAll();
        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {
        }

        private void PopulatePresetCombo()
        {
            // Suppression stays raised while the list is cleared, refilled and reselected. The
            // handler would otherwise react to these changes and apply a preset.
            _suppressPresetChange = true;
            presetComboBox.Items.Clear();
            // Index 0 is a plain string, not a ProjectPreset. The selection handler's cast then
            // gives null, which means "keep current values".
            presetComboBox.Items.Add("(Current Settings)");

            // Each ProjectPreset is added as an object, so the combo shows its string form and the
            // handlers get the preset back through SelectedItem.
            foreach (ProjectPreset preset in ProjectPreset.GetAllPresets())
            {
                presetComboBox.Items.Add(preset);
            }

            // Delete starts disabled to match the "(Current Settings)" entry, which cannot be
            // deleted.
            presetComboBox.SelectedIndex = 0;
            presetDeleteButton.Enabled = false;
            _suppressPresetChange = false;
        }

        private void presetComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selections made from code while the flag is raised are ignored entirely.
            if (_suppressPresetChange)
                return;

            // The "(Current Settings)" entry fails this cast, which disables Delete and leaves the
            // fields as they are.
            var preset = presetComboBox.SelectedItem as ProjectPreset;
            if (preset == null)
            {
                presetDeleteButton.Enabled = false;
                return;
            }

            // Built-in presets can be applied but not deleted, so Delete is enabled only for
            // presets the user saved.
            presetDeleteButton.Enabled = !preset.IsBuiltIn;
            // Applying a preset only fills the controls. Nothing is stored until OK succeeds.
            ApplyProjectPreset(preset);
        }

        private void ApplyProjectPreset(ProjectPreset preset)
        {
            // Only AppConstants.Roof selects Roof. Every other installation value shows Ground.
            mRoofRadioButton.Checked = (preset.InstallationDesign == AppConstants.Roof);
            mGroundRadioButton.Checked = (preset.InstallationDesign != AppConstants.Roof);
            // If Converter formatting throws, the raw numbers are shown with ToString. OK parses
            // them with StringToDistance like typed input.
            try
            {
                mMaxOffsetTextBox.Text = Converter.DistanceToString(preset.MaxPanelGap, DistanceUnitFormat.Current, -1);
                mAlignmentToleranceTextBox.Text = Converter.DistanceToString(preset.AlignmentTolerance, DistanceUnitFormat.Current, -1);
            }
            catch
            {
                mMaxOffsetTextBox.Text = preset.MaxPanelGap.ToString();
                mAlignmentToleranceTextBox.Text = preset.AlignmentTolerance.ToString();
            }
            mRackPolylineExtractCheckBox.Checked = preset.ExtractPanelsFromRackBlocks;
            // The panel layer is only replaced when the preset names one, so an empty preset value
            // keeps the current choice.
            if (!string.IsNullOrEmpty(preset.ModuleLayer))
                cboPanelLayer.Text = preset.ModuleLayer;
            mPanelGroupLayersComboBox.Text = preset.PanelGroupLayer;
            try
            {
                mPanelGroupNameHeightTextBox.Text = Converter.DistanceToString(preset.PanelGroupLabelHeight, DistanceUnitFormat.Current, -1);
                mPaneGroupLineWidthTextBox.Text = Converter.DistanceToString(preset.PanelGroupOutlineWidth, DistanceUnitFormat.Current, -1);
            }
            catch
            {
                mPanelGroupNameHeightTextBox.Text = preset.PanelGroupLabelHeight.ToString();
                mPaneGroupLineWidthTextBox.Text = preset.PanelGroupOutlineWidth.ToString();
            }
            mLayersComboBox.Text = preset.StringLayer;
            try
            {
                mStringWidthTextBox.Text = Converter.DistanceToString(preset.StringWidth, DistanceUnitFormat.Current, -1);
                mTextHeightTextBox.Text = Converter.DistanceToString(preset.TagHeight, DistanceUnitFormat.Current, -1);
            }
            catch
            {
                mStringWidthTextBox.Text = preset.StringWidth.ToString();
                mTextHeightTextBox.Text = preset.TagHeight.ToString();
            }
            // The label placement follows the same rule as Load: only "AlongSegment" selects Along
            // Segment.
            if (preset.LabelPlacement == "AlongSegment")
            {
                labelTypeAlongSegmentRadioButton.Checked = true;
                labelTypeEndOfSegmentRadioButton.Checked = false;
            }
            else
            {
                labelTypeEndOfSegmentRadioButton.Checked = true;
                labelTypeAlongSegmentRadioButton.Checked = false;
            }

            // The tag slots and delimiters are set directly, and the example tag is rebuilt once
            // after all five change.
            stringTag1_comboBox.Text = preset.TagFirst;
            stringTag2_comboBox.Text = preset.TagSecond;
            stringTag3_comboBox.Text = preset.TagThird;
            stringTagDelim1_textBox.Text = preset.TagDelim1;
            stringTagDelim2_textBox.Text = preset.TagDelim2;
            changeExampleTag();

            // The MPPT and strings-per-MPPT texts set here are replaced further down if the
            // preset's inverter is found in the database.
            stringLengthTextBox.Text = preset.NumPanelsInSequence.ToString();
            numMpptTextBox.Text = preset.NumMppt.ToString();
            stringPerMpptTextBox.Text = preset.StringsPerMppt.ToString();
            // Changing the checkbox raises CheckedChanged, which runs ToggleCombinerBox. The
            // explicit call at the end then covers the case where the checked state did not
            // change.
            combinerBoxCheckBox.Checked = preset.UseCombinerBox;
            cbSizeComboBox.Text = preset.CombinerBoxSize.ToString();
            cbStringsTextBox.Text = preset.CombinerBoxConnections.ToString();
            // When the preset also turns combiner boxes on, ToggleCombinerBox forces this box
            // checked again whatever the preset says.
            useL2CheckBox.Checked = preset.UseL2Collectors;
            l1PerL2TextBox.Text = preset.L1CollectorsPerL2.ToString();
            l2NumMpptTextBox.Text = preset.L2NumMppt.ToString();
            l2StringsPerMpptTextBox.Text = preset.L2StringsPerMppt.ToString();

            solarEdgeContinuousCheckBox.Checked = preset.SolarEdgeContinuousNumbering;
            solarEdgeMatchColorsCheckBox.Checked = preset.SolarEdgeMatchPdfColors;

            // The optimizer block name is applied only when the preset has one.
            if (!string.IsNullOrEmpty(preset.OptimizerBlock))
                cboOptimizerBlock.Text = preset.OptimizerBlock;

            // OnInverterChanged fills the MPPT fields from the inverter record when it is found,
            // which overrides the preset's NumMppt and StringsPerMppt.
            if (!string.IsNullOrEmpty(preset.InverterSelection))
            {
                cboInverter.Text = preset.InverterSelection;
                OnInverterChanged();
            }

            // Only the module text is set here. UpdateSpecSummary below rebuilds the summary line
            // from it.
            if (!string.IsNullOrEmpty(preset.ModuleSelection))
            {
                cboModule.Text = preset.ModuleSelection;
            }

            UpdateSpecSummary();

            // This runs last so the combiner rows, central-inverter rows and layout match the
            // preset after every field has been filled.
            ToggleCombinerBox(preset.UseCombinerBox);
        }

        private void presetSaveButton_Click(object sender, EventArgs e)
        {
            // InputBox returns an empty string when cancelled, which the blank check below treats
            // as "do nothing".
            string name = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter a name for this preset:",
                "Save Project Preset",
                "My Preset");

            if (string.IsNullOrWhiteSpace(name))
                return;

            // A name that matches any built-in preset, ignoring case, is refused before anything
            // is saved.
            foreach (var bi in ProjectPreset.BuiltInPresets)
            {
                if (bi.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Cannot use the name \"" + name + "\" - it is a built-in preset.",
                        "QuavaVik",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            // Only the name is passed in. The preset's values come from
            // ProjectPreset.FromCurrentSettings, not from the controls of this dialog.
            var preset = ProjectPreset.FromCurrentSettings(name);
            preset.Save();

            // Refilling the combo resets it to "(Current Settings)", so the loop below reselects
            // the new preset.
            PopulatePresetCombo();

            // The new preset is found by exact name and selected under suppression, so its values
            // are not applied back over the dialog.
            for (int i = 0; i < presetComboBox.Items.Count; i++)
            {
                if (presetComboBox.Items[i] is ProjectPreset p && p.Name == name)
                {
                    _suppressPresetChange = true;
                    presetComboBox.SelectedIndex = i;
                    // Delete is enabled because the name cannot match a built-in preset, as the
                    // check above ensured.
                    presetDeleteButton.Enabled = true;
                    _suppressPresetChange = false;
                    break;
                }
            }

            MessageBox.Show(
                "Preset \"" + name + "\" saved.",
                "QuavaVik",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void presetDeleteButton_Click(object sender, EventArgs e)
        {
            var preset = presetComboBox.SelectedItem as ProjectPreset;
            // "(Current Settings)" and built-in presets are never deleted, even if the button were
            // enabled.
            if (preset == null || preset.IsBuiltIn)
                return;

            var result = MessageBox.Show(
                "Delete preset \"" + preset.Name + "\"?",
                "QuavaVik",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // The preset is deleted only after a Yes answer. The combo is then refilled, which
            // selects "(Current Settings)" and disables Delete.
            if (result == DialogResult.Yes)
            {
                preset.Delete();
                PopulatePresetCombo();
            }
        }

        private void stringTag1_comboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            changeExampleTag();
        }

        /// <summary>
        /// The label text is not set here. Writing the delimiter boxes raises their TextChanged
        /// handlers, and those rebuild the example.
        /// </summary>
        private void LoadExampleTag(TaggingInformation ti)
        {
            if (ti == null)
                return;

            StringBuilder sb = new StringBuilder();

            // The slots take the saved text as it is, even when it is not one of the three item
            // strings.
            stringTag1_comboBox.Text = ti.FirstTag;
            stringTag2_comboBox.Text = ti.SecondTag;
            stringTag3_comboBox.Text = ti.ThirdTag;

            stringTagDelim1_textBox.Text = ti.Delim1;
            stringTagDelim2_textBox.Text = ti.Delim2;
        }

        private void changeExampleTag()
        {
            // Fixed sample values fill the preview: string 7, inverter 1 and MPPT "b".
            string scount = "7";
            string inumber = "1";
            string mNumber = "b";

            StringBuilder sb = new StringBuilder();

            // Each slot adds the sample for its exact text and nothing otherwise. Tags "Inv. #",
            // "MPPT #", "String #" with delimiters "-" and "." give "1-b.7".
            if (stringTag1_comboBox.Text.Equals("Inv. #"))
            {
                sb.Append(inumber);
            }
            if (stringTag1_comboBox.Text.Equals("String #"))
            {
                sb.Append(scount);
            }
            if (stringTag1_comboBox.Text.Equals("MPPT #"))
            {
                sb.Append(mNumber);
            }

            // Delimiters are appended even when a slot adds nothing, so two empty slots with "-"
            // and "-" still show separators around the third tag.
            sb.Append(stringTagDelim1_textBox.Text);

            if (stringTag2_comboBox.Text.Equals("Inv. #"))
            {
                sb.Append(inumber);
            }
            if (stringTag2_comboBox.Text.Equals("String #"))
            {
                sb.Append(scount);
            }
            if (stringTag2_comboBox.Text.Equals("MPPT #"))
            {
                sb.Append(mNumber);
            }

            sb.Append(stringTagDelim2_textBox.Text);

            if (stringTag3_comboBox.Text.Equals("Inv. #"))
            {
                sb.Append(inumber);
            }
            if (stringTag3_comboBox.Text.Equals("String #"))
            {
                sb.Append(scount);
            }
            if (stringTag3_comboBox.Text.Equals("MPPT #"))
            {
                sb.Append(mNumber);
            }


            // The example label is fully rewritten on each call, so it always shows the latest
            // slot and delimiter values.
            ExampleTagLabel.Text = "Example Tag: " + sb.ToString();

        }

        private void ToggleCombinerBox(bool on)
        {
            // With combiner boxes on, the main inverter row becomes the central inverter, and the
            // MPPT fields are relabelled as inputs and CBs per input.
            if (on)
            {
                inverterLabel.Text = "Central Inverter:";
                numMpptLabel.Text = "Inputs:";
                stringPerMpptLabel.Text = "CB's/Input:";
                cbSizeLabel.Visible = true;
                cbSizeComboBox.Visible = true;
                // The combiner size and strings-per-box fields become visible and editable.
                cbSizeComboBox.Enabled = true;
                cbStringsLabel.Visible = true;
                cbStringsTextBox.Visible = true;
                cbStringsTextBox.Enabled = true;
                cbStringsTextBox.ReadOnly = false;
                numMpptTextBox.Enabled = true;
                // The count fields stay read-only in both modes, because OnInverterChanged fills
                // them. They become editable only when the inverter name is blank or not found.
                numMpptTextBox.ReadOnly = true;
                stringPerMpptTextBox.Enabled = true;
                stringPerMpptTextBox.ReadOnly = true;
                useL2CheckBox.Visible = false;
                // Setting Checked raises useL2CheckBox_CheckedChanged, which shows the L2 rows.
                // The lines after this hide them again, so this order has to be kept.
                useL2CheckBox.Checked = true;
                l1PerL2Label.Visible = false;
                l1PerL2TextBox.Visible = false;
                // In combiner mode the separate central-inverter rows stay hidden, because the
                // main inverter row takes their role.
                ToggleL2Fields(false);
            }
            else
            {
                inverterLabel.Text = "Inverter:";
                numMpptLabel.Text = "MPPTs:";
                stringPerMpptLabel.Text = "Strings/MPPT:";
                cbSizeLabel.Visible = false;
                cbSizeComboBox.Visible = false;
                cbStringsLabel.Visible = false;
                cbStringsTextBox.Visible = false;
                numMpptTextBox.Enabled = true;
                numMpptTextBox.ReadOnly = true;
                stringPerMpptTextBox.Enabled = true;
                stringPerMpptTextBox.ReadOnly = true;
                // Without combiner boxes the L2 checkbox comes back, and its own checked state
                // decides whether the CB's per Inverter and central-inverter rows show.
                useL2CheckBox.Visible = true;
                l1PerL2Label.Visible = useL2CheckBox.Checked;
                l1PerL2TextBox.Visible = useL2CheckBox.Checked;
                l1PerL2TextBox.Enabled = useL2CheckBox.Checked;
                l1PerL2TextBox.ReadOnly = !useL2CheckBox.Checked;
                ToggleL2Fields(useL2CheckBox.Checked);
            }
            // The rows are restacked after every mode switch, so no gaps remain where controls
            // were hidden.
            LayoutHardwareControls();
        }

        private void ToggleL2Fields(bool visible)
        {
            l2InverterLabel.Visible = visible;
            cboL2Inverter.Visible = visible;
            // The central inverter's Edit button is shown only when a name is entered.
            // OnL2InverterChanged decides whether it is enabled.
            btnViewL2Inverter.Visible = visible && !string.IsNullOrWhiteSpace(cboL2Inverter.Text);
            l2NumMpptLabel.Visible = visible;
            l2NumMpptTextBox.Visible = visible;
            l2StringsPerMpptLabel.Visible = visible;
            l2StringsPerMpptTextBox.Visible = visible;
            // Each call restacks the hardware rows, so the layout follows the L2 rows appearing or
            // disappearing.
            LayoutHardwareControls();
        }

        private void useL2CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The CB's per Inverter field is shown, enabled and made writable together, following
            // the checkbox.
            l1PerL2Label.Visible = useL2CheckBox.Checked;
            l1PerL2TextBox.Visible = useL2CheckBox.Checked;
            l1PerL2TextBox.Enabled = useL2CheckBox.Checked;
            l1PerL2TextBox.ReadOnly = !useL2CheckBox.Checked;
            ToggleL2Fields(useL2CheckBox.Checked);
        }

        private void useOptimizersCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The optimizer fields are shown or hidden, and the hardware rows are restacked.
            ToggleOptimizerFields(useOptimizersCheckBox.Checked);
        }

        private void TogglePatternPlacementFields(bool on)
        {
            // The side, maximum, offset and grid-pitch fields share one on/off state. This method
            // does not restack; its callers run LayoutHardwareControls afterwards.
            combinerSidePreferenceLabel.Visible = on;
            combinerSidePreferenceComboBox.Visible = on;
            maxStringsPerCombinerLabel.Visible = on;
            maxStringsPerCombinerTextBox.Visible = on;
            combinerEndOffsetLabel.Visible = on;
            combinerEndOffsetTextBox.Visible = on;
            inverterGridPitchLabel.Visible = on;
            inverterGridPitchTextBox.Visible = on;
        }

        private void ToggleOptimizerFields(bool on)
        {
            // The ratio, model and block rows follow the checkbox together, so their values are
            // kept while hidden and are still saved on OK.
            cboOptimizerRatio.Visible = on;
            lblOptimizerModel.Visible = on;
            lblOptimizerBlock.Visible = on;
            cboOptimizerBlock.Visible = on;
            btnSelectBlock.Visible = on;
            if (on)
            {
                // The model text comes from Settings.OptimizerModel. Without one, the label points
                // the user to the String Sizer.
                string model = ObteVio.Properties.Settings.Default.OptimizerModel;
                if (!string.IsNullOrEmpty(model))
                    lblOptimizerModel.Text = "SolarEdge " + model;
                else
                    lblOptimizerModel.Text = "(run String Sizer to select)";
            }
            LayoutHardwareControls();
        }

        /// <summary>
        /// Repositions every conditionally-shown control inside hardwareGroupBox so
        /// that hidden controls don't leave empty gaps, sizes the group box to fit
        /// what's visible, and moves the Strings group and buttons below it.
        /// </summary>
        private void LayoutHardwareControls()
        {
            // y is a running top offset. Each row sets its controls' Top from it and then advances
            // it by a fixed step, so only visible rows take up space.
            int y = 22;

            // Inverter row (always visible)
            inverterLabel.Top = y + 3;
            // Labels sit 3 pixels below their inputs and buttons 1 pixel above, so text lines up
            // with the input boxes.
            cboInverter.Top = y;
            btnViewInverter.Top = y - 1;
            btnAddInverter.Top = y - 1;
            // The Module row and the spec summary line follow at fixed steps, so they always sit
            // just under the inverter row.
            y += 36;

            // Module row (always visible)
            moduleLabel.Top = y + 3;
            cboModule.Top = y;
            btnEditModule.Top = y - 1;
            btnAddModule.Top = y - 1;
            y += 24;

            // Spec summary (always visible)
            specSummaryLabel.Top = y;
            y += 22;

            // String length row (always visible) - MPPTs/Strings-per-MPPT/StringLength + String Sizer button
            numMpptLabel.Top = y + 3;
            numMpptTextBox.Top = y;
            stringPerMpptLabel.Top = y + 3;
            stringPerMpptTextBox.Top = y;
            // The string-length controls get fixed Left values as well as Top values, keeping them
            // to the right of the MPPT fields.
            label10.Left = 228;
            label10.Top = y + 5;
            stringLengthTextBox.Left = 310;
            stringLengthTextBox.Top = y - 2;
            btnStringSizer.Left = 362;
            btnStringSizer.Top = y - 1;
            // As a worked example, y runs 22, 58, 82, 104, then reaches 152 here, and the first
            // separator sits at 146.
            y += 48;

            // Separator 1 (always visible)
            hwSeparator1.Top = y - 6;

            // CB row (always visible, conditional sub-controls)
            combinerBoxCheckBox.Top = y;
            cbSizeLabel.Top = y + 3;
            cbSizeComboBox.Top = y;
            cbStringsLabel.Top = y + 3;
            cbStringsTextBox.Top = y;
            // The combiner checkbox row always takes a slot, and its size and strings fields
            // appear beside the checkbox when shown.
            y += 36;

            // Optimizer row (checkbox always visible)
            useOptimizersCheckBox.Top = y;
            cboOptimizerRatio.Top = y - 1;
            lblOptimizerModel.Top = y + 2;
            // The optimizer block row adds a slot only while it is visible, which
            // ToggleOptimizerFields sets.
            if (lblOptimizerBlock.Visible)
            {
                y += 36;
                lblOptimizerBlock.Top = y + 3;
                cboOptimizerBlock.Top = y;
                btnSelectBlock.Top = y - 1;
            }
            y += 36;

            // L2 collector row (checkbox visible only when Use Combiner Box is off)
            if (useL2CheckBox.Visible)
            {
                useL2CheckBox.Top = y;
                l1PerL2Label.Top = y + 3;
                l1PerL2TextBox.Top = y;
                if (cboL2Inverter.Visible)
                {
                    y += 36;
                    l2InverterLabel.Top = y + 3;
                    cboL2Inverter.Top = y;
                    btnViewL2Inverter.Top = y - 1;

                    // The central-inverter MPPT row is nested, so it can only add space when the
                    // central-inverter combo row is shown too.
                    if (l2NumMpptLabel.Visible)
                    {
                        y += 36;
                        l2NumMpptLabel.Top = y + 3;
                        l2NumMpptTextBox.Top = y;
                        l2StringsPerMpptLabel.Top = y + 3;
                        l2StringsPerMpptTextBox.Top = y;
                    }
                }
                y += 36;
            }

            // Pattern placement row + optional max-strings + offset
            patternPlacementCheckBox.Top = y;
            y += 36;

            // With pattern placement on, two extra rows are added: side preference with maximum
            // strings, then offset with grid pitch.
            if (combinerSidePreferenceComboBox.Visible)
            {
                combinerSidePreferenceLabel.Top = y + 3;
                combinerSidePreferenceLabel.Left = 15;
                combinerSidePreferenceComboBox.Top = y;
                combinerSidePreferenceComboBox.Left = 72;
                maxStringsPerCombinerLabel.Top = y + 3;
                maxStringsPerCombinerLabel.Left = 196;
                maxStringsPerCombinerTextBox.Top = y;
                maxStringsPerCombinerTextBox.Left = 294;
                y += 36;
                combinerEndOffsetLabel.Top = y + 3;
                combinerEndOffsetLabel.Left = 15;
                combinerEndOffsetTextBox.Top = y;
                combinerEndOffsetTextBox.Left = 92;
                inverterGridPitchLabel.Top = y + 3;
                inverterGridPitchLabel.Left = 156;
                inverterGridPitchTextBox.Top = y;
                inverterGridPitchTextBox.Left = 224;
                y += 36;
            }

            // Separator 2
            hwSeparator2.Top = y - 6;
            y += 12;

            // SolarEdge continuous-numbering + match-PDF-colors checkboxes
            solarEdgeContinuousCheckBox.Top = y;
            y += 26;
            solarEdgeMatchColorsCheckBox.Top = y;
            // With every optional row hidden and the L2 checkbox visible, y reaches 362 here. In
            // combiner mode, with the L2 block gone, it is 326.
            y += 28;

            // NEC edition row - always visible
            necEditionLabel.Top = y + 3;
            necEditionLabel.Left = 15;
            necEditionComboBox.Top = y;
            necEditionComboBox.Left = 100;
            y += 36;

            // The group box height ends right after the NEC row. In the first case above that
            // makes it 398 pixels tall.
            hardwareGroupBox.Height = y;

            // Strings (groupBox2) sits below the taller of the hardware column and the right-hand
            // Panels and Panel Groups column. The guided info panel, when shown, and the OK and
            // Cancel buttons follow it.
            int panelsBottom = Math.Max(hardwareGroupBox.Bottom, Math.Max(groupBox1.Bottom, groupBox3.Bottom));
            int gap = 4;
            groupBox2.Top = panelsBottom + gap;
            int buttonsAbove = groupBox2.Bottom;
            // When the guided panel exists it goes 10 pixels below Strings, and the buttons go
            // below the panel.
            if (_guidedInfoPanel != null)
            {
                _guidedInfoPanel.Top = groupBox2.Bottom + 10;
                buttonsAbove = _guidedInfoPanel.Bottom;
            }
            mOkButton.Top = buttonsAbove + gap + 2;
            mCancelButton.Top = mOkButton.Top;

            int totalH = mCancelButton.Bottom + 10;
            // The width is kept and only the client height changes to fit the last button plus a
            // 10-pixel margin.
            this.ClientSize = new Size(this.ClientSize.Width, totalH);
        }

        private void btnStringSizer_Click(object sender, EventArgs e)
        {
            // Make sure the drawing has an NEC edition before sizing strings.
            if (!NecEditionGate.Ensure(mDoc)) return;

            // The NEC edition is reread from a fresh DrawingProperties instance after the gate, so
            // the drawing's current stored value is used for sizing.
            mDrawingProperties.Default.NecEdition = new DrawingProperties().Default.NecEdition;
            // The combo follows the reread edition only while the user has not changed it. A
            // pending user choice is left for OK to write.
            if (necEditionComboBox.SelectedIndex == mLoadedNecEditionIndex)
            {
                necEditionComboBox.SelectedIndex =
                    ObteVio.Engineering.NecEditionChoice.IndexOf(mDrawingProperties.Default.NecEdition);
                mLoadedNecEditionIndex = necEditionComboBox.SelectedIndex;
            }

            // The current selections are saved to Settings before the sizing form opens.
            // Afterwards its results are read back from Settings too.
            Settings.Default.InverterSelection = cboInverter.Text;
            Settings.Default.ModuleSelection = cboModule.Text;
            Settings.Default.Save();

            using (var form = new StringSizeForm(false))
            {
                form.ShowDialog();
            }

            // Only a positive string length replaces the text box, so zero from the sizer keeps
            // the current value.
            int selStringLength = Settings.Default.NumPanelsInSequence;
            if (selStringLength > 0)
            {
                stringLengthTextBox.Text = selStringLength.ToString();
            }

            string selInverter = Settings.Default.InverterSelection ?? "";
            string selModule = Settings.Default.ModuleSelection ?? "";
            // Empty selections do not clear the combos. The handlers below then refresh MPPT
            // fields, Edit buttons and the summary from whatever names remain.
            if (!string.IsNullOrEmpty(selInverter)) cboInverter.Text = selInverter;
            if (!string.IsNullOrEmpty(selModule)) cboModule.Text = selModule;
            OnInverterChanged();
            OnModuleChanged();
        }

        private void cboL2Inverter_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnL2InverterChanged();
        }

        private void cboL2Inverter_Leave(object sender, EventArgs e)
        {
            OnL2InverterChanged();
        }

        private void OnL2InverterChanged()
        {
            try
            {
                string inverterName = cboL2Inverter.Text;
                // With a blank central inverter, the L2 fields become writable for manual entry
                // and the Edit button is disabled.
                if (string.IsNullOrWhiteSpace(inverterName))
                {
                    l2NumMpptTextBox.ReadOnly = false;
                    l2StringsPerMpptTextBox.ReadOnly = false;
                    btnViewL2Inverter.Enabled = false;
                    return;
                }

                var data = DBUtils.GetInverterFromDB(inverterName);
                // A record counts as found only when it has a company name. Anything else is
                // treated as an unknown inverter.
                if (data != null && !String.IsNullOrEmpty(data.companyName))
                {
                    int mppt;
                    // A missing or non-numeric count becomes 0, because a failed TryParse leaves 0
                    // in the out value.
                    int.TryParse(data.numMpptTrackers ?? "0", out mppt);
                    int dcInputs;
                    int.TryParse(data.DCInputers ?? "0", out dcInputs);
                    // Inputs per MPPT are rounded up: 12 inputs on 5 MPPTs give 3. With 0 MPPTs
                    // the whole input count is used so the division is avoided.
                    int inputsPerMppt = mppt > 0 ? (int)Math.Ceiling((double)dcInputs / mppt) : dcInputs;

                    l2NumMpptTextBox.Text = mppt.ToString();
                    l2StringsPerMpptTextBox.Text = inputsPerMppt.ToString();
                    l2NumMpptTextBox.ReadOnly = true;
                    l2StringsPerMpptTextBox.ReadOnly = true;
                    btnViewL2Inverter.Enabled = true;
                }
                else
                {
                    // An unknown name leaves the typed values and unlocks the fields, so the user
                    // can enter them by hand.
                    l2NumMpptTextBox.ReadOnly = false;
                    l2StringsPerMpptTextBox.ReadOnly = false;
                    btnViewL2Inverter.Enabled = false;
                }
            }
            catch { }
        }

        private void btnViewL2Inverter_Click(object sender, EventArgs e)
        {
            try
            {
                var data = DBUtils.GetInverterFromDB(cboL2Inverter.Text);
                if (data != null && !String.IsNullOrEmpty(data.companyName))
                {
                    // The existing record opens for editing. The fields are refreshed afterwards
                    // because the edit may have changed its MPPT or input counts.
                    using (var form = new InverterDataForm(data, false))
                    {
                        form.ShowDialog();
                    }
                    OnL2InverterChanged();
                }
            }
            catch { }
        }

        private void combinerBoxCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Each change of the checkbox switches the whole hardware section between combiner and
            // non-combiner layouts.
            ToggleCombinerBox(combinerBoxCheckBox.Checked);
        }

        /// <summary>
        /// Holds the same sizes as the CB Size drop-down, in ascending order, which the size search
        /// relies on.
        /// </summary>
        private static readonly int[] CbSizes = { 4, 6, 8, 12, 16, 24, 32 };

        private void cbStringsTextBox_Leave(object sender, EventArgs e)
        {
            int cbStrings;
            // Text that is not a positive number leaves the size unchanged.
            if (!int.TryParse(cbStringsTextBox.Text, out cbStrings) || cbStrings <= 0) return;

            int cbSize;
            if (!int.TryParse(cbSizeComboBox.Text, out cbSize)) return;

            // The size is raised to the smallest listed size that fits. For example, 10 strings
            // with size 8 selects 12, and 40 strings with the largest size 32 stays at 32.
            if (cbStrings > cbSize)
            {
                foreach (int size in CbSizes)
                {
                    if (size >= cbStrings)
                    {
                        cbSizeComboBox.Text = size.ToString();
                        return;
                    }
                }
                cbSizeComboBox.Text = CbSizes[CbSizes.Length - 1].ToString();
            }
        }

        private void cbSizeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int cbSize;
            if (!int.TryParse(cbSizeComboBox.Text, out cbSize)) return;

            int cbStrings;
            if (!int.TryParse(cbStringsTextBox.Text, out cbStrings)) return;

            // The same rule applies when the size changes. Setting Text fires this handler again,
            // but then the strings fit, or at 32 the index no longer changes, so it stops.
            if (cbStrings > cbSize)
            {
                foreach (int size in CbSizes)
                {
                    if (size >= cbStrings)
                    {
                        cbSizeComboBox.Text = size.ToString();
                        return;
                    }
                }
                cbSizeComboBox.Text = CbSizes[CbSizes.Length - 1].ToString();
            }
        }

        private void advancedToggleLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Each click flips the flag, and the four Advanced controls are shown or hidden
            // together.
            _advancedExpanded = !_advancedExpanded;
            UpdateAdvancedVisibility();
        }

        private void UpdateAdvancedVisibility()
        {
            label3.Visible = _advancedExpanded;
            mMaxOffsetTextBox.Visible = _advancedExpanded;
            label2.Visible = _advancedExpanded;
            mAlignmentToleranceTextBox.Visible = _advancedExpanded;

            if (_advancedExpanded)
            {
                advancedToggleLink.Text = "▾ Advanced";
                // When expanded, the gap and tolerance rows go back to their designer positions.
                // Collapsing only hides them and leaves the Panels group height alone.
                label3.Location = new Point(15, 145);
                mMaxOffsetTextBox.Location = new Point(141, 142);
                label2.Location = new Point(15, 175);
                mAlignmentToleranceTextBox.Location = new Point(141, 172);
            }
            else
            {
                advancedToggleLink.Text = "▸ Advanced";
            }
        }

        private void cboInverter_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnInverterChanged();
        }

        private void cboInverter_Leave(object sender, EventArgs e)
        {
            OnInverterChanged();
        }

        private void UpdateTypeBSummaryLabel()
        {
            // The Type B name, MPPT count, strings per MPPT and the suggested inverter counts all
            // come from Settings, not from this dialog's controls.
            var typeB = ObteVio.Properties.Settings.Default.InverterSelectionB;
            int countA = ObteVio.Properties.Settings.Default.SuggestedInverterCountA;
            int countB = ObteVio.Properties.Settings.Default.SuggestedInverterCountB;

            // The label is created once. Its position is worked out from the hardware group's size
            // at creation time.
            if (typeBSummaryLabel == null)
            {
                typeBSummaryLabel = new Label
                {
                    Font = new Font("Segoe UI", 7.5f),
                    ForeColor = Color.FromArgb(0, 100, 200),
                    Location = new Point(12, hardwareGroupBox.Height - 20),
                    Size = new Size(hardwareGroupBox.Width - 24, 18),
                    AutoEllipsis = true
                };
                hardwareGroupBox.Controls.Add(typeBSummaryLabel);
            }

            // The summary shows only when a Type B inverter is named and its suggested count is
            // above zero.
            if (!string.IsNullOrEmpty(typeB) && countB > 0)
            {
                int typeMppt = ObteVio.Properties.Settings.Default.NumMpptB;
                int typeStrings = ObteVio.Properties.Settings.Default.StringsPerMpptB;
                // For example, 6 MPPTs, 2 strings, 3 Type B and 10 Type A inverters give "Type B:
                // name (6×2=12, 3 inv) | Type A: 10 inv".
                typeBSummaryLabel.Text = string.Format("Type B: {0} ({1}×{2}={3}, {4} inv)  |  Type A: {5} inv",
                    typeB, typeMppt, typeStrings, typeMppt * typeStrings, countB, countA);
                typeBSummaryLabel.Visible = true;
            }
            else
            {
                typeBSummaryLabel.Visible = false;
            }
        }

        private void OnInverterChanged()
        {
            try
            {
                string inverterName = cboInverter.Text;
                // A blank inverter makes the MPPT fields editable, disables Edit and still
                // refreshes the summary before returning.
                if (string.IsNullOrWhiteSpace(inverterName))
                {
                    numMpptTextBox.ReadOnly = false;
                    stringPerMpptTextBox.ReadOnly = false;
                    btnViewInverter.Enabled = false;
                    UpdateSpecSummary();
                    return;
                }

                var data = DBUtils.GetInverterFromDB(inverterName);
                if (data != null && !String.IsNullOrEmpty(data.companyName))
                {
                    int mppt;
                    int.TryParse(data.numMpptTrackers ?? "0", out mppt);
                    int dcInputs;
                    int.TryParse(data.DCInputers ?? "0", out dcInputs);
                    // This uses the same rounding as the central inverter. For example, 8 inputs
                    // on 3 MPPTs give 3 inputs per MPPT.
                    int inputsPerMppt = mppt > 0 ? (int)Math.Ceiling((double)dcInputs / mppt) : dcInputs;

                    numMpptTextBox.Text = mppt.ToString();
                    stringPerMpptTextBox.Text = inputsPerMppt.ToString();
                    numMpptTextBox.ReadOnly = true;
                    stringPerMpptTextBox.ReadOnly = true;
                    btnViewInverter.Enabled = true;
                }
                else
                {
                    // An inverter not found in the database unlocks the fields, so the typed
                    // counts are kept and saved on OK.
                    numMpptTextBox.ReadOnly = false;
                    stringPerMpptTextBox.ReadOnly = false;
                    btnViewInverter.Enabled = false;
                }
            }
            catch { }
            // The summary is refreshed even when the lookup threw, so it never shows an older
            // inverter's specs.
            UpdateSpecSummary();
        }

        private void cboModule_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnModuleChanged();
        }

        private void cboModule_Leave(object sender, EventArgs e)
        {
            OnModuleChanged();
        }

        private void OnModuleChanged()
        {
            try
            {
                string moduleName = cboModule.Text;
                if (!string.IsNullOrWhiteSpace(moduleName))
                {
                    // A module enables Edit whenever the lookup returns any record. Unlike
                    // inverters, there is no company-name check.
                    var data = DBUtils.GetModuleFromDB(moduleName);
                    btnEditModule.Enabled = (data != null);
                }
                else
                {
                    btnEditModule.Enabled = false;
                }
            }
            catch
            {
                // A lookup failure disables Edit rather than leaving it in its earlier state.
                btnEditModule.Enabled = false;
            }
            UpdateSpecSummary();
        }

        private void UpdateSpecSummary()
        {
            var parts = new System.Collections.Generic.List<string>();
            try
            {
                // Inverter specs come first and module wattage second. Blank names or records that
                // are not found add nothing.
                string invName = cboInverter?.Text;
                if (!string.IsNullOrWhiteSpace(invName))
                {
                    var data = DBUtils.GetInverterFromDB(invName);
                    if (data != null && !String.IsNullOrEmpty(data.companyName))
                    {
                        // Each inverter figure is shown only when its field is non-empty, which
                        // gives text like "100kW, 6 MPPT, 12 DC inputs".
                        string maxDc = !String.IsNullOrEmpty(data.maxDCPower) ? data.maxDCPower + "kW" : "";
                        string mppt = !String.IsNullOrEmpty(data.numMpptTrackers) ? data.numMpptTrackers + " MPPT" : "";
                        string inputs = !String.IsNullOrEmpty(data.DCInputers) ? data.DCInputers + " DC inputs" : "";
                        var invParts = new System.Collections.Generic.List<string>();
                        if (!string.IsNullOrEmpty(maxDc)) invParts.Add(maxDc);
                        if (!string.IsNullOrEmpty(mppt)) invParts.Add(mppt);
                        if (!string.IsNullOrEmpty(inputs)) invParts.Add(inputs);
                        if (invParts.Count > 0)
                            parts.Add(string.Join(", ", invParts));
                    }
                }

                string modName = cboModule?.Text;
                if (!string.IsNullOrWhiteSpace(modName))
                {
                    var data = DBUtils.GetModuleFromDB(modName);
                    // A module with Pmax 449.6 shows as "450W module", because F0 rounds to a
                    // whole number. A Pmax of zero or less is left out.
                    if (data != null && data.Pmax > 0)
                        parts.Add(data.Pmax.ToString("F0") + "W module");
                }
            }
            catch { }

            if (specSummaryLabel != null)
            {
                // The parts are joined with " | ". When neither part is present the label is
                // cleared.
                specSummaryLabel.Text = parts.Count > 0 ? string.Join(" | ", parts) : "";
            }
        }

        private void btnViewInverter_Click(object sender, EventArgs e)
        {
            try
            {
                var data = DBUtils.GetInverterFromDB(cboInverter.Text);
                if (data != null && !String.IsNullOrEmpty(data.companyName))
                {
                    using (var form = new InverterDataForm(data, false))
                    {
                        form.ShowDialog();
                    }
                    // After editing, the name list is reloaded and the previous text restored, so
                    // a renamed record appears in the list while the typed name stays.
                    string oldText = cboInverter.Text;
                    cboInverter.Items.Clear();
                    cboInverter.Items.AddRange(DBUtils.GetAllInverterNames().ToArray());
                    cboInverter.Text = oldText;
                    OnInverterChanged();
                }
            }
            catch { }
        }

        private void btnAddInverter_Click(object sender, EventArgs e)
        {
            try
            {
                // A new empty InverterData record is edited. Both inverter combos are then
                // reloaded, whether or not the form saved anything.
                var inv = new StringSizeForm.InverterData();
                using (var form = new InverterDataForm(inv, true))
                {
                    form.ShowDialog();
                }
                string[] names = DBUtils.GetAllInverterNames().ToArray();
                string oldText = cboInverter.Text;
                cboInverter.Items.Clear();
                cboInverter.Items.AddRange(names);
                cboInverter.Text = oldText;
                // The central inverter combo is refilled from the same name array, and its earlier
                // text is kept.
                string oldL2 = cboL2Inverter.Text;
                cboL2Inverter.Items.Clear();
                cboL2Inverter.Items.AddRange(names);
                cboL2Inverter.Text = oldL2;
            }
            catch { }
        }

        private void btnEditModule_Click(object sender, EventArgs e)
        {
            try
            {
                var data = DBUtils.GetModuleFromDB(cboModule.Text);
                if (data != null)
                {
                    // After the module edit the list is reloaded and the text restored. Then the
                    // summary picks up any change to Pmax.
                    using (var form = new ModuleDataForm(data, false))
                    {
                        form.ShowDialog();
                    }
                    string oldText = cboModule.Text;
                    cboModule.Items.Clear();
                    cboModule.Items.AddRange(DBUtils.GetAllModuleNames().ToArray());
                    cboModule.Text = oldText;
                    UpdateSpecSummary();
                }
            }
            catch { }
        }

        private void btnAddModule_Click(object sender, EventArgs e)
        {
            try
            {
                var mod = new PVModule();
                using (var form = new ModuleDataForm(mod, true))
                {
                    // The module list is refreshed only when the add form returns OK. The new
                    // module is selected when it has a full name.
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        cboModule.Items.Clear();
                        cboModule.Items.AddRange(DBUtils.GetAllModuleNames().ToArray());
                        if (!string.IsNullOrEmpty(mod.FullModuleName))
                        {
                            cboModule.Text = mod.FullModuleName;
                        }
                        UpdateSpecSummary();
                    }
                }
            }
            catch { }
        }

        private void ListOptimizerBlocks()
        {
            // The block list is rebuilt from scratch on each call, so it matches the drawing's
            // block table.
            cboOptimizerBlock.Items.Clear();
            System.Collections.Generic.List<string> blockNames = new System.Collections.Generic.List<string>();

            string savedBlock = ObteVio.Properties.Settings.Default.OptimizerBlock;
            // The saved block is imported from the template first, so a drawing that lacks it
            // still lists and selects it.
            if (!string.IsNullOrEmpty(savedBlock))
            {
                ImportOptimizerBlockFromTemplate(savedBlock);
            }

            using (var tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                foreach (ObjectId btrId in bt)
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;

                    // Names that start with "*" and layout blocks are skipped, which leaves only
                    // named user blocks.
                    if (!btr.Name.StartsWith("*") && !btr.IsLayout)
                    {
                        blockNames.Add(btr.Name);
                    }
                }
            }

            blockNames.Sort();

            foreach (var name in blockNames)
            {
                cboOptimizerBlock.Items.Add(name);
            }

            // The saved name is restored after the list is filled. The combo is editable, so the
            // text shows even if the import did not add the block.
            if (!string.IsNullOrEmpty(savedBlock))
            {
                cboOptimizerBlock.Text = savedBlock;
            }
        }

        private void btnSelectBlock_Click(object sender, EventArgs e)
        {
            // The selection form gets the document, database and editor, plus this dialog as its
            // owner.
            using (var form = new OptimizerBlockSelectionForm(mDoc, mDb, mEd, this))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    string selectedName = form.SelectedBlockName;
                    if (!string.IsNullOrEmpty(selectedName))
                    {
                        // The list is rebuilt before the chosen name is set, so a block added
                        // during selection shows in the items.
                        ListOptimizerBlocks();
                        cboOptimizerBlock.Text = selectedName;
                    }
                }
            }
        }

        private string GetOptimizerBlockTemplatePath()
        {
            // An empty setting defaults to "OptimizerBlockTemplate.dwg" in a "Branch" folder under
            // the user's application data. The folder is created if needed, and the path is kept
            // in Settings.
            string path = ObteVio.Properties.Settings.Default.OptimizerBlockTemplatePath;
            if (string.IsNullOrEmpty(path))
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branch");
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                path = System.IO.Path.Combine(dir, "OptimizerBlockTemplate.dwg");
                ObteVio.Properties.Settings.Default.OptimizerBlockTemplatePath = path;
            }
            return path;
        }

        private void SaveOptimizerBlockToTemplate(string blockName)
        {
            // An empty name does nothing, and OK only calls this method with a non-empty name.
            if (string.IsNullOrEmpty(blockName)) return;

            try
            {
                string templatePath = GetOptimizerBlockTemplatePath();

                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // A name missing from the drawing's block table returns early, and no template
                    // file is written.
                    if (!bt.Has(blockName)) return;

                    ObjectId sourceBtrId = bt[blockName];

                    var idCollection = new ObjectIdCollection();
                    idCollection.Add(sourceBtrId);

                    // A new database is created for each save, so the template file ends up
                    // holding only the block saved last.
                    using (var targetDb = new Database(true, true))
                    {
                        var idMapping = new IdMapping();
                        // Replace makes the cloned definition overwrite any same-named record in
                        // the target database.
                        mDb.WblockCloneObjects(
                            idCollection,
                            targetDb.BlockTableId,
                            idMapping,
                            DuplicateRecordCloning.Replace,
                            false);

                        // SaveAs writes the template in the current DWG format and replaces any
                        // earlier file at that path.
                        targetDb.SaveAs(templatePath, DwgVersion.Current);
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // A failure is reported on the command line and to telemetry. OK carries on and
                // closes.
                mEd.WriteMessage("\nNote: Could not save optimizer block to template: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchSettings.SaveOptimizerBlockToTemplate");
            }
        }

        private void ImportOptimizerBlockFromTemplate(string blockName)
        {
            if (string.IsNullOrEmpty(blockName)) return;

            try
            {
                using (var tr = mDb.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // If the drawing already has the block, nothing is imported, so its existing
                    // definition is never replaced.
                    if (bt.Has(blockName)) return;
                }

                string templatePath = GetOptimizerBlockTemplatePath();
                // With no template file yet, the method returns quietly and the block simply stays
                // unavailable.
                if (!System.IO.File.Exists(templatePath)) return;

                // An empty database is created for ReadDwgFile to fill from the template, and it
                // is disposed with the using block.
                using (var templateDb = new Database(false, true))
                {
                    templateDb.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, null);

                    ObjectIdCollection idsToCopy = new ObjectIdCollection();

                    using (var tr = templateDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        var bt = tr.GetObject(templateDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // The template may hold a different block from the one requested. In that
                        // case nothing is copied.
                        if (bt.Has(blockName))
                        {
                            idsToCopy.Add(bt[blockName]);
                        }
                    }

                    if (idsToCopy.Count > 0)
                    {
                        using (var tr = mDb.TransactionManager.StartTransaction())
                        {
                            IdMapping idMapping = new IdMapping();
                            // Ignore keeps any definition already in the drawing. The block table
                            // check above means there normally is none.
                            templateDb.WblockCloneObjects(
                                idsToCopy,
                                mDb.BlockTableId,
                                idMapping,
                                DuplicateRecordCloning.Ignore,
                                false);
                            tr.Commit();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An import failure is reported in the same way as a save failure, and loading the
                // block list continues.
                mEd.WriteMessage("\nNote: Could not import optimizer block from template: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchSettings.ImportOptimizerBlockFromTemplate");
            }
        }

        private void stringTagDelim1_textBox_TextChanged(object sender, EventArgs e)
        {
            // Every change to a tag slot or delimiter rebuilds the example tag, so the preview
            // matches the fields as they are edited.
            changeExampleTag();
        }

        private void stringTag2_comboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            changeExampleTag();
        }

        private void stringTagDelim2_textBox_TextChanged(object sender, EventArgs e)
        {
            changeExampleTag();
        }

        private void stringTag3_comboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            changeExampleTag();
        }
    }
}
