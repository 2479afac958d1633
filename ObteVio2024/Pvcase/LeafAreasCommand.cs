using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFAREAS: opens the "Project Areas" dialog (PvAreaManagerForm) on the active drawing; its OK
    /// saves the areas in the drawing (PvAreaStore), whose rows LEAFLAYOUTINFO's layout metrics
    /// show per area. (Written for the build: the dialog names the command and no file defines it.)
    /// </summary>
    public class LeafAreasCommand
    {
        [CommandMethod("LEAFAREAS")]
        public void LeafAreas()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFAREAS"))
            using (var dlg = new PvAreaManagerForm(doc.Database))
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
        }
    }
}
