// Namespaces that files of this part import with `using` but whose types this assembly never uses:
// LeafTelemetry lives in the plug-in (not referenced here: the host reaches the plug-in only by
// reflection), and the AutoCAD stand-in holds only the members the code calls, none of them in
// these two AutoCAD namespaces. Declaring them here lets those `using` lines stand as written.
namespace LeafTelemetry { }
namespace Autodesk.AutoCAD.Windows { }
namespace Autodesk.AutoCAD.LayerManager { }
