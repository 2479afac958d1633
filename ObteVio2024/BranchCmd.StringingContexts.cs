using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    public partial class BranchCmd
    {
        // The state the batch stringing passes share with their draw-session helpers. Each is
        // passed by ref, so the helpers update the caller's counters in place.

        /// <summary>Per-region stringing: the region's shared String start/end blocks and its
        /// pending draw session with commit timings and group counts.</summary>
        private struct PerRegionCtx
        {
            public ObjectId sharedStartBlockId;
            public ObjectId sharedEndBlockId;
            public BatchStringingSession drawSession;
            public int drawSessionGroupCount;
            public int drawSessionCommittedGroups;
            public int drawSessionCommitCount;
            public long drawSessionCommitMs;
        }

        /// <summary>Auto-fill stringing: the pending draw session with its commit timings and
        /// group counts.</summary>
        private struct AutoFillCtx
        {
            public BatchStringingSession drawSession;
            public int drawSessionGroupCount;
            public int drawSessionCommittedGroups;
            public int drawSessionCommitCount;
            public long drawSessionCommitMs;
        }

        /// <summary>The stringing wizard's shared String start/end blocks.</summary>
        private struct StringingBlockWizard
        {
            public ObjectId sharedStartBlockId;
            public ObjectId sharedEndBlockId;
        }
    }
}
