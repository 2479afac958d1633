/*
 * Writes a fixed set of application settings for each demo track, saves them, then writes a fresh
 * drawing-properties record into the active drawing. GetPresetApplicator maps a track to one of
 * the three apply methods. For any other track it returns null, and the demo form's Skip handler
 * calls the result with ?.Invoke, so nothing is applied in that case. Each apply method saves the
 * settings before touching the drawing, so the settings stay changed even when the drawing update
 * fails.
 */
using System;

namespace ObteVio.Demo
{
    /// <summary>
    /// Centralized preset configurations for the demo tracks.
    /// Ensures all demo presets are consistent and maintainable in one location.
    /// </summary>
    public static class DemoPresets
    {
        /// <summary>
        /// Applies Rooftop configuration preset.
        /// Roof installation type with panel-based extraction, max branch offset of 36,
        /// 3 strings per MPPT with end-of-segment label placement.
        /// </summary>
        public static void ApplyRooftopPresets()
        {
            // Settings.Default is one shared instance, and DemoState.Save writes to it and saves
            // it too, so any preset value assigned here is persisted by whichever Save runs next.
            var settings = Properties.Settings.Default;

            settings.InstallationDesign = "Roof";
            settings.ModuleLayer = "Panels";
            settings.BranchMaxOffset = 36.0;
            settings.AlignmentTolerance = 12;
            settings.ExtractPanelsFromRackBlocks = false;
            settings.PanelGroupLayer = "Panel Group";
            settings.PanelGroupLabelHeight = 50;
            settings.PanelGroupOutlineWidth = 2;
            settings.StringLayer = "String";
            settings.StringWidth = 3.0;
            settings.TagHeight = 16.0;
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

            // Saved before the drawing step, so a failure swallowed inside
            // ApplyToDrawingProperties leaves these settings in place.
            settings.Save();
            ApplyToDrawingProperties();
        }

        /// <summary>
        /// Applies Ground Mount configuration preset.
        /// Ground installation with rack-based extraction, max branch offset of 12,
        /// 3 strings per MPPT with along-segment label placement.
        /// </summary>
        public static void ApplyGroundMountPresets()
        {
            var settings = Properties.Settings.Default;

            // Differs from the rooftop preset in installation type, module layer, branch offset
            // (12 against 36), rack extraction, tag height (45 against 16), label placement and
            // combiner box use and size (8 against 16). Every other value matches.
            settings.InstallationDesign = "Ground";
            settings.ModuleLayer = "Racking Limits";
            settings.BranchMaxOffset = 12.0;
            settings.AlignmentTolerance = 12;
            settings.ExtractPanelsFromRackBlocks = true;
            settings.PanelGroupLayer = "Panel Group";
            settings.PanelGroupLabelHeight = 50;
            settings.PanelGroupOutlineWidth = 2;
            settings.StringLayer = "String";
            settings.StringWidth = 3.0;
            settings.TagHeight = 45.0;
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

        /// <summary>
        /// Applies SolarEdge configuration preset.
        /// Roof installation with SolarEdge-specific settings.
        /// </summary>
        public static void ApplySolarEdgePresets()
        {
            var settings = Properties.Settings.Default;

            // Matches the rooftop preset except for the module layer name and a branch offset of
            // 12 instead of 36.
            settings.InstallationDesign = "Roof";
            settings.ModuleLayer = "Panels_new";
            settings.BranchMaxOffset = 12.0;
            settings.AlignmentTolerance = 12;
            settings.ExtractPanelsFromRackBlocks = false;
            settings.PanelGroupLayer = "Panel Group";
            settings.PanelGroupLabelHeight = 50;
            settings.PanelGroupOutlineWidth = 2;
            settings.StringLayer = "String";
            settings.StringWidth = 3.0;
            settings.TagHeight = 16.0;
            settings.LabelPlacement = "EndOfSegment";
            settings.NumMppt = 3;
            settings.StringsPerMppt = 3;
            settings.UseCombinerBox = false;
            settings.CombinerBoxSize = 16;
            settings.CombinerBoxConnections = 5;
            settings.NumPanelsInSequence = 15;

            // No L2 collector values are written here, so UseL2Collectors and its three related
            // settings keep whatever the last applied preset or user stored.
            settings.Save();
            ApplyToDrawingProperties();
        }

        /// <summary>
        /// Saves default drawing properties to the active drawing.
        /// </summary>
        private static void ApplyToDrawingProperties()
        {
            // Any exception, from finding the document, locking it or saving, is caught and
            // dropped, so callers get no signal that the drawing was left unchanged.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no open drawing, only the settings change.
                if (doc == null) return;

                // The lock is held for the write because the change comes from the modeless demo
                // form rather than from a running command.
                using (doc.LockDocument())
                {
                    // Starts from a new DrawingPropertiesJson, not from values read from the
                    // drawing, so none of the drawing's earlier values are carried into what is
                    // saved.
                    var drawingProps = new DrawingProperties
                    {
                        Default = new DrawingPropertiesJson()
                    };

                    drawingProps.Save();
                }
            }
            catch
            {
                // Ignore failures
            }
        }

        /// <summary>
        /// Gets the appropriate preset applicator for the demo track type.
        /// </summary>
        public static Action? GetPresetApplicator(DemoTrack track)
        {
            // Returns a method group without calling it. DemoTrack.None and any unlisted value map
            // to null.
            return track switch
            {
                DemoTrack.Rooftop => ApplyRooftopPresets,
                DemoTrack.GroundMount => ApplyGroundMountPresets,
                DemoTrack.SolarEdge => ApplySolarEdgePresets,
                _ => null
            };
        }
    }
}
