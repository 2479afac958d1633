using Autodesk.Windows;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// The "Leaf Ground Mount" tab's Actions, Tools and Other panels and the "Leaf Solar" tab's
    /// Help panel. Every button starts an existing command by name through DispatchCommand.
    /// </summary>
    public static partial class PvcaseRibbon
    {
        /// <summary>Layout actions: site, tracker rows, setbacks, roads, piling, trenches.</summary>
        private static RibbonPanel BuildActionsPanel()
        {
            RibbonPanelSource src = NewPanelSource("Actions");
            AddLargeButton(src, "Site from\nmap", "LEAFSITEFROMMAP");
            AddLargeButton(src, "Tracker\nmodule", "LEAFMODULE");
            AddLargeButton(src, "Generate\ntrackers", "LEAFTRACK");
            AddLargeButton(src, "Setbacks", "LEAFSETBACK");
            AddLargeButton(src, "Draw\nroad", "LEAFDRAWROAD");
            AddLargeButton(src, "Piling", "LEAFPILING");
            AddLargeButton(src, "Trench", "LEAFTRENCH");
            return new RibbonPanel { Source = src };
        }

        /// <summary>Analysis tools, three small buttons per column.</summary>
        private static RibbonPanel BuildToolsPanel()
        {
            RibbonPanelSource src = NewPanelSource("Tools");
            AddSmallRows(src,
                SmallButton("Civil analysis", "LEAFCIVIL"),
                SmallButton("Slope", "LEAFSLOPE"),
                SmallButton("Grading", "LEAFGRADE"),
                SmallButton("Shading scene", "LEAFSHADING"),
                SmallButton("Shade loss", "LEAFSHADE"),
                SmallButton("Collisions", "LEAFCOLLISION"),
                SmallButton("Row spacing", "LEAFSPACING"),
                SmallButton("Capacity sweep", "LEAFCAPACITYITERATE"),
                SmallButton("Tracker BOM", "LEAFBOM"));
            return new RibbonPanel { Source = src };
        }

        /// <summary>Learning, feedback and about (LeafOtherLauncherCommands).</summary>
        private static RibbonPanel BuildOtherPanel()
        {
            RibbonPanelSource src = NewPanelSource("Other");
            AddSmallRows(src,
                SmallButton("Academy", "LEAFACADEMY"),
                SmallButton("Tutorials", "LEAFTUTORIAL"),
                SmallButton("Help", "LEAFHELP"),
                SmallButton("Submit idea", "LEAFSUBMITIDEA"),
                SmallButton("Report problem", "LEAFREPORTPROBLEM"),
                SmallButton("About", "LEAFABOUT"));
            return new RibbonPanel { Source = src };
        }

        /// <summary>Help panel appended to the "Leaf Solar" tab; its id marks it as added.</summary>
        private static RibbonPanel BuildLeafSolarHelpPanel()
        {
            RibbonPanelSource src = NewPanelSource("Help");
            src.Id = LeafSolarHelpPanelId;
            AddLargeButton(src, "Command\nlist", "CommandList");
            AddLargeButton(src, "Demo", "Demo");
            AddSmallRows(src,
                SmallButton("Help", "LEAFHELP"),
                SmallButton("Check for updates", "LEAFUPDATE"),
                SmallButton("Report a bug", "BugReport"));
            return new RibbonPanel { Source = src };
        }

        /// <summary>Adds standard-size buttons with a row break after each, so they stack in columns of three.</summary>
        private static void AddSmallRows(RibbonPanelSource src, params RibbonButton[] buttons)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                src.Items.Add(buttons[i]);
                if (i < buttons.Length - 1) src.Items.Add(new RibbonRowBreak());
            }
        }
    }
}
