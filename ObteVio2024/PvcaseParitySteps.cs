/*
 * Builds the step pages of the PVcase-parity and ground-mount flows on the shared step base. Each
 * class gives its step index, title, description, the command names it watches and the command
 * buttons it shows. The gated steps override RefreshStatus: they read the active drawing and pass
 * a pass/fail flag plus status text to SetGateStatus. Tracker-row counting sits in
 * PvcaseParityStepCounts, which both flows share and which turns any failure into 0. The
 * electrical steps read their counts from PvcaseParityElectricalStatus.ReadCurrentDrawing. The
 * export, project-summary and 3D-review steps do not override RefreshStatus.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    // The PVcase-parity flow steps that no file holds (FlowDefinitions lists them). Each is a
    // step page of the shared step base: title, the commands to run and a status line read from
    // the drawing. (Written for the build.)

    /// <summary>Step 0: terrain and imagery for the site.</summary>
    public class PvcaseParityStep0_SiteFromMap : PvcaseParityStepBase
    {
        protected override int StepIndex => 0;
        protected override string Title => "Site from map";
        protected override string Description =>
            "Fetch terrain (LEAFTOPO) and satellite imagery for the site, or import surveyed terrain. Slope, shading, piling and export all read LEAFTOPO.";
        /// <summary>
        /// The watched list is wider than the buttons: LEAFTOPOFROM3DFACES is watched here but has
        /// no CommandEntry below.
        /// </summary>
        protected override string[] WatchedCommands => new[] { "LEAFSITEFROMMAP", "LEAFSITEFROMMAPFIT", "LEAFSITEUNDERLAY", "LEAFIMPORTLANDXML", "LEAFTOPOFROM3DFACES" };
        /// <summary>
        /// Each CommandEntry takes a button label, a short explanation and the command name to run,
        /// in that order.
        /// </summary>
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Site from map (LEAFSITEFROMMAP)", "Fetches the elevation grid around the site location into LEAFTOPO.", "LEAFSITEFROMMAP"),
            new CommandEntry("Fit to modules (LEAFSITEFROMMAPFIT)", "Sizes the terrain square to the PV modules already drawn.", "LEAFSITEFROMMAPFIT"),
            new CommandEntry("Satellite underlay (LEAFSITEUNDERLAY)", "Attaches the site imagery on LEAF-SITE-RASTER.", "LEAFSITEUNDERLAY"),
            new CommandEntry("Import LandXML (LEAFIMPORTLANDXML)", "Uses a surveyed LandXML surface as LEAFTOPO instead.", "LEAFIMPORTLANDXML"),
        };

        protected override void RefreshStatus()
        {
            // MdiActiveDocument can be null, for example with no drawing open, so the read is
            // skipped and topo stays null.
            var doc = Application.DocumentManager.MdiActiveDocument;
            TerrainGridInterpolator topo = null;
            // Any exception from the terrain read is swallowed, so a missing or unreadable
            // LEAFTOPO shows as "no grid" and the gate stays closed.
            try
            {
                if (doc != null)
                    using (doc.LockDocument())
                        topo = TrackerCommand.TryReadTerrainInterpolator(doc.Database, TrackerSlopeDrawing.ActiveMetersPerUnit());
            }
            catch { }
            // The imagery count runs outside the try, so an exception from it is not swallowed
            // here.
            CountSiteRasterSources(out int rasters, out int geoMaps);
            // A 120-row by 80-column grid gives "Terrain: LEAFTOPO 120x80 grid."
            string terrain = topo != null
                ? $"Terrain: LEAFTOPO {topo.Rows}x{topo.Cols} grid."
                : "Terrain: no LEAFTOPO grid yet.";
            // Only the terrain grid opens the gate; the raster and map counts are shown for
            // information on a second line.
            SetGateStatus(topo != null, terrain + Environment.NewLine + $"Imagery: {rasters} site raster(s), {geoMaps} map object(s).");
        }
    }

    /// <summary>Step 1: frame settings and tracker generation.</summary>
    public class PvcaseParityStep1_FrameAndGenerate : PvcaseParityStepBase
    {
        protected override int StepIndex => 1;
        protected override string Title => "Frame and generate";
        protected override string Description =>
            "Set the frame/layout parameters, then generate single-axis tracker rows inside the site boundary.";
        /// <summary>
        /// LEAFSAT is both watched and offered as a button, so either generator counts as progress
        /// for this step.
        /// </summary>
        protected override string[] WatchedCommands => new[] { "LEAFLAYOUTSETTINGS", "LEAFTRACK", "LEAFSAT" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Layout settings (LEAFLAYOUTSETTINGS)", "Frame, pitch and layer settings for generation.", "LEAFLAYOUTSETTINGS"),
            new CommandEntry("Generate trackers (LEAFTRACK)", "Pick the boundary; rows land on LEAF-TRACKERS.", "LEAFTRACK"),
            new CommandEntry("Single-axis layout (LEAFSAT)", "Tracker layout with backtracking and shade-limit report.", "LEAFSAT"),
        };

        protected override void RefreshStatus()
        {
            // A count of 0 covers no open document, a failed read and a drawing without tracker
            // rows alike, and each keeps the gate closed.
            int rows = PvcaseParityStepCounts.TrackerRows();
            SetGateStatus(rows > 0, rows > 0
                ? $"Trackers: {rows} tracker row(s) in the drawing."
                : "Trackers: none yet - generate rows with LEAFTRACK or LEAFSAT.");
        }
    }

    /// <summary>Step 8: stringing.</summary>
    public class PvcaseParityStep8_Strings : PvcaseParityStepBase
    {
        protected override int StepIndex => 8;
        protected override string Title => "Strings";
        protected override string Description => "Size the strings, then solve the stringing of the tracker modules.";
        /// <summary>
        /// SolveAuto is watched but has no button of its own.
        /// </summary>
        protected override string[] WatchedCommands => new[] { "StringSizer", "Solve", "SolveAuto", "LEAFPVCASESOLVE" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("String sizing (StringSizer)", "Module and inverter voltage window per string.", "StringSizer"),
            new CommandEntry("PVcase-style solve (LEAFPVCASESOLVE)", "Strings and inverter assignment for the tracker modules.", "LEAFPVCASESOLVE"),
            new CommandEntry("Solve (Solve)", "Stringing of the selected panel groups.", "Solve"),
        };

        protected override void RefreshStatus()
        {
            // The gate opens once the drawing holds at least one string; the other electrical
            // counts are not used here.
            var status = PvcaseParityElectricalStatus.ReadCurrentDrawing();
            SetGateStatus(status.Strings > 0, $"Strings: {status.Strings} string(s) in the drawing.");
        }
    }

    /// <summary>Step 9: devices and cabling.</summary>
    public class PvcaseParityStep9_DevicesCabling : PvcaseParityStepBase
    {
        protected override int StepIndex => 9;
        protected override string Title => "Devices and cabling";
        protected override string Description => "Place inverters/combiners, then route DC homeruns and feeders.";
        /// <summary>
        /// AddInverter and HomerunsAuto are watched without buttons, so running them directly also
        /// sets off this step's watch.
        /// </summary>
        protected override string[] WatchedCommands => new[] { "AddAllInverters", "AddInverter", "LEAFCOMBINERAUTO", "Homeruns", "HomerunsAuto", "RouteL2Feeders" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Place devices (AddAllInverters)", "Places all inverters/devices.", "AddAllInverters"),
            new CommandEntry("Combiners (LEAFCOMBINERAUTO)", "Combiner placement and automatic cabling.", "LEAFCOMBINERAUTO"),
            new CommandEntry("Homeruns (Homeruns)", "Routes DC homeruns from strings to devices.", "Homeruns"),
            new CommandEntry("L2 feeders (RouteL2Feeders)", "Routes feeders from L1 combiners to L2 inverters.", "RouteL2Feeders"),
        };

        protected override void RefreshStatus()
        {
            var s = PvcaseParityElectricalStatus.ReadCurrentDrawing();
            // Both totals must be positive. For example, 3 L1 devices with 0 cable runs keeps the
            // gate closed. The text shows the L1/L2 and homerun/feeder splits, while the gate
            // tests the Devices and CableRuns totals.
            SetGateStatus(s.Devices > 0 && s.CableRuns > 0,
                $"Devices: {s.L1Devices} L1 + {s.L2Devices} L2." + Environment.NewLine +
                $"Cabling: {s.DcHomeruns} DC homerun(s), {s.FeederCables} feeder(s).");
        }
    }

    /// <summary>Step 10: exports (non-gating).</summary>
    public class PvcaseParityStep10_Export : PvcaseParityStepBase
    {
        /// <summary>
        /// No RefreshStatus override here; this step only lists commands.
        /// </summary>
        protected override int StepIndex => 10;
        protected override string Title => "Export";
        protected override string Description => "Bill of materials, cable schedule, KML and 3D scene exports.";
        protected override string[] WatchedCommands => new[] { "LEAFBOM", "CableExport", "LEAFKMLEXPORT", "LEAFEXPORTSCENE" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Bill of materials (LEAFBOM)", "Tracker, pile and module quantities.", "LEAFBOM"),
            new CommandEntry("Cable schedule (CableExport)", "String and homerun cable export.", "CableExport"),
            new CommandEntry("KML (LEAFKMLEXPORT)", "Site boundary and tracker rows for Google Earth.", "LEAFKMLEXPORT"),
            new CommandEntry("3D scene (LEAFEXPORTSCENE)", "Terrain and arrays as PVsyst .pvc/.dae.", "LEAFEXPORTSCENE"),
        };
    }

    /// <summary>Step 11: project summary (non-gating).</summary>
    public class PvcaseParityStep11_ProjectSummary : PvcaseParityStepBase
    {
        /// <summary>
        /// Like the export step, this page only lists commands and adds no status read of its own.
        /// </summary>
        protected override int StepIndex => 11;
        protected override string Title => "Project summary";
        protected override string Description => "Capacity, layout metrics and the live project summary workbook.";
        protected override string[] WatchedCommands => new[] { "LEAFPROJECTSUMMARY", "LEAFLAYOUTINFO" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Project summary (LEAFPROJECTSUMMARY)", "Live project summary workbook.", "LEAFPROJECTSUMMARY"),
            new CommandEntry("Layout info (LEAFLAYOUTINFO)", "Layout metrics: areas, GCR, pitch, capacity.", "LEAFLAYOUTINFO"),
        };
    }

    /// <summary>
    /// Shared by the PVcase-parity trackers step and the ground-mount layout step, so both report
    /// the same row count for the same drawing.
    /// </summary>
    internal static class PvcaseParityStepCounts
    {
        /// <summary>Tracker rows the reader finds in the active drawing (0 when it cannot be read).</summary>
        public static int TrackerRows()
        {
            // Returns early without locking when no document is active.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            try
            {
                // The lock is released by the using block on both the return path and the
                // exception path.
                using (doc.LockDocument())
                    return TrackerRowReader.ReadTrackerRows(doc.Database, TrackerSlopeDrawing.ActiveMetersPerUnit()).Count;
            }
            catch
            {
                // Any failure in locking or reading is reported as 0 rows, not thrown, so a status
                // refresh never fails because of the tracker read.
                return 0;
            }
        }
    }
}

namespace ObteVio.Palette.Steps.GroundMount
{
    using ObteVio.Palette.Steps.PvcaseParity;

    /// <summary>Ground-mount physical step 2: tracker layout and row spacing. (Written for the build: FlowDefinitions lists it.)</summary>
    public class GroundMountLayoutStepPanel : PvcaseParityStepBase
    {
        /// <summary>
        /// Step indexes count within the ground-mount flow, so this 2 is separate from the
        /// PVcase-parity numbering above.
        /// </summary>
        protected override int StepIndex => 2;
        protected override string Title => "Layout";
        protected override string Description => "Row spacing and single-axis tracker layout inside the site boundary.";
        /// <summary>
        /// LEAFSAT is watched but, unlike the PVcase-parity frame step, it has no button here.
        /// </summary>
        protected override string[] WatchedCommands => new[] { "LEAFSPACING", "LEAFOPTIMALSPACING", "LEAFTRACK", "LEAFSAT" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Row spacing (LEAFSPACING)", "Pitch from shade-free hours.", "LEAFSPACING"),
            new CommandEntry("Optimal spacing (LEAFOPTIMALSPACING)", "Pitch that balances shading and capacity.", "LEAFOPTIMALSPACING"),
            new CommandEntry("Generate trackers (LEAFTRACK)", "Rows on LEAF-TRACKERS.", "LEAFTRACK"),
        };

        protected override void RefreshStatus()
        {
            // Uses the same shared count as the PVcase-parity frame step, with shorter status
            // text.
            int rows = PvcaseParityStepCounts.TrackerRows();
            SetGateStatus(rows > 0, rows > 0 ? $"Trackers: {rows} tracker row(s)." : "Trackers: none yet.");
        }
    }

    /// <summary>Ground-mount physical step 4: 3D review (non-gating). (Written for the build: FlowDefinitions lists it.)</summary>
    public class GroundMountReview3DStepPanel : PvcaseParityStepBase
    {
        /// <summary>
        /// No RefreshStatus override; the three buttons run checks that draw into the drawing.
        /// </summary>
        protected override int StepIndex => 4;
        protected override string Title => "Review in 3D";
        protected override string Description => "Torque tubes in 3D over the terrain, tracker slope limits and frame collisions.";
        protected override string[] WatchedCommands => new[] { "LEAFTUBE3D", "LEAFTRACKERSLOPEVIOLATIONS", "LEAFCOLLISION" };
        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry("Torque tubes in 3D (LEAFTUBE3D)", "Draws the tubes following the terrain.", "LEAFTUBE3D"),
            new CommandEntry("Slope check (LEAFTRACKERSLOPEVIOLATIONS)", "Red overlays where rows exceed the preset's slope limits.", "LEAFTRACKERSLOPEVIOLATIONS"),
            new CommandEntry("Collisions (LEAFCOLLISION)", "Outlines overlapping tracker frames.", "LEAFCOLLISION"),
        };
    }
}
