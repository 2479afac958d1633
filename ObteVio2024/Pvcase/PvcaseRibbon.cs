/*
 * Builds the "Leaf Ground Mount" ribbon tab and, when a "Leaf Solar" tab exists, adds Start and
 * Help panels to it. Install is idempotent: it returns early when a tab with TabId already exists,
 * and AugmentLeafSolarTab checks the Start panel's Id before adding. Every button built by
 * AddLargeButton or SmallButton carries a command name as CommandParameter and shares the single
 * DispatchCommand handler, which queues that command on the active document. TBD buttons pass
 * their label to the LEAFTBD command through the static _pendingTbdLabel: Execute sets it before
 * queuing the command, and LeafTbd reads and clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Adds the "Leaf Ground Mount" top-level tab - a workspace for the ground-mount PV layout
    /// and electrical design tools - and adds Start and Help panels to the "Leaf Solar" tab.
    /// Buttons that are not built yet raise LEAFTBD, which reports what is pending.
    /// </summary>
    public static partial class PvcaseRibbon
    {
        internal const string TabId = "LEAF_GM_TAB";
        internal const string TabTitle = "Leaf Ground Mount";
        /// <summary>
        /// This is one static slot shared by all documents. Execute sets it just before queuing
        /// LEAFTBD, so the command that runs later can read which button was pressed.
        /// </summary>
        private static string _pendingTbdLabel;
        private const string LeafSolarStartPanelId = "LEAF_SOLAR_START_PANEL";
        private const string LeafSolarHelpPanelId = "LEAF_SOLAR_HELP_PANEL";

        /// <summary>
        /// This reads and clears the slot, so a second call returns null and LeafTbd falls back to
        /// its placeholder text.
        /// </summary>
        internal static string ConsumePendingTbdLabel()
        {
            string label = _pendingTbdLabel;
            _pendingTbdLabel = null;
            return label;
        }

        /// <summary>
        /// Returns false when the ribbon does not exist yet or when building the tab throws.
        /// Returns true when the tab was added or is already present.
        /// </summary>
        public static bool Install()
        {
            try
            {
                RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    return false;
                }
                foreach (RibbonTab existing in ribbon.Tabs)
                {
                    if (existing != null && existing.Id == TabId)
                    {
                        // An existing tab returns at once, so the Leaf Solar panels are not added
                        // again either.
                        return true;
                    }
                }

                var tab = new RibbonTab { Id = TabId, Title = TabTitle, Name = TabTitle, IsVisible = true };
                // The panels appear in the order they are added here, from left to right.
                tab.Panels.Add(BuildWorkspacePanel());
                tab.Panels.Add(BuildActionsPanel());
                tab.Panels.Add(BuildElectricalPanel());
                tab.Panels.Add(BuildLayoutPanel());
                tab.Panels.Add(BuildToolsPanel());
                tab.Panels.Add(BuildOtherPanel());
                ribbon.Tabs.Add(tab);
                // This runs only after the new tab has been added. AugmentLeafSolarTab swallows
                // its own failures, so Install still returns true.
                AugmentLeafSolarTab(ribbon);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static void AugmentLeafSolarTab(RibbonControl ribbon)
        {
            try
            {
                RibbonTab tab = null;
                foreach (RibbonTab existing in ribbon.Tabs)
                {
                    // The tab is matched by Title or by Name, ignoring case. The first match wins.
                    if (existing != null && (string.Equals(existing.Title, "Leaf Solar", StringComparison.OrdinalIgnoreCase) || string.Equals(existing.Name, "Leaf Solar", StringComparison.OrdinalIgnoreCase)))
                    {
                        tab = existing;
                        break;
                    }
                }
                if (tab == null) return;
                foreach (RibbonPanel existingPanel in tab.Panels)
                {
                    // Only the Start panel's Id is checked. When it is found, the Help panel is
                    // taken to be present as well, and nothing is added.
                    if (existingPanel?.Source?.Id == LeafSolarStartPanelId) return;
                }
                // Index 0 puts Start as the first panel of the tab; Help is appended as the last.
                tab.Panels.Insert(0, BuildLeafSolarStartPanel());
                tab.Panels.Add(BuildLeafSolarHelpPanel());
            }
            catch (System.Exception)
            {
                // Never let the optional panels prevent the command ribbon from loading.
            }
        }

        private static RibbonPanel BuildLeafSolarStartPanel()
        {
            RibbonPanelSource src = NewPanelSource("Start");
            src.Id = LeafSolarStartPanelId;
            AddLargeButton(src, "Workflow\npalette", "LEAFPALETTE");
            AddLargeButton(src, "Try a\nsample", "LEAFSAMPLE");
            AddLargeButton(src, "Generate\nlayout", "LEAFGENERATE");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanel BuildWorkspacePanel()
        {
            RibbonPanelSource src = NewPanelSource("Workspace");
            AddLargeButton(src, "Frame & park\nsettings", "LEAFFRAME");
            AddLargeButton(src, "Layout generation\nsettings", "LEAFLAYOUTSETTINGS");
            AddLargeButton(src, "Import\nterrain", "LEAFIMPORTLANDXML");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanel BuildElectricalPanel()
        {
            RibbonPanelSource src = NewPanelSource("Electrical design");
            AddLargeButton(src, "Electrical\nDesign", "LEAFELECDESIGN");
            AddLargeButton(src, "Cabling\nredesign", "LEAFCABLEVIEW");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanel BuildLayoutPanel()
        {
            RibbonPanelSource src = NewPanelSource("Layout");
            AddLargeButton(src, "Layout\ninformation", "LEAFLAYOUTINFO");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanelSource NewPanelSource(string title)
        {
            // The title doubles as the panel source's Name.
            return new RibbonPanelSource { Title = title, Name = title };
        }

        /// <summary>Big stacked text-only button.</summary>
        private static void AddLargeButton(RibbonPanelSource src, string text, string param)
        {
            RibbonItemCollection items = src.Items;
            var button = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = false,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = PvcaseRibbon.DispatchCommand.Instance,
                CommandParameter = param
            };
            items.Add(button);
        }

        /// <summary>Small text-only button.</summary>
        private static RibbonButton SmallButton(string text, string param)
        {
            return new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = false,
                Size = RibbonItemSize.Standard,
                CommandHandler = PvcaseRibbon.DispatchCommand.Instance,
                CommandParameter = param
            };
        }

        /// <summary>Parameter for a not-yet-built button - reported by LEAFTBD.</summary>
        private static string Tbd(string label)
        {
            // For example, Tbd("Trackers") gives "TBD|Trackers". Execute strips the four-character
            // prefix to recover the label.
            return "TBD|" + label;
        }

        /// <summary>
        /// Dispatches a ribbon click. ESC+ESC cancels any running command before the new one
        /// starts; TBD buttons record their label first so LEAFTBD reports which one was pressed.
        /// </summary>
        private sealed class DispatchCommand : ICommand
        {
            /// <summary>
            /// The handler is stateless, so a single instance serves every button.
            /// </summary>
            public static readonly DispatchCommand Instance = new DispatchCommand();
            /// <summary>
            /// Buttons are always enabled; CanExecuteChanged is never raised.
            /// </summary>
            public bool CanExecute(object parameter) => true;
            public event System.EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                Autodesk.AutoCAD.ApplicationServices.Document dispatchDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (dispatchDoc == null) return;
                // A null or non-string parameter becomes "" and the click does nothing.
                string cmd = (parameter as string) ?? "";
                if (cmd.StartsWith("TBD|", StringComparison.Ordinal))
                {
                    // The label is stored before the command is queued, so it is already there
                    // when LEAFTBD runs.
                    _pendingTbdLabel = cmd.Substring(4);
                    dispatchDoc.SendStringToExecute("LEAFTBD\n", true, false, false);
                }
                else if (!string.IsNullOrEmpty(cmd))
                {
                    // The two ESC characters cancel a running command or prompt, and the newline
                    // submits the command name. For example, "LEAFFRAME" is sent as ESC ESC
                    // "LEAFFRAME\n".
                    dispatchDoc.SendStringToExecute("\u001b\u001b" + cmd + "\n", true, false, false);
                }
            }
        }
    }

    /// <summary>Reports that a PVcase-mirroring ribbon button has no backing implementation yet.</summary>
    public class PvcaseTbdCommand
    {
        /// <summary>
        /// AutoCAD runs this method when LEAFTBD is entered, which includes when DispatchCommand
        /// queues it.
        /// </summary>
        [CommandMethod("LEAFTBD")]
        public void LeafTbd()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTBD"))
            {
                // Consuming the label clears it, so a later LEAFTBD typed by hand shows the
                // placeholder instead of a stale label.
                string label = PvcaseRibbon.ConsumePendingTbdLabel();
                if (string.IsNullOrEmpty(label)) label = "(button label not recorded)";
                ed.WriteMessage("\n[LEAFTBD] Mirrors PVcase " + label +
                    ". Implementation pending - see .planning/PVCASE_UI_SHELL_INVENTORY.md for the build order.\n");
                // The event is always recorded as Succeeded, and it carries the label or the
                // placeholder text.
                Test1.Telemetry.Telemetry.TrackEvent("LEAFTBD", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" }, { "tbd_label", label }
                });
            }
        }
    }

}
