/*
 * Keeps per-section undo snapshots so that a resolution's panel moves can be applied to a
 * simulated plan and later rolled back. Apply checks the section's group handles, records the
 * section's panel lists and centroids the first time a section id passes that check, then moves
 * panels for each correction and then for each trade. Revert writes the recorded lists and
 * centroids back into the live groups. The snapshot map is the state shared by both: it lives
 * until Clear, so every Revert returns to the state before the first such Apply for that id.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    // Applies and reverses a SectionResolution on an AutoFillSimulator.SimPlan in memory.
    public class SectionApplicator
    {
        /// <summary>
        /// One per section id, with every dictionary keyed by group handle; State and
        /// AppliedResolutionName track the section's most recent Apply or Revert.
        /// </summary>
        public class Snapshot
        {
            public string SectionId;
            public Dictionary<string, List<AutoFillSimulator.SimPanel>> CurrentPanelsByHandle;
            public Dictionary<string, double> CentroidXByHandle;
            public Dictionary<string, double> CentroidYByHandle;
            public string AppliedResolutionName;
            public SectionState State;
        }

        /// <summary>
        /// GetState reports Primary for ids with no snapshot, Overridden after Apply and Reverted
        /// after Revert.
        /// </summary>
        public enum SectionState { Primary, Overridden, Reverted }

        // Centroids are snapshotted together with CurrentPanels so that a revert
        // restores both the panel cells and each group's centroid.
        private readonly Dictionary<string, Snapshot> _snapshots = new Dictionary<string, Snapshot>();

        public bool Apply(AutoFillSimulator.SimPlan plan, SectionResolver.Section section, SectionResolver.SectionResolution resolution)
        {
            if (plan == null || section == null || resolution == null) return false;

            // Validate every section handle exists before snapshotting or mutating anything.
            Dictionary<string, AutoFillSimulator.SimGroup> byHandle = plan.Groups.ToDictionary(g => g.Handle, g => g);
            foreach (string groupHandle in section.GroupHandles)
            {
                if (!byHandle.ContainsKey(groupHandle)) return false;
            }

            // An existing snapshot is reused and not refreshed, so repeated Applies stack on the
            // live plan while the stored baseline stays at the first one.
            if (!_snapshots.TryGetValue(section.Id, out Snapshot snapshot))
            {
                snapshot = new Snapshot
                {
                    SectionId = section.Id,
                    CurrentPanelsByHandle = new Dictionary<string, List<AutoFillSimulator.SimPanel>>(),
                    CentroidXByHandle = new Dictionary<string, double>(),
                    CentroidYByHandle = new Dictionary<string, double>(),
                    State = SectionState.Primary
                };
                foreach (string groupHandle in section.GroupHandles)
                {
                    AutoFillSimulator.SimGroup current = byHandle[groupHandle];
                    // A null panel list is stored as empty. Each group gets a new list, so later
                    // RemoveAll and AddRange on the live list leave the stored one unchanged.
                    snapshot.CurrentPanelsByHandle[groupHandle] = (current.CurrentPanels ?? new List<AutoFillSimulator.SimPanel>()).Select(p => p.Clone()).ToList();
                    snapshot.CentroidXByHandle[groupHandle] = current.CentroidX;
                    snapshot.CentroidYByHandle[groupHandle] = current.CentroidY;
                }
                _snapshots[section.Id] = snapshot;
            }

            // Corrections run before trades. Entries naming an unknown group are skipped, and
            // Apply still returns true.
            foreach (AutoFillSimulator.SimCorrection correction in resolution.Corrections)
            {
                if (!byHandle.TryGetValue(correction.FromHandle, out AutoFillSimulator.SimGroup from)
                    || !byHandle.TryGetValue(correction.ToHandle, out AutoFillSimulator.SimGroup to))
                    continue;
                // The set removes duplicate panel handles, so each matching panel moves once.
                var moveSet = new HashSet<string>(correction.PanelHandles);
                List<AutoFillSimulator.SimPanel> moved = from.CurrentPanels.Where(p => moveSet.Contains(p.Handle)).ToList();
                from.CurrentPanels.RemoveAll(p => moveSet.Contains(p.Handle));
                // Moved panels go to the end of the receiving list in the giver's order, and both
                // centroids are recomputed after every move.
                to.CurrentPanels.AddRange(moved);
                from.RecalcCentroid();
                to.RecalcCentroid();
            }

            foreach (AutoFillSimulator.SimTrade trade in resolution.Trades)
            {
                if (!byHandle.TryGetValue(trade.DonorHandle, out AutoFillSimulator.SimGroup donor)
                    || !byHandle.TryGetValue(trade.ReceiverHandle, out AutoFillSimulator.SimGroup receiver)
                    || trade.PanelHandles == null)
                    continue;
                // Same move logic as corrections, except that a trade with a null panel-handle
                // list is skipped.
                var moveSet = new HashSet<string>(trade.PanelHandles);
                List<AutoFillSimulator.SimPanel> moved = donor.CurrentPanels.Where(p => moveSet.Contains(p.Handle)).ToList();
                donor.CurrentPanels.RemoveAll(p => moveSet.Contains(p.Handle));
                receiver.CurrentPanels.AddRange(moved);
                donor.RecalcCentroid();
                receiver.RecalcCentroid();
            }

            snapshot.AppliedResolutionName = resolution.Name;
            snapshot.State = SectionState.Overridden;
            return true;
        }

        public bool Revert(AutoFillSimulator.SimPlan plan, SectionResolver.Section section)
        {
            if (plan == null || section == null) return false;
            // Without a snapshot for this id nothing is changed and false is returned.
            if (!_snapshots.TryGetValue(section.Id, out Snapshot snapshot)) return false;
            Dictionary<string, AutoFillSimulator.SimGroup> byHandle = plan.Groups.ToDictionary(g => g.Handle, g => g);
            foreach (string groupHandle in section.GroupHandles)
            {
                if (byHandle.TryGetValue(groupHandle, out AutoFillSimulator.SimGroup current)
                    && snapshot.CurrentPanelsByHandle.TryGetValue(groupHandle, out List<AutoFillSimulator.SimPanel> originalPanels))
                {
                    // Cloning again keeps the stored lists untouched, so the same snapshot can
                    // serve later Reverts. Centroids are copied back from the stored values, not
                    // recomputed.
                    current.CurrentPanels = originalPanels.Select(p => p.Clone()).ToList();
                    if (snapshot.CentroidXByHandle.TryGetValue(groupHandle, out double x)) current.CentroidX = x;
                    if (snapshot.CentroidYByHandle.TryGetValue(groupHandle, out double y)) current.CentroidY = y;
                }
            }
            // The snapshot is kept, so a later Apply reuses the same baseline.
            snapshot.State = SectionState.Reverted;
            snapshot.AppliedResolutionName = null;
            return true;
        }

        public SectionState GetState(string sectionId)
        {
            return _snapshots.TryGetValue(sectionId, out Snapshot snapshot) ? snapshot.State : SectionState.Primary;
        }

        public string GetAppliedResolutionName(string sectionId)
        {
            return _snapshots.TryGetValue(sectionId, out Snapshot snapshot) ? snapshot.AppliedResolutionName : null;
        }

        /// <summary>
        /// After Clear, Revert returns false, every id reads Primary, and the next Apply snapshots
        /// the plan as it currently is, which may already be changed.
        /// </summary>
        public void Clear()
        {
            _snapshots.Clear();
        }

        // Number of sections with a live snapshot.
        public int SnapshotCount => _snapshots.Count;
    }
}
