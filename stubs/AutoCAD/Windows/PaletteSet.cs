// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows.PaletteSet (AutoCAD is not rebuilt): a dockable
// palette that hosts WinForms controls. The stand-in hosts them in a modeless tool window: one
// control fills it, several get one tab each; "docking" places the window at that side of the screen.
// At the command prompt a dialog line (dump, click, set, check, select) acts on the palette shown
// last, as a user's click in it would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4, ShowTabForSingle = 64 }

    public enum StateEventIndex { Show = 0, Hide = 1 }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public partial class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState) { NewState = newState; }
        public StateEventIndex NewState { get; }
    }

    /// <summary>One control added to a palette set.</summary>
    public partial class Palette
    {
        internal Palette(string name, Control control) { Name = name; Control = control; }
        public string Name { get; }
        internal Control Control { get; }
    }

    public partial class PaletteSet
    {
        private readonly List<Palette> palettes = new List<Palette>();
        private readonly Form window;
        private TabControl tabs;
        private DockSides dock = DockSides.None;
        private PaletteSetStyles style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton;

        public PaletteSet(string name, string cmd, Guid toolId)
        {
            Name = name;
            window = new Form { Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Tag = this };
            // Closing the palette only hides it, as AutoCAD does; the set and its controls survive.
            window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Visible = false; } };
        }

        public string Name { get; set; }
        public Size Size { get => window.Size; set => window.Size = value; }
        public Size MinimumSize { get => window.MinimumSize; set => window.MinimumSize = value; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        public PaletteSetStyles Style { get => style; set { style = value; Layout(); } }
        public event PaletteSetStateEventHandler StateChanged;

        /// <summary>The side the set is docked to; None floats it.</summary>
        public DockSides Dock { get => dock; set { dock = value; Place(); } }

        public bool Visible
        {
            get => window.Visible;
            set
            {
                if (value == window.Visible) return;
                if (value) { Place(); window.Show(); } else window.Hide();
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public Palette Add(string name, Control control)
        {
            var p = new Palette(name, control);
            palettes.Add(p);
            Layout();
            return p;
        }

        /// <summary>A single control fills the window unless the style asks for a tab; more get one tab each.</summary>
        private void Layout()
        {
            window.SuspendLayout();
            window.Controls.Clear();
            tabs?.TabPages.Clear();
            if (palettes.Count == 1 && (style & PaletteSetStyles.ShowTabForSingle) == 0)
            {
                palettes[0].Control.Dock = DockStyle.Fill;
                window.Controls.Add(palettes[0].Control);
            }
            else if (palettes.Count > 0)
            {
                tabs = tabs ?? new TabControl { Dock = DockStyle.Fill };
                foreach (var p in palettes)
                {
                    var page = new TabPage(p.Name);
                    p.Control.Dock = DockStyle.Fill;
                    page.Controls.Add(p.Control);
                    tabs.TabPages.Add(page);
                }
                window.Controls.Add(tabs);
            }
            window.ResumeLayout();
        }

        private void Place()
        {
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            switch (dock)
            {
                case DockSides.Left: window.Bounds = new Rectangle(area.Left, area.Top, window.Width, area.Height); break;
                case DockSides.Right: window.Bounds = new Rectangle(area.Right - window.Width, area.Top, window.Width, area.Height); break;
                case DockSides.Top: window.Bounds = new Rectangle(area.Left, area.Top, area.Width, window.Height); break;
                case DockSides.Bottom: window.Bounds = new Rectangle(area.Left, area.Bottom - window.Height, area.Width, window.Height); break;
            }
        }
    }
}

namespace AcadStandIn
{
    public static partial class Dialogs
    {
        /// <summary>A dialog line typed at the command prompt acts on the open palette shown last; false when there is none or the line is no dialog line.</summary>
        internal static bool DrivePalette(string line)
        {
            var palette = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Tag is Autodesk.AutoCAD.Windows.PaletteSet);
            var parts = SplitLine(line);
            if (palette == null || !new[] { "dump", "click", "set", "check", "select" }.Contains(parts[0].ToLowerInvariant())) return false;
            Session.PushInput(new[] { line });
            Drive(palette);
            return true;
        }
    }
}
