/*
 * Moves trades so that a receiver group with two or more trades does not take all of them on the
 * same side, and turns a plan into an anonymous object tree for output. OptimizeAcquirerSides
 * finds the receiver's longer axis and the midpoint of its original panels along it. It then rates
 * each trade's panels and each donor's original panels as below, above or on that midpoint. When
 * all of a receiver's trades sit on one side but its donors lie on both, it calls
 * TryFlipTradeToOppositeEnd for donors that feed only that one trade. A flip either commits new
 * panels and side labels or restores snapshots taken before it changed anything. SerializePlan
 * builds its result from the plan's fields and the groups' grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public partial class AutoFillSimulator
    {
private void OptimizeAcquirerSides(SimPlan plan)
{
    // Fewer than two trades cannot give any receiver two trades, so there is nothing to rebalance.
    if (plan == null || plan.Trades == null || plan.Trades.Count < 2) return;
    // Group handles must be unique here, because ToDictionary throws on a duplicate key.
    Dictionary<string, SimGroup> groupByHandle = plan.Groups.ToDictionary(g => g.Handle);
    // Counts trades per donor; a donor is only flipped when it feeds exactly one trade, so a donor
    // that supplies several trades is never reworked.
    var donorTradeCount = new Dictionary<string, int>();
    foreach (SimTrade t in plan.Trades)
    {
        if (!donorTradeCount.ContainsKey(t.DonorHandle)) donorTradeCount[t.DonorHandle] = 0;
        donorTradeCount[t.DonorHandle]++;
    }
    // Only a receiver with at least two trades can have its trades clumped on one side.
    var multiTradeReceivers = plan.Trades.GroupBy(t => t.ReceiverHandle).Where(grp => grp.Count() >= 2).ToList();
    foreach (var receiverGrp in multiTradeReceivers)
    {
        string receiverHandle = receiverGrp.Key;
        if (!groupByHandle.TryGetValue(receiverHandle, out SimGroup receiver)) continue;
        var receiverTrades = receiverGrp.ToList();
        // The axis and midpoint come from the original panels, so they stay fixed while current
        // panels move between groups.
        char dominantAxis = ChooseDominantAxis(receiver);
        double receiverMid = ReceiverMid(receiver, dominantAxis);
        var tradeSides = new int[receiverTrades.Count];
        for (int i = 0; i < receiverTrades.Count; i++) tradeSides[i] = TradeSide(receiverTrades[i], receiver, receiverMid, dominantAxis);
        // A side of 0 means the trade's panels average within 0.5 of the midpoint, which is too
        // close to call, so the receiver is left alone.
        if (tradeSides.Any(s => s == 0)) continue;
        // Trades that already lie on different sides need no change.
        if (tradeSides.Distinct().Count() > 1) continue;
        int currentSide = tradeSides[0];
        var donorSides = new int[receiverTrades.Count];
        for (int i = 0; i < receiverTrades.Count; i++)
        {
            if (!groupByHandle.TryGetValue(receiverTrades[i].DonorHandle, out SimGroup donor)) { donorSides[i] = 0; continue; }
            donorSides[i] = SideOfGroup(donor, receiverMid, dominantAxis);
        }
        // Donors must sit on both sides of the midpoint, and none may be on it, before a flip
        // toward the other end is tried.
        if (donorSides.Distinct().Count() < 2) continue;
        if (donorSides.Any(s => s == 0)) continue;
        foreach (SimTrade trade in receiverTrades)
        {
            if (!donorTradeCount.TryGetValue(trade.DonorHandle, out int cnt) || cnt != 1) continue;
            // At most one trade per receiver is flipped, because the loop stops at the first
            // success.
            if (TryFlipTradeToOppositeEnd(trade, receiver, groupByHandle, receiverMid, dominantAxis, currentSide)) break;
        }
    }
}

private static char ChooseDominantAxis(SimGroup receiver)
{
    // A group without panels falls back to 'X'. Otherwise ties go to 'X': a span of 0..10 in X and
    // 0..10 in Y gives 'X'.
    if (receiver.OriginalPanels == null || receiver.OriginalPanels.Count == 0) return 'X';
    double minX = receiver.OriginalPanels.Min(p => p.X), maxX = receiver.OriginalPanels.Max(p => p.X), minY = receiver.OriginalPanels.Min(p => p.Y), maxY = receiver.OriginalPanels.Max(p => p.Y);
    return (maxX - minX) >= (maxY - minY) ? 'X' : 'Y';
}

private static double ReceiverMid(SimGroup receiver, char axis)
{
    if (receiver.OriginalPanels == null || receiver.OriginalPanels.Count == 0) return 0;
    if (axis == 'X') { double mn = receiver.OriginalPanels.Min(p => p.X), mx = receiver.OriginalPanels.Max(p => p.X); return (mn + mx) / 2; }
    else { double mn = receiver.OriginalPanels.Min(p => p.Y), mx = receiver.OriginalPanels.Max(p => p.Y); return (mn + mx) / 2; }
}

/// <summary>
/// Rates the mean of the original panels against the midpoint. With midpoint 5, a mean of 5.3 gives
/// 0, 7 gives 1 and 2 gives -1.
/// </summary>
private static int SideOfGroup(SimGroup g, double receiverMid, char axis)
{
    if (g.OriginalPanels == null || g.OriginalPanels.Count == 0) return 0;
    double v = axis == 'X' ? g.OriginalPanels.Average(p => p.X) : g.OriginalPanels.Average(p => p.Y);
    double c = v - receiverMid;
    if (Math.Abs(c) < 0.5) return 0;
    return c > 0 ? 1 : -1;
}

/// <summary>
/// Looks for the trade's handles among the receiver's current panels, so the traded panels must
/// already be in the receiver. If none are found, the result is 0.
/// </summary>
private static int TradeSide(SimTrade trade, SimGroup receiver, double receiverMid, char axis)
{
    var handles = new HashSet<string>(trade.PanelHandles);
    List<SimPanel> tradePanels = receiver.CurrentPanels.Where(p => handles.Contains(p.Handle)).ToList();
    if (tradePanels.Count == 0) return 0;
    double v = axis == 'X' ? tradePanels.Average(p => p.X) : tradePanels.Average(p => p.Y);
    double c = v - receiverMid;
    if (Math.Abs(c) < 0.5) return 0;
    return c > 0 ? 1 : -1;
}

private bool TryFlipTradeToOppositeEnd(SimTrade trade, SimGroup receiver, Dictionary<string, SimGroup> groupByHandle,
    double receiverMid, char dominantAxis, int currentSide)
{
    if (!groupByHandle.TryGetValue(trade.DonorHandle, out SimGroup donor)) return false;
    // A donor needs at least two extremes to have another end to walk from.
    if (donor.Extremes == null || donor.Extremes.Count < 2) return false;
    int tradeSize = trade.PanelHandles.Count;
    if (tradeSize <= 0) return false;

    // These snapshots are copies of the lists, so a failed attempt can put both groups, the slot
    // entry and the trade back exactly as they were.
    var savedDonorCurrent = donor.CurrentPanels.ToList();
    var savedReceiverCurrent = receiver.CurrentPanels.ToList();
    string savedDonorSide = donor.DonorSide;
    string savedDonorSlot = null;
    bool hadSlot = donor.UsedExtremes.TryGetValue(receiver.Handle, out savedDonorSlot);
    var savedTradeHandles = new List<string>(trade.PanelHandles);
    string savedTradeDonorSide = trade.DonorSide;

    var tradeHandleSet = new HashSet<string>(trade.PanelHandles);
    var tradeActual = receiver.CurrentPanels.Where(p => tradeHandleSet.Contains(p.Handle)).ToList();
    // If any traded panel is missing from the receiver, the method returns before it changes
    // anything, so nothing needs to be restored.
    if (tradeActual.Count != tradeSize) return false;

    // Puts the traded panels back into the donor, so the walk from another extreme sees the donor
    // with them in place.
    foreach (SimPanel p in tradeActual) { receiver.CurrentPanels.Remove(p); donor.CurrentPanels.Add(p); }
    donor.RecalcCentroid();
    receiver.RecalcCentroid();

    foreach (ExtremePoint ext in donor.Extremes)
    {
        // The extreme the trade already uses is skipped.
        if (ext.Label == savedTradeDonorSide) continue;
        List<SimPanel> altWalk = WalkFromExtreme(donor, ext.Panel, tradeSize);
        if (altWalk == null || altWalk.Count != tradeSize) continue;

        // The walked panels must average clearly on the side opposite currentSide. For example,
        // with midpoint 5 and currentSide 1, a mean of 2 gives -1 and is accepted.
        double altMid = dominantAxis == 'X' ? altWalk.Average(p => p.X) : altWalk.Average(p => p.Y);
        double altSide = altMid - receiverMid;
        if (Math.Abs(altSide) < 0.5) continue;
        int altSideInt = altSide > 0 ? 1 : -1;
        if (altSideInt == currentSide) continue;

        var altHandleSet = new HashSet<string>(altWalk.Select(p => p.Handle));
        donor.CurrentPanels.RemoveAll(p => altHandleSet.Contains(p.Handle));
        receiver.CurrentPanels.AddRange(altWalk);
        donor.RecalcCentroid();
        receiver.RecalcCentroid();

        // If the donor is left with a nonzero count that IsValid rejects, this candidate is undone
        // and the next extreme is tried. A donor left empty is accepted.
        if (donor.CurrentCount > 0 && !IsValid(donor.CurrentCount))
        {
            foreach (SimPanel p in altWalk) { receiver.CurrentPanels.Remove(p); donor.CurrentPanels.Add(p); }
            donor.RecalcCentroid();
            receiver.RecalcCentroid();
            continue;
        }

        // Commits the flip: the trade's handles, its side, the donor's slot for this receiver and
        // the donor's side all take the new extreme's label.
        trade.PanelHandles = altWalk.Select(p => p.Handle).ToList();
        trade.DonorSide = ext.Label;
        donor.UsedExtremes[receiver.Handle] = ext.Label;
        donor.DonorSide = ext.Label;
        return true;
    }

    // No extreme worked, so every snapshot is restored. The slot entry is removed if the donor had
    // none before.
    donor.CurrentPanels.Clear(); donor.CurrentPanels.AddRange(savedDonorCurrent);
    receiver.CurrentPanels.Clear(); receiver.CurrentPanels.AddRange(savedReceiverCurrent);
    donor.DonorSide = savedDonorSide;
    if (hadSlot) donor.UsedExtremes[receiver.Handle] = savedDonorSlot;
    else donor.UsedExtremes.Remove(receiver.Handle);
    trade.PanelHandles = savedTradeHandles;
    trade.DonorSide = savedTradeDonorSide;
    donor.RecalcCentroid();
    receiver.RecalcCentroid();
    return false;
}

        public object SerializePlan(SimPlan plan)
        {
            // Trades and corrections name their groups by Name. A handle with no matching group
            // yields null there rather than an error.
            return new
            {
                phase = plan.Phase,
                valid = plan.Valid,
                violations = plan.Violations,
                notes = plan.Notes,
                totalMoved = plan.TotalMoved,
                nMax = _n,
                drawing = plan.Drawing != null ? new
                {
                    panelW = plan.Drawing.PanelWidth,
                    panelH = plan.Drawing.PanelHeight,
                    units = plan.Drawing.Units
                } : null,
                groups = plan.Groups.Select(g => {
                    var gridLines = new List<string>();
                    // Each grid row becomes a string with '#' for a filled cell and '.' for an
                    // empty one. For example, a 2x3 grid filled only at [0,1] gives ".#." and
                    // "...".
                    if (g.Grid != null && g.GridRows > 0)
                    {
                        for (int r = 0; r < g.GridRows; r++)
                        {
                            string line = "";
                            for (int c = 0; c < g.GridCols; c++)
                                line += (g.Grid[r, c] != null) ? "#" : ".";
                            gridLines.Add(line);
                        }
                    }
                    // The per-group valid flag is computed here from _n and the current count, not
                    // read from the group.
                    return new
                    {
                        name = g.Name, handle = g.Handle, row = g.Row,
                        originalCount = g.OriginalCount, currentCount = g.CurrentCount,
                        target = g.Target, donorSide = g.DonorSide,
                        valid = PanelGroupTradeCalculator.IsFeasibleCount(_n, g.CurrentCount),
                        centroidX = Math.Round(g.CentroidX, 2), centroidY = Math.Round(g.CentroidY, 2),
                        gridRows = g.GridRows, gridCols = g.GridCols,
                        grid = gridLines,
                        extremes = g.Extremes.Select(e => new { label = e.Label,
                            x = Math.Round(e.X, 2), y = Math.Round(e.Y, 2),
                            gridRow = e.Panel.GridRow, gridCol = e.Panel.GridCol }).ToList(),
                        panels = g.OriginalPanels.Select(p => new { handle = p.Handle,
                            x = Math.Round(p.X, 2), y = Math.Round(p.Y, 2),
                            gridRow = p.GridRow, gridCol = p.GridCol,
                            angle = Math.Round(p.Angle, 4) }).ToList() };
                }).ToList(),
                trades = plan.Trades.Select(t => new {
                    receiver = plan.Groups.FirstOrDefault(g => g.Handle == t.ReceiverHandle)?.Name,
                    donor = plan.Groups.FirstOrDefault(g => g.Handle == t.DonorHandle)?.Name,
                    count = t.Count, donorSide = t.DonorSide, panelHandles = t.PanelHandles }).ToList(),
                corrections = plan.Corrections.Select(c => new {
                    from = plan.Groups.FirstOrDefault(g => g.Handle == c.FromHandle)?.Name,
                    to = plan.Groups.FirstOrDefault(g => g.Handle == c.ToHandle)?.Name,
                    panelCount = c.PanelHandles.Count, panelHandles = c.PanelHandles,
                    reason = c.Reason, cascadeDepth = c.CascadeDepth }).ToList() };
        }
    }
}
