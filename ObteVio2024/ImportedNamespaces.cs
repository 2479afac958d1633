// Namespaces that the plug-in's files import with a using directive but take nothing from
// (BugReportForm: ModernDialogs; BranchCmd.18: Test1.Ui; BranchCmd AssignStringsAuto: Test1.Themes).
// Declaring them lets those using directives resolve.
namespace ModernDialogs
{
}

namespace Test1.Themes
{
}

namespace Test1.Ui
{
}
