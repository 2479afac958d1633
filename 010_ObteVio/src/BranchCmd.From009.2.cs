// Members that only 009's copy of BranchCmd has, copied from 009_ObteVio/src/BranchCmd.2.cs (010's copy is the one built).
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Test1.Telemetry;
using Color = Autodesk.AutoCAD.Colors.Color;
using Edge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;
using Exception = System.Exception;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace ObteVio
{
    public partial class BranchCmd
    {
        public async Task PanelGroupsSolveAsync(bool demo = false)
        {
            ResetBranchRunState();
            ResetInvalidPanelGroupPromptForSolve();
            // Stops early if the string lengths cannot be worked out. A zero length after that is
            // reported separately.
            if (!CalculateStringLengths(true, demo)) return;
            if (mSettings.NumPanelsInSequence == 0)
            {
                mWriter.WriteMessage(Environment.NewLine + "Invalid String Length");
                return;
            }
            ProgressHelper.Show();
            int processedCount = 0;
            int validCount = 0;
            try
            {
                if (!await CreateBranchSegment())
                {
                    mWriter?.WriteMessage("\nBranch segment creation failed.");
                    return;
                }
                // A zero return means no groups were found on the layer. An empty mPg afterwards
                // means groups were found but all failed validation.
                if (PopulatePanelGroups() == 0)
                {
                    mWriter?.WriteMessage("\nNo valid panel groups found. Check layer name.");
                    return;
                }
                if (mPg.Count == 0)
                {
                    // mPg is empty because PopulatePanelGroups rejected the selection — the user already
                    // saw the specific warning (e.g. a group had unstringable module count / unreadable
                    // XData) via mWriter. Report *that*, not a misleading “no panels selected”.
                    mWriter?.WriteMessage("\nNo usable panel groups remain after validation (see warnings above).");
                    return;
                }
                // Chain routing cannot string/place chain-only groups; drop them now so the
                // naive-structure and rectangle passes don't act on the wrong set (relocateChainGroups below restores them). An empty
                // non-chain set must still launch chain routing when chain groups exist — do not return here.
                ApplyChainGroupExclusionForNonChainRouting();
                mWriter?.WriteMessage("\nCalculating Module Panel Strings");
                // Build cable branch path BEFORE stringing (needs xTopLeft/yTopLeft).
                using (var progress = new System.Windows.Forms.Form { Text = "Building routes...", Width = 300, Height = 60, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen })
                {
                    var lbl = new System.Windows.Forms.Label { Text = "Building cable routes...", AutoSize = true, Left = 10, Top = 15 };
                    progress.Controls.Add(lbl);
                    progress.Show();
                    progress.Refresh();
                    // The first graph build gives the estimates needed for the branch paths. The
                    // second build uses those paths' real entry points.
                    BuildGroupGraph();
                    BuildCableBranchPaths();
                    // Pass 2: rebuild groupGraph with exact cross-row center-to-center distances.
                    // Row direction may differ from the path-midpoint estimate used for Kruskal, so exact
                    // measurement from the actual EndpointA/EndpointB homerun entry points is the sensible
                    // source for cross-row connections.
                    BuildGroupGraph(usePathSegmentDistances: true);
                    progress.Close();
                }

                // Try naive ungrouped layout first.
                // When beneficial, it restores the panel-level architecture and skips the group-based
                // rectangle transform; everything else goes through repositionPanelsInPanelGroup.
                pg_naiveStructure();

                // Chain-only groups (EnablePanelChaining=true) were excluded from
                // the strided grouping pass. Re-run chains first and only standard-split the
                // ungrouped leftovers too short to chain.
                relocateChainGroups();

                // Re-apply configured gaps after every layout pass. Do this
                // AFTER naive structure and rectangular placement. Move-based placement can
                // translate an existing group without running the central gap/slide normalizer.
                NormalizeGroupGaps();

                // Recompute stored cable paths and homerun entry points after final layout.
                mGroupCablePaths.Clear();
                // Stored paths and rays are cleared so the rebuild reflects the final layout and
                // not the positions from before layout.
                mGroupRays.Clear();
                BuildCableBranchPaths();

                validCount = mPg.Count(pg => pg.pg != null && pg.pg.mValid);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, "PanelGroupsSolveAsync");
                Telemetry.TrackTrace("[BranchCmd] PanelGroupsSolveAsync outer error: " + ex.Message + "\n" + ex.StackTrace);
                mWriter?.WriteMessage("\nPanel string solve failed: " + ex.Message);
            }
            finally
            {
                // This always runs, even on an early return or an error, so the progress window
                // closes and the count of valid groups (0 if the solve stopped early) is always
                // reported.
                ProgressHelper.Close();
                mWriter?.WriteMessage(string.Format(AppConstants.CommandMessages.PanelStringsSolveDone, validCount));
            }
            return;
        }
    }
}
