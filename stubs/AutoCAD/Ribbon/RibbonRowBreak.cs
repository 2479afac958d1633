// Stand-in for AutoCAD's ribbon (namespace Autodesk.Windows; AutoCAD is not rebuilt): the row break
// that ends a row of standard-size items in a panel. Nothing is drawn.
namespace Autodesk.Windows
{
    public partial class RibbonRowBreak : RibbonItem { }
}
