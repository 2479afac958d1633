/*
 * Adds a "Leaf Ground Mount" tab to the AutoCAD ribbon and extends an existing "Leaf Solar" tab
 * with extra panels. Every button shares one command handler, and each button's CommandParameter
 * carries the command to run. Parameters beginning with "TBD|" store their label in a static field
 * and run LEAFTBD, whose handler reads and clears that label through ConsumePendingTbdLabel. Any
 * other non-empty parameter is sent to the active document as a command line. Install is designed
 * to be called repeatedly: it does nothing once the tab exists, and any ribbon error makes it
 * return false.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObteVio.Pvcase
{
    public static partial class PvcaseRibbon
    {
        /// <summary>
        /// Install looks for this id to decide whether the tab is already present.
        /// </summary>
        internal const string TabId = "LEAF_GM_TAB";
        internal const string TabTitle = "Leaf Ground Mount";

        /// <summary>
        /// Holds the label between a TBD click and the LEAFTBD command, and is cleared once it is
        /// read.
        /// </summary>
        private static string? _pendingTbdLabel;
        /// <summary>
        /// The Start panel is tagged with this id so a second augmentation finds it and does not
        /// insert it twice.
        /// </summary>
        private const string LeafSolarStartPanelId = "LEAF_SOLAR_START_PANEL";
        private const string LeafSolarHelpPanelId = "LEAF_SOLAR_HELP_PANEL";

        /// <summary>
        /// Called by the LEAFTBD handler to retrieve which stub button fired, so the message describes
        /// the PVcase intent precisely rather than just repeating the AutoCAD command name.
        /// </summary>
        internal static string? ConsumePendingTbdLabel()
        {
            // Reading and clearing the label together means a later LEAFTBD that was not started
            // by a button finds no label.
            var label = _pendingTbdLabel;
            _pendingTbdLabel = null;
            return label;
        }

        public static bool Install()
        {
            try
            {
                // There is no ribbon yet (for example before the UI has loaded), so report failure
                // and let the caller try again.
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    return false;
                }

                foreach (RibbonTab existing in ribbon.Tabs)
                {
                    if (existing != null && existing.Id == TabId)
                    {
                        // The tab already exists, so nothing is rebuilt and the Leaf Solar tab is
                        // not augmented again.
                        return true;
                    }
                }

                var tab = new RibbonTab { Id = TabId, Title = TabTitle, Name = TabTitle, IsVisible = true };
                tab.Panels.Add(BuildWorkspacePanel());
                tab.Panels.Add(BuildActionsPanel());
                tab.Panels.Add(BuildElectricalPanel());
                tab.Panels.Add(BuildLayoutPanel());
                tab.Panels.Add(BuildToolsPanel());
                tab.Panels.Add(BuildOtherPanel());

                // The Leaf Solar tab is augmented only after this tab is added, and only on the
                // call that creates it.
                ribbon.Tabs.Add(tab);
                AugmentLeafSolarTab(ribbon);
                return true;
            }
            catch (Exception)
            {
                // Any ribbon exception is reported as false rather than thrown.
                return false;
            }
        }

        private static void AugmentLeafSolarTab(RibbonControl ribbon)
        {
            try
            {
                RibbonTab? leafSolar = null;
                foreach (RibbonTab existing in ribbon.Tabs)
                {
                    if (existing is null)
                    {
                        continue;
                    }

                    // The tab is matched by Title or Name, ignoring case. The first match wins.
                    if (string.Equals(existing.Title, "Leaf Solar", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(existing.Name, "Leaf Solar", StringComparison.OrdinalIgnoreCase))
                    {
                        leafSolar = existing;
                        break;
                    }
                }

                if (leafSolar is null)
                {
                    return;
                }

                foreach (RibbonPanel existingPanel in leafSolar.Panels)
                {
                    if (existingPanel?.Source?.Id == LeafSolarStartPanelId)
                    {
                        return;
                    }
                }

                // Start goes in front of the tab's existing panels and Help goes after them.
                leafSolar.Panels.Insert(0, BuildLeafSolarStartPanel());
                leafSolar.Panels.Add(BuildLeafSolarHelpPanel());
            }
            catch (Exception)
            {
            }
        }

        private static RibbonPanel BuildLeafSolarStartPanel()
        {
            var src = NewPanelSource("Start");
            // The id lets AugmentLeafSolarTab detect that the panel is already installed.
            src.Id = LeafSolarStartPanelId;

            AddLargeButton(src, "Workflow\npalette", "LEAFPALETTE");
            AddLargeButton(src, "Try a\nsample", "LEAFSAMPLE");
            AddLargeButton(src, "Generate\nlayout", "LEAFGENERATE");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanel BuildWorkspacePanel()
        {
            var src = NewPanelSource("Workspace");
            AddLargeButton(src, "Frame & park\nsettings", "LEAFFRAME");
            AddLargeButton(src, "Layout generation\nsettings", "LEAFLAYOUTSETTINGS");
            AddLargeButton(src, "Import\nterrain", "LEAFKMLIMPORT");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanel BuildElectricalPanel()
        {
            var src = NewPanelSource("Electrical design");
            AddLargeButton(src, "Electrical\nDesign", "LEAFELECDESIGN");
            AddLargeButton(src, "Cabling\nredesign", "LEAFCABLEVIEW");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanel BuildLayoutPanel()
        {
            var src = NewPanelSource("Layout");
            AddLargeButton(src, "Layout\ninformation", "LEAFLAYOUTINFO");
            return new RibbonPanel { Source = src };
        }

        private static RibbonPanelSource NewPanelSource(string title)
        {
            return new RibbonPanelSource { Title = title, Name = title };
        }

        private static void AddLargeButton(RibbonPanelSource src, string text, string param)
        {
            var items = src.Items;
            // Text only, with no image. The handler runs the command held in CommandParameter.
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = false,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                CommandHandler = DispatchCommand.Instance,
                CommandParameter = param
            };
            items.Add(btn);
        }

        private static RibbonButton SmallButton(string text, string param)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = false,
                Size = RibbonItemSize.Standard,
                CommandHandler = DispatchCommand.Instance,
                CommandParameter = param
            };
            return btn;
        }

        /// <summary>
        /// Encodes a TBD label so the dispatcher can stash it before invoking LEAFTBD.
        /// Format: "TBD|&lt;friendly label&gt;". Anything else is sent to AutoCAD as a command.
        /// </summary>
        private static string Tbd(string label)
        {
            // For example, Tbd("Export") gives "TBD|Export", and the dispatcher strips the
            // four-character prefix back to "Export".
            return "TBD|" + label;
        }

        /// <summary>
        /// Ribbon command handler. TBD parameters are routed through LEAFTBD; any other non-empty
        /// parameter is sent to the active document as a command.
        /// </summary>
        private sealed class DispatchCommand : ICommand
        {
            /// <summary>
            /// One shared instance serves every button because the handler keeps no state of its
            /// own.
            /// </summary>
            public static readonly DispatchCommand Instance = new DispatchCommand();

            public bool CanExecute(object? parameter)
            {
                // Buttons are always enabled, so the CanExecuteChanged accessors do nothing.
                return true;
            }

            public event EventHandler? CanExecuteChanged { add { } remove { } }

            public void Execute(object? parameter)
            {
                // Clicks are ignored when no document is active.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return;
                }

                // A parameter that is not a string is treated as empty.
                var name = (parameter as string) ?? "";
                if (name.StartsWith("TBD|", StringComparison.Ordinal))
                {
                    // The label is stored before LEAFTBD is queued so that the command's handler
                    // can read it.
                    PvcaseRibbon._pendingTbdLabel = name.Substring(4);
                    doc.SendStringToExecute("LEAFTBD\n", true, false, false);
                    return;
                }

                // This check comes after the TBD test, so only a plain empty parameter is dropped.
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                // Leading ESC cancels any in-flight command so the new command is accepted.
                doc.SendStringToExecute("\x1B\x1B" + name + "\n", true, false, false);
            }
        }
    }
}
