// Namespaces that the plug-in's files import with a using directive but take nothing from
// (BranchCmd.InverterPlacement: Test1.Ui; BranchCmd.PlacementBatches: Test1.Themes). Declaring them lets those
// using directives resolve. (BugReportForm's ModernDialogs is declared in Namespaces.cs.)
namespace Test1.Themes
{
}

namespace Test1.Ui
{
}
