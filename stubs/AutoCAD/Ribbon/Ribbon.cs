// Stand-in for AutoCAD's ribbon (namespace Autodesk.Windows; AutoCAD is not rebuilt). Nothing is
// drawn: the ribbon and its tabs, panels and buttons just hold what is added to them.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        /// <summary>
        /// Always present in this stub; in AutoCAD it is null until the ribbon has been created.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public partial class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public partial class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public partial class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public partial class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; } = true;
        public RibbonItemSize Size { get; set; }
    }

    public partial class RibbonItemCollection : Collection<RibbonItem> { }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public partial class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; } = System.Windows.Controls.Orientation.Horizontal;
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }
}
