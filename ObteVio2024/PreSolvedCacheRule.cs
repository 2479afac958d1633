using System.Collections.Generic;
using System.Linq;

namespace ObteVio;

/// <summary>
/// Pure decision rules extracted from SLDSexecuteCommands.xml string-resize so they
/// can be covered by net48 unit tests without AutoCAD/ACC/AnalysisResults.
/// </summary>
public static class PreSolvedCacheRule
{
    /// <summary>
    /// A cached final sequence-string design only reuses when it came from a
    /// string-resize result (LargestStringSize present), the current array still
    /// has the same total panel count, and the current block did not grow beyond
    /// the cached string size. Compatible smaller blocks may reuse the larger cache.
    /// This keeps pointed-block / backtrack edits able to re-solve instead of serving a stale handoff.
    /// </summary>
    public static bool Matches(int cachedPanelsPerString, int cachedPanelCount, int groupStringLen, int groupPanelCount, bool hasResponse)
    {
        return Matches(cachedPanelsPerString, cachedPanelCount, groupStringLen, groupPanelCount, hasResponse, cachedPanelsPerString);
    }

    public static bool Matches(int cachedPanelsPerString, int cachedPanelCount, int groupStringLen, int groupPanelCount, bool hasResponse, int? largestStringSize)
    {
        // largestStringSize must be present and positive and must not exceed the current string
        // length. The two-argument overload passes the cached size, which only needs to be
        // positive.
        return hasResponse
               && groupStringLen > 0
               && cachedPanelsPerString == groupStringLen
               && cachedPanelCount == groupPanelCount
               && largestStringSize.HasValue
               && largestStringSize.Value > 0
               && largestStringSize.Value <= groupStringLen;
    }

    /// <summary>
    /// Legacy 4-element sequence_string lists are often split [long, short, long,
    /// short] with LongStringLength IN EACH SLOT, not one long and one short value.
    /// len3-15 ([8,7,8,7]) was wrongly treated as unresolved because 8 > 7, so the
    /// diagram never opened. A 4-element list checks every slot only when its sum
    /// equals panel_count; otherwise only the first two slots are checked.
    /// </summary>
    public static bool NeedsResolvedSequences(IReadOnlyList<int> sequences, int groupStringLen, int panelCount)
    {
        // Null or fewer than four entries always needs resolving.
        if (sequences == null || sequences.Count < 4) return true;
        // The sum is taken as long so large counts do not overflow.
        long sum = sequences.Sum(value => (long)value);
        // Lists longer than four always check every slot. A list of exactly four checks all slots
        // only when its sum equals panelCount. For example, [8,7,8,7] with 30 panels and length 8
        // gives false.
        bool checkAllSlots = sequences.Count != 4 || sum == panelCount;
        int checkCount = checkAllSlots ? sequences.Count : 2;
        for (int i = 0; i < checkCount; i++)
        {
            if (sequences[i] > groupStringLen) return true;
        }
        return false;
    }
}
