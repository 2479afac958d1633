// Namespaces that the plug-in's files import with a using directive but take nothing from
// (BranchCmd.18: Test1.Ui; BranchCmd AssignStringsAuto: Test1.Themes). Declaring them lets those
// using directives resolve. (BugReportForm's ModernDialogs is declared in Namespaces/Namespaces.cs.)
namespace Test1.Themes
{
}

namespace Test1.Ui
{
}
