// Stand-in for AutoCAD (AutoCAD is not rebuilt): namespaces of AutoCAD's API and COM interop that
// the plug-in's files import but whose types they do not use, and types they only name in a using
// alias. Each is an empty type (so that the namespace exists); a type the plug-in starts to use
// gets its members from its callers.
namespace Autodesk.AutoCAD.Interop
{
    public partial interface AcadApplication { }
}

namespace Autodesk.AutoCAD.Interop.Common
{
    public partial interface AcadEntity { }
}

namespace AutoCAD
{
    /// <summary>The AutoCAD type library as imported by a COM reference.</summary>
    public partial interface AcadApplication { }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public partial class View { }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class LayoutManager { }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public partial class SpatialFilter { }
}

namespace Autodesk.AutoCAD.Windows.Data
{
    internal static partial class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.EditorInput.Core
{
    internal static partial class NamespaceMarker { }
}

namespace Autodesk.DesignScript.Geometry
{
    public abstract partial class Geometry { }
}
