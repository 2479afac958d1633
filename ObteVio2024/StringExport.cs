using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// The cable circuits of the drawing for the cable schedule: each circuit is its string cable
    /// with the homerun cables (start and end) that carry the same circuit label.
    /// </summary>
    public class StringCalculations : AcadCommandBase
    {
        /// <summary>
        /// Circuits in label order; a circuit with no string cable is dropped. <paramref name="cables"/>
        /// null reads every string and homerun polyline of model space.
        /// </summary>
        public List<List<Cable>> performCalc(List<Cable> cables)
        {
            if (cables == null)
            {
                cables = new List<Cable>();
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        if (id.IsErased) continue;
                        Cable cable = CreateCableFromPolyline(tr.GetObject(id, OpenMode.ForRead) as Polyline);
                        if (cable != null) cables.Add(cable);
                    }
                    tr.Commit();
                }
            }

            return cables
                .Where(c => c?.mCableData != null && !string.IsNullOrWhiteSpace(c.mCircuit)
                    && (c.mCableData.mCableType == AppConstants.String || c.mCableData.mCableType == AppConstants.HomeRunStart
                        || c.mCableData.mCableType == AppConstants.HomeRunEnd))
                .GroupBy(c => c.mCircuit.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Any(c => c.mCableData.mCableType == AppConstants.String))
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(c => c.mCableData.mCableType == AppConstants.String ? 0 : 1).ToList())
                .ToList();
        }
    }

    /// <summary>CableExport: the cable schedule dialog (StringHomerunExportForm) over the drawing's circuits.</summary>
    public class StringExportCmd : AcadCommandBase
    {
        /// <summary>True when the cable type and the module and inverter are chosen.</summary>
        public bool ValidateUserSettings()
        {
            var settings = Properties.Settings.Default;
            return Test1.CableSizingForm.retriveUserInformation() != null
                && !string.IsNullOrWhiteSpace(settings.ModuleSelection)
                && !string.IsNullOrWhiteSpace(settings.InverterSelection);
        }

        /// <summary>
        /// Opens the schedule dialog (kept in App while open). <paramref name="countOnly"/> only
        /// counts the circuits, without the dialog.
        /// </summary>
        public CommandOutcome Run(bool countOnly, bool demo)
        {
            CommandOutcome outcome = CommandOutcome.Start("CableExport");
            List<List<Cable>> circuits = new StringCalculations().performCalc(null);
            int homeruns = circuits.Sum(c => c.Count(x => x.mCableData.mCableType != AppConstants.String));
            outcome.AddCount("circuits", circuits.Count).AddCount("homeruns", homeruns);
            if (circuits.Count == 0)
                return outcome.Fail("CableExport found no strings.", "Draw strings (Solve) and homeruns (Homeruns), then rerun CableExport.", "Homeruns");
            if (!countOnly)
            {
                var form = new StringHomerunExportForm(circuits.SelectMany(c => c).Where(x => x.mCableData.mCableType != AppConstants.String).ToList(), mDoc.Name, demo);
                App.SetStringHomerunExportForm(form);
                try { Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form); }
                finally { App.SetStringHomerunExportForm(null); }
            }
            return outcome.Succeed($"CableExport: {circuits.Count} circuit(s), {homeruns} homerun cable(s).");
        }
    }
}
