/*
 * Models panel trading between groups. Each TradeGroupInfo works out from its panel count and
 * PanelsPerString how many panels form whole strings, how many are left over, and how many it
 * lacks to finish the next string. A TradePlan records the panels a donor gives a receiver,
 * together with a distance. TradeResult totals its plans and counts those that exactly cover their
 * receiver's deficit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// A panel that can be traded between groups
    /// </summary>
    public class TradePanel
    {
        public string Handle { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        
        /// <summary>
        /// Row and Col stay at -1 when no grid position is given.
        /// </summary>
        public TradePanel(string handle, double x, double y, int row = -1, int col = -1)
        {
            Handle = handle;
            X = x;
            Y = y;
            Row = row;
            Col = col;
        }
    }

    /// <summary>
    /// A group with panels that can participate in trading
    /// </summary>
    public class TradeGroupInfo
    {
        public string Name { get; set; }
        public string Handle { get; set; }
        public List<TradePanel> Panels { get; set; }
        public double CentroidX { get; set; }
        public double CentroidY { get; set; }
        public int PanelsPerString { get; set; }
        /// <summary>True when a prior round already traded into this group (net sender or receiver).</summary>
        public bool HasPriorTrades { get; set; }
        
        /// <summary>
        /// Rounds the panel count down to a multiple of PanelsPerString, e.g. 23 panels with 8 per
        /// string gives 16; with PanelsPerString zero or below, every panel counts as complete.
        /// </summary>
        public int CompletePanelCount => PanelsPerString > 0 ? (Panels.Count / PanelsPerString) * PanelsPerString : Panels.Count;
        public int Remainder => Panels.Count - CompletePanelCount;
        /// <summary>
        /// With 23 panels and 8 per string the remainder is 7, so the deficit is 1 and Surplus is
        /// 7; the deficit is 0 when there is no remainder.
        /// </summary>
        public int Deficit => PanelsPerString > 0 && Remainder > 0 ? PanelsPerString - Remainder : 0;
        public int Surplus => Remainder;
        
        public TradeGroupInfo(string name, string handle, List<TradePanel> panels, int panelsPerString,
            bool hasPriorTrades = false)
        {
            Name = name;
            Handle = handle;
            Panels = panels ?? new List<TradePanel>();
            PanelsPerString = panelsPerString;
            HasPriorTrades = hasPriorTrades;
            
            // Average throws on an empty sequence, so an empty group keeps its centroid at 0,0.
            if (Panels.Count > 0)
            {
                CentroidX = Panels.Average(p => p.X);
                CentroidY = Panels.Average(p => p.Y);
            }
        }
    }

    /// <summary>
    /// A planned trade between receiver and donor
    /// </summary>
    public class TradePlan
    {
        public TradeGroupInfo Receiver { get; set; }
        public TradeGroupInfo Donor { get; set; }
        public List<TradePanel> PanelsToMove { get; set; }
        public double Distance { get; set; }
        
        public TradePlan(TradeGroupInfo receiver, TradeGroupInfo donor, List<TradePanel> panelsToMove, double distance)
        {
            Receiver = receiver;
            Donor = donor;
            PanelsToMove = panelsToMove;
            Distance = distance;
        }
    }

    /// <summary>
    /// Result of trading analysis
    /// </summary>
    public class TradeResult
    {
        public List<TradePlan> Plans { get; set; } = new List<TradePlan>();
        public int TotalPanelsMoved => Plans.Sum(p => p.PanelsToMove.Count);
        /// <summary>
        /// Reads the receiver's Deficit as computed from its current Panels list at the time of the
        /// call.
        /// </summary>
        public int ReceiversFilled => Plans.Count(p => p.PanelsToMove.Count == p.Receiver.Deficit);
        public int TotalReceivers { get; set; }
    }
}
