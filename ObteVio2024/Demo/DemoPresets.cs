/*
 * Writes fixed preset values for the Rooftop, Ground Mount and SolarEdge demo tracks into the
 * application's saved settings. It then saves a new default DrawingPropertiesJson for the active
 * document. Each Apply method overwrites its settings, saves them, and calls
 * ApplyToDrawingProperties. GetPresetApplicator maps a track to the matching method, so callers
 * such as the demo form can apply a preset without knowing which track is active.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using ObteVio.Properties;

namespace ObteVio.Demo
{
    /// <summary>
    /// Shared preset-application logic for demo tracks.
    /// </summary>
    public static class DemoPresets
    {
        /// <summary>
        /// Roof layout: panels are read from the "Panels" layer rather than taken from rack blocks,
        /// there is no combiner box, tags are 16 high and labels go at segment ends.
        /// </summary>
        public static void ApplyRooftopPresets()
        {
            var settings = ObteVio.Properties.Settings.Default;
            settings.InstallationDesign = "Roof";
            settings.ModuleLayer = "Panels";
            settings.BranchMaxOffset = 36;
            settings.AlignmentTolerance = 12;
            settings.ExtractPanelsFromRackBlocks = false;
            settings.PanelGroupLayer = "Panel Group";
            settings.PanelGroupLabelHeight = 50;
            settings.PanelGroupOutlineWidth = 2.0;
            settings.StringLayer = "String";
            settings.StringWidth = 3.0;
            settings.TagHeight = 16;
            settings.LabelPlacement = "EndOfSegment";
            settings.NumMppt = 3;
            settings.StringsPerMppt = 3;
            settings.UseCombinerBox = false;
            settings.CombinerBoxSize = 16;
            settings.CombinerBoxConnections = 5;
            settings.NumPanelsInSequence = 15;
            settings.UseL2Collectors = true;
            settings.L1CollectorsPerL2 = 4;
            settings.L2NumMppt = 4;
            settings.L2StringsPerMppt = 1;

            // Settings are saved before the drawing step, so they persist even if
            // ApplyToDrawingProperties fails silently.
            settings.Save();
            ApplyToDrawingProperties();
        }

        /// <summary>
        /// Differs from the rooftop preset in its module layer ("Racking Limits"), a
        /// BranchMaxOffset of 12, taking panels from rack blocks, a tag height of 45, labels placed
        /// along segments, and combiner boxes of size 8.
        /// </summary>
        public static void ApplyGroundMountPresets()
        {
            var settings = ObteVio.Properties.Settings.Default;
            settings.InstallationDesign = "Ground";
            settings.ModuleLayer = "Racking Limits";
            settings.BranchMaxOffset = 12;
            settings.AlignmentTolerance = 12;
            settings.ExtractPanelsFromRackBlocks = true;
            settings.PanelGroupLayer = "Panel Group";
            settings.PanelGroupLabelHeight = 50;
            settings.PanelGroupOutlineWidth = 2.0;
            settings.StringLayer = "String";
            settings.StringWidth = 3.0;
            settings.TagHeight = 45;
            settings.LabelPlacement = "AlongSegment";
            settings.NumMppt = 3;
            settings.StringsPerMppt = 3;
            settings.UseCombinerBox = true;
            settings.CombinerBoxSize = 8;
            settings.CombinerBoxConnections = 5;
            settings.NumPanelsInSequence = 15;
            settings.UseL2Collectors = true;
            settings.L1CollectorsPerL2 = 4;
            settings.L2NumMppt = 4;
            settings.L2StringsPerMppt = 1;

            settings.Save();
            ApplyToDrawingProperties();
        }

        // Presets applied for the SolarEdge track.
        public static void ApplySolarEdgePresets()
        {
            var settings = ObteVio.Properties.Settings.Default;
            settings.InstallationDesign = "Roof";
            settings.ModuleLayer = "Panels_new";
            settings.BranchMaxOffset = 12;
            settings.AlignmentTolerance = 12;
            settings.ExtractPanelsFromRackBlocks = false;
            settings.PanelGroupLayer = "Panel Group";
            settings.PanelGroupLabelHeight = 50;
            settings.PanelGroupOutlineWidth = 2.0;
            settings.StringLayer = "String";
            settings.StringWidth = 3.0;
            settings.TagHeight = 16;
            settings.LabelPlacement = "EndOfSegment";
            settings.NumMppt = 3;
            settings.StringsPerMppt = 3;
            settings.UseCombinerBox = false;
            settings.CombinerBoxSize = 16;
            settings.CombinerBoxConnections = 5;
            settings.NumPanelsInSequence = 15;

            settings.Save();
            ApplyToDrawingProperties();
        }

        /// <summary>
        /// Does nothing when there is no active document. The save runs under the document lock,
        /// and any exception is swallowed, so the preset methods, whose settings are already saved
        /// by then, never throw from this call.
        /// </summary>
        private static void ApplyToDrawingProperties()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                using (doc.LockDocument())
                {
                    var props = new DrawingProperties();
                    props.Default = new DrawingPropertiesJson();
                    props.Save();
                }
            }
            catch (Exception)
            {
                // Ignore errors during preset application
            }
        }

        /// <summary>
        /// Resolves the preset applicator for a given demo track, or null if the track has none.
        /// </summary>
        public static Action GetPresetApplicator(DemoTrack track)
        {
            // Method groups convert to Action here; DemoTrack.None and any unlisted track give
            // null, which callers must check, as DemoFormV2 does with ?.Invoke.
            switch (track)
            {
                case DemoTrack.Rooftop: return ApplyRooftopPresets;
                case DemoTrack.GroundMount: return ApplyGroundMountPresets;
                case DemoTrack.SolarEdge: return ApplySolarEdgePresets;
                default: return null;
            }
        }
    }
}
