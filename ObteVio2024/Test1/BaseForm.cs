using System.Windows.Forms;

namespace Test1
{
    /// <summary>
    /// Common base of the plug-in's Windows Forms dialogs. The dialogs are shown through
    /// Application.ShowModalDialog or hosted inside a tab page (BranchCommandCenter), so this stays a
    /// plain Form; the forms themselves set their own layout, fonts and colours.
    /// </summary>
    public class BaseForm : Form
    {
    }
}
