/*
 * Describes a step-by-step guided demo as data: an ordered list of pages, each identified by an
 * integer FormNumber and carrying a title, two optional text paragraphs and four buttons, each
 * given as a label, an action name and a visibility flag. runDemo saves the application settings
 * and opens a DemoForm at the page number held in the DemoFormNumber setting, so the starting page
 * comes from persisted settings rather than from this class. GetFormConfigs turns the list into a
 * lookup from FormNumber to page. Some page text embeds the string length from settings and the
 * static counters numPanelGroups and stringsAdded, all read once when a DemoCmd object is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using System.Drawing;
using ObteVio;
using System.Windows.Controls;

namespace ObteVio
{
    /// <summary>
    /// Holds two kinds of state with different lifetimes. The page catalogue is an instance field,
    /// rebuilt with fresh text each time a DemoCmd is constructed. The counters below are static,
    /// so every DemoCmd object sees the same values, and those values last for the life of the
    /// process. Neither kind is written to the settings store by this class; only runDemo touches
    /// settings, and only to save them.
    /// </summary>
    public class DemoCmd
    {
        /// <summary>
        /// One page of the demo. Every property is a plain auto-property with a public setter, and
        /// the class supplies no defaults. An entry that left a property out would get null for
        /// strings, false for flags, which hides that element, and 0 for FormNumber, which would
        /// collide with the existing page 0 when GetFormConfigs builds its dictionary. The entries
        /// in the list below set all nineteen properties explicitly.
        /// </summary>
        public class DemoFormConfig
        {
            /// <summary>
            /// A human-readable label for the page, not an identifier. Several names repeat:
            /// "AddPanels error" labels both -7 and -700, "Solve error" both -10 and -1000, and
            /// "AddInverters error" labels -12, -1200, -13 and -1300. Any code that must find one
            /// particular page therefore has to use FormNumber, which GetFormConfigs uses as the
            /// key.
            /// </summary>
            public string FormName { get; set; }
            /// <summary>
            /// The page key, and it must be unique across the list or GetFormConfigs throws. Main
            /// steps use 1 to 22 in walk order, plus one page numbered 0. An error page for step N
            /// uses -N, and its troubleshooting page uses -N times 100. For example, the
            /// StringSizer step is 2, its error page -2 and its troubleshooting page -200. Likewise
            /// Solve is step 10, with pages -10 and -1000.
            /// </summary>
            public int FormNumber { get; set; }
            /// <summary>
            /// The page heading, shown as given. The "Add panels" and "Stringing" titles are
            /// written as interpolated strings with no placeholders, which produces the same text
            /// as ordinary string literals.
            /// </summary>
            public string Title { get; set; }
            /// <summary>
            /// The first body paragraph. On pages 3, 7 and 10 it embeds the NumPanelsInSequence
            /// setting, on page 6 numPanelGroups, and on page 11 stringsAdded. Each value is
            /// captured once, while the list initializer runs. For example, if the setting is 18
            /// when a DemoCmd is built, page 3 reads "string length of 18!" and keeps saying 18
            /// even after the setting changes to 20. Only a newly constructed DemoCmd picks up 20.
            /// </summary>
            public string Subtext1Content { get; set; }
            /// <summary>
            /// Set to true on every entry in the list, so the first paragraph is always shown.
            /// </summary>
            public bool Subtext1Visible { get; set; }
            /// <summary>
            /// The second body paragraph. Text is supplied even where Subtext2Visible is false, for
            /// example on every troubleshooting page. The content and the flag are independent, so
            /// changing one does not affect the other.
            /// </summary>
            public string Subtext2Content { get; set; }
            /// <summary>
            /// False on all eight troubleshooting pages (-200 through -1900) and on the error pages
            /// -2, -5 and -7. True on the error pages -10, -12, -13, -18 and -19, and on every
            /// positive or zero page.
            /// </summary>
            public bool Subtext2Visible { get; set; }
            /// <summary>
            /// The label of the first button, which is "Back" on every entry regardless of which
            /// action it triggers.
            /// </summary>
            public string Button1Name { get; set; }
            /// <summary>
            /// The action name for the first button, carried as text. A misspelling is therefore
            /// not caught at compile time. Step pages use "DecrementCounter", error pages (-N) use
            /// "ReturnFromError" and troubleshooting pages (-N times 100) use
            /// "ReturnFromTroubleshoot". So the same "Back" label maps to three different actions
            /// depending on the kind of page.
            /// </summary>
            public string Button1Function { get; set; }
            /// <summary>
            /// False only on page 1, the welcome page, which has no earlier step. True on every
            /// other entry.
            /// </summary>
            public bool Button1Visible { get; set; }
            /// <summary>
            /// The label of the middle button. It varies more than the other two and is often set
            /// only as a placeholder such as "Options" while the button is hidden.
            /// </summary>
            public string Button2Name { get; set; }
            /// <summary>
            /// The middle button's action name. Every entry whose value is "None" also has
            /// Button2Visible false. On error pages the value is "Troubleshoot", which is also used
            /// on the result pages 11 and 20. Page 1 uses "OpenDWG" visibly, while page 5 carries
            /// "OpenDWG" with the button hidden.
            /// </summary>
            public string Button2Function { get; set; }
            /// <summary>
            /// Hidden on every troubleshooting page except -500, where it stays visible with the
            /// "Troubleshoot" action. Also hidden wherever the action is "None", and on page 5.
            /// </summary>
            public bool Button2Visible { get; set; }
            /// <summary>
            /// The third button's label, which is separate from its action. Page 19 is labeled
            /// "Next" but its action is "CableExport". Page 14 is labeled "Homeruns" with action
            /// "Homerun", and pages 21 and 22 are labeled "Finish" with action "CommandList".
            /// Changing a label does not change what the button does.
            /// </summary>
            public string Button3Name { get; set; }
            /// <summary>
            /// The third button's action name. On step pages it is either "IncrementCounter" or the
            /// name of the step's command, such as "StringSizer" or "Solve". On negative pages it
            /// repeats Button1Function, so both buttons lead the same way. Page 0 alone uses
            /// "IncrementCounterTwice".
            /// </summary>
            public string Button3Function { get; set; }
            /// <summary>
            /// Set to true on every entry, so a third button is always present.
            /// </summary>
            public bool Button3Visible { get; set; }
            /// <summary>
            /// "Reset Demo" on every entry in the list.
            /// </summary>
            public string ResetName { get; set; }
            /// <summary>
            /// "ResetToStart" on every entry, so the reset action is the same from any page,
            /// including error and troubleshooting pages.
            /// </summary>
            public string ResetFunction { get; set; }
            /// <summary>
            /// True on every entry, so the reset button is available on every page.
            /// </summary>
            public bool ResetVisible { get; set; }
        }

        /// <summary>
        /// Shared panel-group count, starting at 0. Page 6's first paragraph reads it when a
        /// DemoCmd is constructed. A value assigned after that is not seen by an existing DemoCmd's
        /// catalogue, only by one built later.
        /// </summary>
        public static int numPanelGroups = 0;
        /// <summary>
        /// Held as text rather than a number and starts as an empty string. Being static, it is
        /// shared by all DemoCmd objects and keeps its value only until the process ends.
        /// </summary>
        public static string numPanelsAdded = "";
        /// <summary>
        /// Text value starting empty, shared across all DemoCmd instances for the life of the
        /// process like the other static fields.
        /// </summary>
        public static string panelGroupAddedTo = "";
        /// <summary>
        /// Shared string count, starting at 0. It is embedded in page 11's first paragraph at the
        /// moment a DemoCmd is constructed, so that page shows the value as it was then.
        /// </summary>
        public static int stringsAdded = 0;
        /// <summary>
        /// Static integer counter starting at 0, shared by every DemoCmd and reset only when the
        /// process restarts.
        /// </summary>
        public static int numCablesSized = 0;
        /// <summary>
        /// Starts false. Being a static field, its value is lost when the process ends, unlike
        /// DemoFormNumber, which lives in the saved settings.
        /// </summary>
        public static bool demoActive = false;

        /// <summary>
        /// Opens the demo window at the stored page. This method does not read formConfigs itself.
        /// It only passes the stored page number to DemoForm's constructor.
        /// </summary>
        public void runDemo()
        {
            // Writes the current in-memory values of the application settings to their store
            // before the window is created. Anything changed earlier in the session, including
            // DemoFormNumber, is therefore persisted at this point.
            Properties.Settings.Default.Save();
            // The page number comes from the DemoFormNumber setting rather than a fixed value. The
            // page the window receives is whatever that setting holds when runDemo runs, including
            // a value left from an earlier session.
            DemoForm demoForm = new DemoForm(Properties.Settings.Default.DemoFormNumber);
            // The form is kept only in a local variable, so runDemo holds no reference to the
            // window once this call returns.
            demoForm.Show();
        }

        /// <summary>
        /// The catalogue, built by an instance field initializer every time a DemoCmd is
        /// constructed, so its interpolated text reflects the settings and static counters at that
        /// moment. Entries run in walk order, with each step's error page and troubleshooting page
        /// placed right after it. Page 0 sits between 6 and 7. Only steps 2, 5, 7, 10, 12, 13, 18
        /// and 19 have negative pages. Position in the list does not matter to lookups, which go
        /// through FormNumber.
        /// </summary>
        private List<DemoFormConfig> formConfigs = new List<DemoFormConfig>
        {
            new DemoFormConfig
            {
                // Page 1, the entry point of the walk. Its Back button is hidden, and its middle
                // button is the visible "OpenDWG" action, labeled with a drawing file name.
                FormName = "Welcome",
                FormNumber = 1,
                Title = "Welcome to the Branch Demo",
                Subtext1Content = "Your feeback is needed to improve Branch, so click the *Report Bug* link to report any issues throughout this demo. If at any point you close the demo, just re-call the 'BranchDemo' command and your progress will persist. To reset the demo, just press the *Reset Demo* button. ",
                Subtext1Visible = true,

                Subtext2Content = "If this is your first time using Branch, click the *branch_demo.dwg* button to open a sample layout of solar panels for a more predictable demo experience. Otherwise, just press the *Next* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = false,

                Button2Name = "branch_demo.dwg",
                Button2Function = "OpenDWG",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Define",
                FormNumber = 2,
                Title = "Define your project",
                Subtext1Content = "Branch uses Lawrence-Berkely National Labs' PVTools to find the longest possible string based on your hardware and NEC.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *OpenPVTools* button to learn more about PVTools, or click the *StringSizer* button to call the 'StringSizer' command to define your project hardware and determine an optimal String Size.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Open PVTools",
                Button2Function = "OpenPVTools",
                Button2Visible = true,

                Button3Name = "StringSizer",
                Button3Function = "StringSizer",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "StringSizer error",
                FormNumber = -2,
                Title = "Hmm... Your 'StringSizer' command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "Click *Try Again* ",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "StringSizer troublehoot",
                FormNumber = -200,
                Title = "Let's troubleshoot your 'StringSizer' error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "Click next to call the StringSizer command. Don't worry if your drawing is empty still, we'll open something in the next step.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "String sizer results",
                FormNumber = 3,
                Title = "'StringSizer' results",
                Subtext1Content = $"Looks like you settled on a string length of {Properties.Settings.Default.NumPanelsInSequence}!",
                Subtext1Visible = true,

                Subtext2Content = " If you're unhappy with this String Size, click the *Recalculate* button to try again. Click the *Next* button to move to the next step.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Recalculate",
                Button2Function = "StringSizer",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Settings",
                FormNumber = 4,
                Title = "Adjust Branch settings",
                Subtext1Content = "Let's configure the settings for this demo drawing. You will likely need to adjust these when working on your own drawings.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *StringOptions* button to call the 'StringOptions' command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Skip",
                Button2Function = "IncrementCounter",
                Button2Visible = true,

                Button3Name = "StringOptions",
                Button3Function = "StringOptions",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "PanelGroups",
                FormNumber = 5,
                Title = "Create Panel Groups",
                Subtext1Content = "Before generating our strings, we need to break our blank panel layout into Panel Groups that will each be strung independently.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *PanelGroupCreate* button to call the 'PanelGroupCreate' command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "example.dwg",
                Button2Function = "OpenDWG",
                Button2Visible = false,

                Button3Name = "PanelGroupCreate",
                Button3Function = "PanelGroupCreate",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "PanelGroupCreate error",
                FormNumber = -5,
                Title = "Hmm... Your 'PanelGroupCreate' command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,
                Subtext2Content = "Click next to call the PanelGroupCreate command.",
                Subtext2Visible = false,
                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,
                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,
                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,
                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "PanelGroupCreate troubleshoot",
                FormNumber = -500,
                Title = "Let's troubleshoot your PanelGroupCreate error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,
                Subtext2Content = "Click next to call the PanelGroupCreate command.",
                Subtext2Visible = false,
                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,
                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,
                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,
                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "PanelGroupCreate results",
                FormNumber = 6,
                Title = "'PanelGroupCreate' results",
                Subtext1Content = $"Looks like you created {numPanelGroups} panel groups! ",
                Subtext1Visible = true,
                Subtext2Content = "Click the *Next* button.",
                Subtext2Visible = true,
                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,
                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,
                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,
                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Verify +/-",
                FormNumber = 0,
                Title = "Verify +/- for each group",
                Subtext1Content = "If, for example, one of your Panel Groups is labeled as 'Group 3 [174]: -6/+2', this would mean that Panel Group 3 contains 174 panels and would require you to remove 6 panels or add 2 panels to leave no remainder according to the string length seleected by PVTools.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *Next* button to call the 'AddPanels' command to add the panels to a PanelGroup that needs them (contains a value for +).",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "Next",
                Button3Function = "IncrementCounterTwice",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Add panels",
                FormNumber = 7,
                Title = $"Add panels",
                Subtext1Content = $"Based on your string length of {Properties.Settings.Default.NumPanelsInSequence}, your Panel Groups have been labeled with a +/- indicating the number of panels to add/remove to match your string length.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *Next* button to call the 'AddPanels' command to add the panels to a Panel Group that needs them (contains a value for +).",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "AddPanels",
                Button3Function = "AddPanels",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddPanels error",
                FormNumber = -7,
                Title = "Hmm... Your AddPanels command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "Click the next button to call the AddPanels command.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddPanels error",
                FormNumber = -700,
                Title = "Let's troubleshoot your 'AddPanels' error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "Click the next button to call the AddPanels command.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Add panels results",
                FormNumber = 8,
                Title = "'AddPanels' results",
                Subtext1Content = "Looks like you successfully added panels!",
                Subtext1Visible = true,

                Subtext2Content = "Let's try removing panels in the next step. Click the *Next* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Remove panels",
                FormNumber = 9,
                Title = "Remove panels",
                Subtext1Content = "To remove panels, you'll need to delete the existing Panel Group and the panels you want to remove. Then, just recreate the Panel Group by calling 'PanelGroupCreate'.",
                Subtext1Visible = true,

                Subtext2Content = "Go ahead and close this window to try. When you're done, call the 'BranchDemo' command again and you'll be brought back here.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Close",
                Button2Function = "CloseFormRemovePanel",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Stringing",
                FormNumber = 10,
                Title = $"Stringing",
                Subtext1Content = $"Now that we're happy with our arrays, we can string our panels. The string size of {Properties.Settings.Default.NumPanelsInSequence} we determined earlier will be remembered.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *Solve* button to call the 'Solve' command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "Solve",
                Button3Function = "Solve",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Solve error",
                FormNumber = -10,
                Title = "Hmm... Your Solve command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "Click next to call solve and auto-string your panelgroups. Don't worry if you see some strange results, we might need to do some tuning.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Solve error",
                FormNumber = -1000,
                Title = "Let's troubleshoot your 'Solve' error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "Click next to call solve and auto-string your panelgroups. Don't worry if you see some strange results, we might need to do some tuning.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Solve results",
                FormNumber = 11,
                Title = "'Solve' results",
                Subtext1Content = $"Looks like you added {stringsAdded} strings to your project!",
                Subtext1Visible = true,

                Subtext2Content = "If something looks funny, click the *Troubleshoot* button. Otherwise, click the *Next* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Add inverters",
                FormNumber = 12,
                Title = "Add inverters",
                Subtext1Content = "All these strings need inverters to tie back to. If you're unsure how many inverters will be needed, let's just add one at a time.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *AddInverter* button to call the 'AddInverter' command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "AddInverter",
                Button3Function = "AddInverter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddInverters error",
                FormNumber = -12,
                Title = "Hmm... Your 'AddInverters' command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "Click the next button to call the AddInverter command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddInverters error",
                FormNumber = -1200,
                Title = "Let's troubleshoot your 'AddInverters' error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "Click the next button to call the AddInverter command.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Add inverter results",
                FormNumber = 13,
                Title = "'AddInverter' results",
                Subtext1Content = "Looks like you added inverter(s) to your project!",
                Subtext1Visible = true,

                Subtext2Content = "We'll add the rest of the inverters in a subsequent step. Click the *Next* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Add inverter",
                Button2Function = "AddInverterLoop",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddInverters error",
                FormNumber = -13,
                Title = "Hmm... Your 'AddInverters' command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "If you didn't add enough inverters to grab every string, click the add inverter button to add another inverter. If you're done, click next.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddInverters error",
                FormNumber = -1300,
                Title = "Let's troubleshoot your 'AddInverters' error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "If you didn't add enough inverters to grab every string, that's ok. Click the *Next* button.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Homeruns",
                FormNumber = 14,
                Title = "Creating Homeruns",
                Subtext1Content = "All that's missing now are the Homeruns from the +/- ends of each string back to the inverter.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *Homeruns* button to call the 'Homeruns' command. To adjust how these Homeruns appear, click the *HomeRunOptions* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "HomeRunOptions",
                Button2Function = "HomeRunOptions",
                Button2Visible = true,

                Button3Name = "Homeruns",
                Button3Function = "Homerun",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Homerun results",
                FormNumber = 15,
                Title = "'Homeruns' results",
                Subtext1Content = "Looks like you added Homeruns to your project!",
                Subtext1Visible = true,

                Subtext2Content = "If you want to try minimizing the homerun lengths, click the *Move Inverter* button. If everything looks good, click the *Next* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Move Inverter",
                Button2Function = "MoveInverter",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "AddAllInverters",
                FormNumber = 16,
                Title = "Cable type",
                Subtext1Content = "Now lets add the rest of our inverters automatically. Branch will optimize their strings and locations to minimize cable distance.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *AddAllInverters* button to perform the 'AddAllInverters' command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "AddAllInverters",
                Button3Function = "AddAllInverters",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Inverter Balancing",
                FormNumber = 17,
                Title = "Inverter Balancing",
                Subtext1Content = "The string association with the project's inverters happens automatically, but you can use the Inverter Balancing form to swap strings between inverters.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *InvBalance* button to perform the 'InvBalance' command and move strings between inverters.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "InvBalance",
                Button3Function = "InvBalance",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Cable type",
                FormNumber = 18,
                Title = "Cable type",
                Subtext1Content = "Now it's time to see how much cable we have here, but first we need to size it based on this project's cable type.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *CableType* button to perform the 'CableType' command and set this project's cable type.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "CableType",
                Button3Function = "CableType",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "CableType error",
                FormNumber = -18,
                Title = "Hmm... Your 'CableType' command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "Click next to perform the CableType command and set this project's cable type.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "CableType error",
                FormNumber = -1800,
                Title = "Let's troubleshoot your 'CableType' error.",
                Subtext1Content = "--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "Click next to perform the CableType command and set this project's cable type.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "CableType results",
                FormNumber = 19,
                Title = "CableType results",
                Subtext1Content = "Looks like you sucessfully chose a Cable Type for this project! Now its time to size our cable.",
                Subtext1Visible = true,

                Subtext2Content = "Click the *CableExport* button to call the 'CableExport' command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "Next",
                Button3Function = "CableExport",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "CableExport error",
                FormNumber = -19,
                Title = "Hmm... Your 'CableExport' command didn't work.",
                Subtext1Content = "Click the *Troubleshoot* button to view a list of common issues and corrective actions you can take. Press the *Try Again* button when you're ready to retry the command.",
                Subtext1Visible = true,

                Subtext2Content = "Click next to call the CableExport command.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "ReturnFromError",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Try again",
                Button3Function = "ReturnFromError",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "CableExport error",
                FormNumber = -1900,
                Title = "Let's troubleshoot your 'CableExport' error.",
                Subtext1Content = "C--Insert common issues here--",
                Subtext1Visible = true,

                Subtext2Content = "Click next to call the CableExport command.",
                Subtext2Visible = false,

                Button1Name = "Back",
                Button1Function = "ReturnFromTroubleshoot",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = false,

                Button3Name = "Try again",
                Button3Function = "ReturnFromTroubleshoot",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            }, 
            new DemoFormConfig
            {
                FormName = "CableExport results",
                FormNumber = 20,
                Title = "CableExport results",
                Subtext1Content = "Looks like you sucessfully sized cables!",
                Subtext1Visible = true,

                Subtext2Content = "If you feel the cables aren't the correct size, click the *Troubleshoot* button. Otherwise, click the *Next* button.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Troubleshoot",
                Button2Function = "Troubleshoot",
                Button2Visible = true,

                Button3Name = "Next",
                Button3Function = "IncrementCounter",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "ReOpt Analysis",
                FormNumber = 21,
                Title = "ReOpt Analysis",
                Subtext1Content = "With the design complete, .",
                Subtext1Visible = true,

                Subtext2Content = "Please remember to tell us what you think via the *Bug Report* link, or call the 'BugReport' command to open an external link to our feedback form.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "Finish",
                Button3Function = "CommandList",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            },
            new DemoFormConfig
            {
                FormName = "Finished",
                FormNumber = 22,
                Title = "Finished",
                Subtext1Content = "Remember you can always find the Branch commands using the 'CommandList' command. We recommend restarting this demo with your own panel layout to get your settings properly tuned for your drawing standards.",
                Subtext1Visible = true,

                Subtext2Content = "Please remember to tell us what you think via the *Bug Report* link, or call the 'BugReport' command to open an external link to our feedback form.",
                Subtext2Visible = true,

                Button1Name = "Back",
                Button1Function = "DecrementCounter",
                Button1Visible = true,

                Button2Name = "Options",
                Button2Function = "None",
                Button2Visible = false,

                Button3Name = "Finish",
                Button3Function = "CommandList",
                Button3Visible = true,

                ResetName = "Reset Demo",
                ResetFunction = "ResetToStart",
                ResetVisible = true
            }
        };

        /// <summary>
        /// Builds a new dictionary on each call, so adding or removing keys in the returned
        /// dictionary leaves formConfigs unchanged. The DemoFormConfig objects themselves are
        /// shared with the list, though, so setting a property on a page obtained here changes that
        /// page for every later call on the same DemoCmd.
        /// </summary>
        public Dictionary<int, DemoFormConfig> GetFormConfigs()
        {
            // ToDictionary throws ArgumentException if two entries share a FormNumber. The 39
            // numbers in the list are all distinct, so any new page needs an unused number.
            // Reading a number that has no page, such as -4, through the dictionary indexer throws
            // KeyNotFoundException, while TryGetValue returns false instead.
            return formConfigs.ToDictionary(config => config.FormNumber);
        }
    }
}
