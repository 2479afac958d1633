// Stand-in for AutoCAD's status bar and its tray (Autodesk.AutoCAD.Windows; AutoCAD is not
// rebuilt). The stand-in draws no status bar: tray items are kept in the bar's list, and a bubble
// notification is written to the command line. Nobody can click the item or the bubble, so the
// stand-in never raises MouseDown or Closed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public sealed partial class StatusBar
    {
        public TrayItemCollection TrayItems { get; } = new TrayItemCollection();
        public void Update() { }
    }

    public sealed partial class TrayItemCollection : IEnumerable<TrayItem>
    {
        private readonly List<TrayItem> items = new List<TrayItem>();
        public int Count => items.Count;
        public TrayItem this[int index] => items[index];
        public void Add(TrayItem item) { if (item != null && !items.Contains(item)) items.Add(item); }
        public bool Remove(TrayItem item) => items.Remove(item);
        public IEnumerator<TrayItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate void StatusBarMouseDownEventHandler(object sender, StatusBarMouseDownEventArgs e);
    public partial class StatusBarMouseDownEventArgs : EventArgs { }

    public partial class TrayItem
    {
        public string ToolTipText { get; set; } = "";
        public bool Visible { get; set; } = true;
        public System.Drawing.Icon Icon { get; set; }
#pragma warning disable CS0067 // no status bar to click in the stand-in
        public event StatusBarMouseDownEventHandler MouseDown;
#pragma warning restore CS0067
        /// <summary>The bubble last shown from this item.</summary>
        internal TrayItemBubbleWindow Bubble { get; private set; }

        public void ShowBubbleWindow(TrayItemBubbleWindow bubble)
        {
            Bubble = bubble ?? throw new ArgumentNullException(nameof(bubble));
            AcadStandIn.Session.Write("\n[" + bubble.IconType + "] " + bubble.Title + ": " + bubble.Text + (string.IsNullOrEmpty(bubble.HyperLink) ? "" : " (" + bubble.HyperLink + ")") + "\n");
        }
    }

    /// <summary>The plug-in names the information icon both ways (Info and Information).</summary>
    public enum IconType { None = 0, Information = 1, Info = 1, Warning = 2, Critical = 3 }

    public enum TrayItemBubbleWindowCloseReason { TimedOut = 2, ClosedByUser = 3, HyperlinkClicked = 4 }

    public delegate void TrayItemBubbleWindowClosedEventHandler(object sender, TrayItemBubbleWindowClosedEventArgs e);

    public partial class TrayItemBubbleWindowClosedEventArgs : EventArgs
    {
        public TrayItemBubbleWindowClosedEventArgs(TrayItemBubbleWindowCloseReason closeReason) { CloseReason = closeReason; }
        public TrayItemBubbleWindowCloseReason CloseReason { get; }
    }

    public partial class TrayItemBubbleWindow
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string HyperLink { get; set; } = "";
        public IconType IconType { get; set; }
#pragma warning disable CS0067 // no bubble to close in the stand-in
        public event TrayItemBubbleWindowClosedEventHandler Closed;
#pragma warning restore CS0067
    }
}
