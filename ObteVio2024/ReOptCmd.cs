/*
 * Collects the model-space lightweight polylines that become cables, totals their lengths, gathers
 * circuit and panel-count pairs from string cables, and derives a DC power figure that is reported
 * in the editor before the ReOpt input dialog opens. createReoptForm resets its per-run fields and
 * runs FindCables inside one transaction, which fills mCables and mGaugeLengths. It then sums
 * lengths and collects pairs from those lists. Rated module power comes from the module catalog
 * when it can be read, otherwise from settings via ReoptProjectFacts.ResolvePmax. Lengths are
 * divided by 12 before they reach the wire rows and the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    public class ReOptCmd : AcadCommandBase
    {
        /// <summary>
        /// Filled by FindCables and read by createReoptForm; these fields outlive a run, so each
        /// run clears them first.
        /// </summary>
        List<Cable> mCables = new List<Cable>();
        List<KeyValuePair<string, double>> mGaugeLengths = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// Sum of raw polyline lengths in drawing units; it is divided by 12 only when passed on.
        /// </summary>
        double totalLength = 0;
        double totalPower = 0;

        public void createReoptForm()
        {
            // Clearing keeps a reused instance from adding this run's cables and lengths to the
            // last run's; totalPower needs no reset because it is reassigned after the panel
            // count.
            mCables.Clear();
            mGaugeLengths.Clear();
            totalLength = 0;

            var pairs = new List<KeyValuePair<string, string>>();
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Must run before the loop below, which reads only what FindCables put into
                // mCables.
                FindCables(tr);

                // Save a resilience cache of this scheme before any REOPT run, so a drawing
                // that crashes AutoCAD does not lose it. Best-effort, never throws.
                DrawingCache.TrySaveIfEstimate(mDb, tr, "Leaf-ReOpt-pre");

                foreach (Cable cable in mCables)
                {
                    totalLength = totalLength + cable.mLength;
                    // Every cable adds to the length, but only string cables give a circuit and
                    // panel-count pair.
                    if (cable.mCableData.mCableType == AppConstants.String)
                    {
                        pairs.Add(new KeyValuePair<string, string>(cable.mCableData.mCircuit, cable.mCableData.mNumPanels));
                    }
                }
            }

            int parsed, unknownCount;
            // parsed is later shown as the string count, and unknownCount drives the
            // skipped-cables message.
            int totalPanels = ReoptProjectFacts.CountPanelsOncePerString(pairs, out parsed, out unknownCount);

            var settings = Properties.Settings.Default;
            double? catalogPmax = null;
            // A failed lookup or a missing module leaves catalogPmax null, so ResolvePmax gets no
            // catalog value and must use the settings values.
            try
            {
                catalogPmax = DBUtils.GetModuleFromDB(settings.ModuleSelection)?.Pmax;
            }
            catch
            {
            }

            var pmax = ReoptProjectFacts.ResolvePmax(catalogPmax, settings.Pmp, settings.Imp, settings.Vmp);
            totalPower = ReoptProjectFacts.DcKw(totalPanels, pmax.Pmax);
            // Invariant culture keeps the decimal point a period in any locale; F1 prints 405 W as
            // 405.0.
            string scheme = string.Format(
                CultureInfo.InvariantCulture,
                "\nReOpt size: {0} string(s), {1} panel(s) x {2:F1} W ({3}) = {4:F1} kW DC.",
                parsed,
                totalPanels,
                pmax.Pmax,
                pmax.Source,
                totalPower);
            // Any source other than the catalog triggers this note, so the user knows the wattage
            // was not taken from the catalog.
            if (pmax.Source != "module-catalog")
                scheme += " The module catalog has no rated power for this module.";
            mDoc.Editor.WriteMessage(scheme);
            if (unknownCount > 0)
            {
                mDoc.Editor.WriteMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "\nReOpt size: {0} string cable(s) without a panel count were skipped.", unknownCount));
            }

            string installationType = null;
            // If drawing properties are missing or throw, installationType stays null and the
            // dialog receives null.
            try
            {
                installationType = mDrawingProperties?.Default?.InstallationDesign;
            }
            catch
            {
            }

            // Dividing by 12.0 uses the same scale as the gauge lengths stored in FindCables; 1200
            // drawing units become 100.
            var wireRows = ReoptProjectFacts.WireRows(mGaugeLengths, totalLength / 12.0, Properties.Settings.Default.WireSize);
            // totalLength is a double, so dividing by the integer 12 still keeps the fraction,
            // matching the 12.0 above.
            ReoptInputs ri = new ReoptInputs(totalLength / 12, totalPower, installationType, wireRows, totalPanels);
            ri.ShowDialog();
        }

        private void FindCables(Transaction tr)
        {
            // Matches only LWPOLYLINE entities whose layout is Model, so paper-space geometry is
            // ignored.
            SelectionFilter filter = new SelectionFilter(new TypedValue[]
            {
                new TypedValue((int)DxfCode.Operator, "<AND"),
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                new TypedValue((int)DxfCode.LayoutName, "Model"),
                new TypedValue((int)DxfCode.Operator, "AND>"),
            });

            // Do the selection
            PromptSelectionResult selection = mDoc.Editor.SelectAll(filter);

            // walk list of wire polylines, populating wire information
            if (selection.Status == PromptStatus.OK)
            {
                SelectionSet sset = selection.Value;
                if (sset != null)
                {
                    foreach (var objectId in sset.GetObjectIds())
                    {
                        // The as-cast skips any selected object that is not a Polyline rather than
                        // throwing.
                        Polyline pline = tr.GetObject(objectId, OpenMode.ForRead) as Polyline;
                        if (pline != null)
                        {
                            try
                            {
                                // A null result means the polyline is not a cable; it then adds
                                // neither length nor gauge.
                                Cable cable = CreateCableFromPolyline(pline);
                                if (cable != null)
                                {
                                    mCables.Add(cable);
                                    // The XData read has its own try, so a bad or missing record
                                    // still keeps the cable, and mGaugeLengths can end up shorter
                                    // than mCables.
                                    try
                                    {
                                        CableXData xd = new CableXData(pline.GetXDataForApplication("LEAF"));
                                        if (xd.mValid)
                                            mGaugeLengths.Add(new KeyValuePair<string, double>(xd.mWireGauge, pline.Length / 12));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // The error is reported and the loop moves on to the next
                                // polyline.
                                mDoc.Editor.WriteMessage("\nException: " + e.Message);
                            }
                        }
                    }
                }
            }
        }

    }
}
