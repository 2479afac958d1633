/*
 * Assigns a running sequence number to each grid panel by following the electrical strings that
 * join its optimizers. The constructor keeps only the optimizers that touch a grid panel. It then
 * builds an undirected graph from curves and lines that pass IsSaturated and a minimum length, and
 * whose two ends land within 12 pixels of two different optimizers. FindStrings walks that graph
 * greedily from each X.Y-labelled optimizer in label order, sharing one visited set so that no
 * optimizer lands in two strings. ComputeSequences numbers panels along each string, with
 * DetermineOrder choosing which of an optimizer's two panels comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObteVio
{
    /// <summary>
    /// Holds lookups built once in the constructor. FindStrings and ComputeSequences only read
    /// these fields, so the sequence methods can be called repeatedly on the same instance.
    /// </summary>
    public class SequenceComputer
    {
        private readonly List<SolarEdgePanel> _gridPanels;
        private readonly List<SolarEdgeOptimizer> _optimizers;
        /// <summary>
        /// Keyed by panel Id. It is also used to drop optimizer panel Ids that are not grid panels.
        /// </summary>
        private readonly Dictionary<int, SolarEdgePanel> _panelById;
        /// <summary>
        /// Holds only the filtered optimizers, so a graph neighbour without an entry here is
        /// skipped while following a string.
        /// </summary>
        private readonly Dictionary<int, SolarEdgeOptimizer> _optimizerById;
        /// <summary>
        /// Adjacency sets keyed by optimizer Id. Edges are stored both ways, and the sets collapse
        /// duplicate wires between the same pair.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _electricalGraph;
        
        public SequenceComputer(
            List<SolarEdgePanel> gridPanels, 
            List<SolarEdgeOptimizer> allOptimizers, 
            List<BezierCurve> curves, 
            List<LineSegment> lines)
        {
            _gridPanels = gridPanels;
            // ToDictionary throws if two grid panels share an Id.
            _panelById = gridPanels.ToDictionary(p => p.Id);
            
            // Filter optimizers to only include those attached to grid panels
            HashSet<int> gridPanelIds = new HashSet<int>(gridPanels.Select(p => p.Id));
            // An optimizer is kept if at least one of its PanelIds is a grid panel. Its other,
            // non-grid panel Ids stay in the list and are filtered again wherever panels are
            // looked up.
            _optimizers = allOptimizers
                .Where(o => o.PanelIds.Any(pid => gridPanelIds.Contains(pid)))
                .ToList();
            
            // This runs after filtering, so the graph built next only ever sees the kept
            // optimizers.
            _optimizerById = _optimizers.ToDictionary(o => o.Id);
            
            // Build electrical connectivity graph
            _electricalGraph = BuildElectricalGraph(curves, lines);
        }

        private Dictionary<int, HashSet<int>> BuildElectricalGraph(
            List<BezierCurve> curves, 
            List<LineSegment> lines)
        {
            // Every kept optimizer gets an entry, even with no wires. This lets FollowString look
            // up any optimizer, and lets the edge code below index graph directly.
            Dictionary<int, HashSet<int>> graph = new Dictionary<int, HashSet<int>>();
            
            // Initialize graph for all optimizers
            foreach (SolarEdgeOptimizer opt in _optimizers)
            {
                graph[opt.Id] = new HashSet<int>();
            }
            
            // Create spatial index for fast optimizer lookup
            Dictionary<(int, int), List<SolarEdgeOptimizer>> optSpatial = 
                new Dictionary<(int, int), List<SolarEdgeOptimizer>>();
            
            foreach (SolarEdgeOptimizer opt in _optimizers)
            {
                // Buckets optimizers into 20-pixel cells. The cast truncates toward zero, so for
                // example Cx 45.3 falls in cell 2.
                int cellX = (int)(opt.Cx / 20.0);
                int cellY = (int)(opt.Cy / 20.0);
                (int, int) cellKey = (cellX, cellY);
                
                if (!optSpatial.ContainsKey(cellKey))
                    optSpatial[cellKey] = new List<SolarEdgeOptimizer>();
                optSpatial[cellKey].Add(opt);
            }
            
            // Helper function to find optimizer at point
            SolarEdgeOptimizer FindOptimizerAt(double x, double y)
            {
                // Because the 12-pixel tolerance is less than the 20-pixel cell size, the 3x3
                // block of neighbouring cells always contains every optimizer within reach of the
                // point.
                int cellX = (int)(x / 20.0);
                int cellY = (int)(y / 20.0);
                
                // Check 3x3 grid around point
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        (int, int) cell = (cellX + dx, cellY + dy);
                        if (optSpatial.ContainsKey(cell))
                        {
                            foreach (SolarEdgeOptimizer opt in optSpatial[cell])
                            {
                                // Compares squared distances to avoid a square root. An optimizer
                                // 9 pixels across and 8 down gives 81 + 64 = 145, which is under
                                // 144? No, 145 is just over 144 and is rejected.
                                double dist = Math.Pow(opt.Cx - x, 2.0) + Math.Pow(opt.Cy - y, 2.0);
                                // The first optimizer found within range is returned, not
                                // necessarily the nearest one, and cells are scanned in dx-then-dy
                                // order.
                                if (dist < 12 * 12) // 12 pixel tolerance
                                    return opt;
                            }
                        }
                    }
                }
                return null;
            }
            
            // Process curved lines
            foreach (BezierCurve curve in curves)
            {
                // Skips curves that fail IsSaturated or are short, with LengthSquared under 64,
                // meaning less than 8 units if it is a squared length.
                if (!curve.StrokeColor.IsSaturated() || curve.LengthSquared < 64)
                    continue;
                
                SolarEdgeOptimizer optStart = FindOptimizerAt(curve.Start.X, curve.Start.Y);
                SolarEdgeOptimizer optEnd = FindOptimizerAt(curve.End.X, curve.End.Y);
                
                // A wire whose two ends snap to the same optimizer would be a self-loop, so it is
                // ignored.
                if (optStart != null && optEnd != null && optStart.Id != optEnd.Id)
                {
                    // Both ends come from FindOptimizerAt, which only returns kept optimizers, so
                    // these keys always exist in graph.
                    graph[optStart.Id].Add(optEnd.Id);
                    graph[optEnd.Id].Add(optStart.Id);
                }
            }
            
            // Process straight lines
            foreach (LineSegment line in lines)
            {
                // Straight lines use a lower length cut than curves: LengthSquared under 16,
                // meaning 4 units if it is squared.
                if (!line.StrokeColor.IsSaturated() || line.LengthSquared < 16)
                    continue;
                
                SolarEdgeOptimizer optStart = FindOptimizerAt(line.Start.X, line.Start.Y);
                SolarEdgeOptimizer optEnd = FindOptimizerAt(line.End.X, line.End.Y);
                
                if (optStart != null && optEnd != null && optStart.Id != optEnd.Id)
                {
                    graph[optStart.Id].Add(optEnd.Id);
                    graph[optEnd.Id].Add(optStart.Id);
                }
            }
            
            return graph;
        }
        
        /// <summary>
        /// Returns one list per string, each in walk order. Optimizers without an X.Y label are
        /// never start points, but they can still appear inside a string when the walk reaches them
        /// through the graph.
        /// </summary>
        public List<List<SolarEdgeOptimizer>> FindStrings()
        {
            List<List<SolarEdgeOptimizer>> strings = new List<List<SolarEdgeOptimizer>>();
            // Shared across every FollowString call, so an optimizer claimed by an earlier string
            // is never repeated or restarted later.
            HashSet<int> visited = new HashSet<int>();
            
            // Only consider optimizers with X.Y pattern (exclude "SPARE" and other labels)
            Regex stringPattern = new Regex(@"^\d+\.\d+$");
            
            // Helper function to parse optimizer labels
            (int, int) ParseLabel(string label)
            {
                string[] parts = label.Split('.');
                // Only labels that matched the pattern reach this point, so both parts are digit
                // runs. int.Parse still throws OverflowException for a part that is too large for
                // an int.
                return (int.Parse(parts[0]), int.Parse(parts[1]));
            }
            
            // Sort optimizers by label X.Y in ascending order
            List<SolarEdgeOptimizer> sortedOptimizers = _optimizers
                .Where(o => stringPattern.IsMatch(o.Label))
                .OrderBy(o => ParseLabel(o.Label))
                .ToList();
            
            foreach (SolarEdgeOptimizer startOpt in sortedOptimizers)
            {
                // Skips optimizers already absorbed into an earlier string. For example, if "1.1"
                // walks through "1.2", then "1.2" starts nothing.
                if (visited.Contains(startOpt.Id))
                    continue;
                
                List<SolarEdgeOptimizer> currentString = FollowString(startOpt, visited);
                if (currentString.Count > 0)
                    strings.Add(currentString);
            }
            
            return strings;
        }
        
        /// <summary>
        /// Greedy walk that marks and appends optimizers until no unvisited neighbour is left. At a
        /// branch, only one arm is followed, and the others can only be picked up later from their
        /// own labelled start points.
        /// </summary>
        private List<SolarEdgeOptimizer> FollowString(SolarEdgeOptimizer start, HashSet<int> visited)
        {
            List<SolarEdgeOptimizer> stringRoute = new List<SolarEdgeOptimizer>();
            SolarEdgeOptimizer current = start;
            
            while (current != null)
            {
                // Stops the walk if a node is already marked. This also makes the walk return an
                // empty list when the start itself was visited.
                if (visited.Contains(current.Id))
                    break; // Circular reference prevention
                
                visited.Add(current.Id);
                stringRoute.Add(current);
                
                // Get electrical connections from graph
                SolarEdgeOptimizer next = null;
                if (_electricalGraph.TryGetValue(current.Id, out HashSet<int> connectedIds))
                {
                    // Takes the first unvisited neighbour in the set's enumeration order. When
                    // there are several candidates, which one is taken depends on the HashSet and
                    // not on position or label.
                    foreach (int connId in connectedIds)
                    {
                        if (!visited.Contains(connId) && _optimizerById.TryGetValue(connId, out SolarEdgeOptimizer nextOpt))
                        {
                            next = nextOpt;
                            break;
                        }
                    }
                }
                
                // A null next ends the loop, meaning the string has reached a node with no
                // unvisited neighbours.
                current = next;
            }
            
            return stringRoute;
        }

        /// <summary>
        /// Convenience overload that discards the strings used.
        /// </summary>
        public Dictionary<int, int> ComputeSequences()
        {
            List<List<SolarEdgeOptimizer>> usedStrings;
            return ComputeSequences(out usedStrings);
        }

        /// <summary>
        /// Returns a map from panel Id to a 1-based sequence number. The out list holds exactly the
        /// strings that were numbered, in the order they were processed.
        /// </summary>
        public Dictionary<int, int> ComputeSequences(out List<List<SolarEdgeOptimizer>> usedStrings)
        {
            Dictionary<int, int> panelSequences = new Dictionary<int, int>();
            List<List<SolarEdgeOptimizer>> strings = FindStrings();
            usedStrings = strings;
            // The counter continues across strings. If the first string numbers 6 panels, the next
            // string starts at 7.
            int currentSequence = 1;
            
            foreach (List<SolarEdgeOptimizer> stringOpts in strings)
            {
                SolarEdgePanel lastPanel = null;
                // Reset for each string, so direction learned on one string never affects another.
                int hDirection = 0; // 0 = unknown, 1 = increasing X, -1 = decreasing X
                
                for (int optIdx = 0; optIdx < stringOpts.Count; optIdx++)
                {
                    SolarEdgeOptimizer opt = stringOpts[optIdx];
                    
                    // Resolves the optimizer's panel Ids to grid panels, dropping any Ids that are
                    // not on the grid.
                    List<SolarEdgePanel> optPanels = opt.PanelIds
                        .Where(pid => _panelById.ContainsKey(pid))
                        .Select(pid => _panelById[pid])
                        .ToList();
                    
                    // An optimizer with no grid panels is skipped and does not change lastPanel.
                    // It can still be nextOpt for the optimizer before it.
                    if (optPanels.Count == 0)
                        continue;
                    
                    // Lookahead uses the next optimizer in the string even if that one has no grid
                    // panels.
                    SolarEdgeOptimizer nextOpt = (optIdx + 1 < stringOpts.Count) ? stringOpts[optIdx + 1] : null;
                    
                    List<SolarEdgePanel> sequencedPanels;
                    
                    if (optPanels.Count == 1)
                    {
                        sequencedPanels = optPanels;
                        
                        // Update horizontal direction
                        if (lastPanel != null)
                        {
                            double deltaX = optPanels[0].Cx - lastPanel.Cx;
                            // The direction changes only on a clear shift. Going from Cx 100 to
                            // 150 sets +1, while going from 100 to 105 keeps the old value.
                            if (Math.Abs(deltaX) > 10) // 10 pixel threshold
                            {
                                hDirection = deltaX > 0 ? 1 : -1;
                            }
                        }
                    }
                    else
                    {
                        // Two panels - determine order
                        SolarEdgePanel p1 = optPanels[0];
                        // When an optimizer has more than two grid panels, only the first two are
                        // passed on and numbered.
                        SolarEdgePanel p2 = optPanels[1];
                        
                        sequencedPanels = DetermineOrder(p1, p2, lastPanel, nextOpt, ref hDirection, opt);
                    }
                    
                    // Assign sequence numbers
                    foreach (SolarEdgePanel panel in sequencedPanels)
                    {
                        // A panel that appears under more than one optimizer keeps the first
                        // number it was given.
                        if (!panelSequences.ContainsKey(panel.Id))
                        {
                            panelSequences[panel.Id] = currentSequence++;
                        }
                    }
                    
                    // The last panel in the chosen order becomes the reference for the next
                    // optimizer, whether or not it got a new number just now.
                    lastPanel = sequencedPanels.Last();
                }
            }
            
            return panelSequences;
        }

        /// <summary>
        /// Returns p1 and p2 in sequence order and may update hDirection through ref. Rule 1
        /// applies when a previous panel exists, Rule 2 when only a next optimizer exists, and Rule
        /// 3 when neither exists. UseDistanceOrdering is only reached under Rule 1, where lastPanel
        /// is not null.
        /// </summary>
        private List<SolarEdgePanel> DetermineOrder(
            SolarEdgePanel p1, 
            SolarEdgePanel p2, 
            SolarEdgePanel lastPanel,
            SolarEdgeOptimizer nextOpt,
            ref int hDirection,
            SolarEdgeOptimizer currentOpt)
        {
            // Every branch below assigns this variable before the final return.
            List<SolarEdgePanel> orderedPanels;

            // Get panels from next optimizer (lookahead)
            List<SolarEdgePanel> nextOptPanels = nextOpt?.PanelIds
                .Where(pid => _panelById.ContainsKey(pid))
                .Select(pid => _panelById[pid])
                .ToList();
            
            // Rule 1: A previous panel exists - order relative to its row
            if (lastPanel != null)
            {
                // Row equality is what separates continuing along a row from turning onto a new
                // row.
                bool p1DiffRow = (p1.Row != lastPanel.Row);
                bool p2DiffRow = (p2.Row != lastPanel.Row);
                
                // When both panels are on a new row and a direction is already known, the
                // direction is reset from where the previous panel sits relative to the midpoint
                // of the pair. For example, last Cx 40 with the pair at 80 and 120 (midpoint 100)
                // gives +1.
                if (p1DiffRow && p2DiffRow && hDirection != 0)
                {
                    // Both on a different row from last - recompute horizontal direction
                    double avgX = (p1.Cx + p2.Cx) / 2.0;
                    hDirection = (lastPanel.Cx < avgX) ? 1 : -1;
                }
                
                // Exactly one panel is still on the previous row, so that panel is numbered first
                // and the string then turns.
                if (p1DiffRow != p2DiffRow)
                {
                    // One panel on last row, other on new row
                    // Put same-row panel first
                    orderedPanels = p1DiffRow 
                        ? new List<SolarEdgePanel> { p2, p1 }
                        : new List<SolarEdgePanel> { p1, p2 };
                    
                    // Update direction: new row likely reverses
                    if (hDirection != 0)
                        hDirection = -hDirection;
                }
                else if (p1DiffRow && p2DiffRow && nextOptPanels != null && nextOptPanels.Count >= 1)
                {
                    // Both on a different row - order by distance to next optimizer's panels
                    double minDist1 = nextOptPanels.Min(np => 
                        Math.Abs(p1.Cx - np.Cx) + Math.Abs(p1.Cy - np.Cy));
                    // Uses Manhattan distance. The panel nearer the next optimizer's panels goes
                    // second so the string continues from it. On a tie, p1 stays first.
                    double minDist2 = nextOptPanels.Min(np => 
                        Math.Abs(p2.Cx - np.Cx) + Math.Abs(p2.Cy - np.Cy));
                    
                    if (minDist1 < minDist2)
                    {
                        orderedPanels = new List<SolarEdgePanel> { p2, p1 }; // Start from far
                    }
                    else
                    {
                        orderedPanels = new List<SolarEdgePanel> { p1, p2 };
                    }
                }
                else if (nextOpt != null && Math.Abs(nextOpt.Cy - currentOpt.Cy) > 20)
                {
                    // Next optimizer is on another row - follow the current horizontal direction
                    if (hDirection != 0)
                    {
                        // Reached when the next optimizer is more than 20 pixels away vertically
                        // and the panels are not split across rows. A leftward direction numbers
                        // the larger Cx first, and a rightward direction numbers the smaller Cx
                        // first.
                        if (hDirection < 0)
                        {
                            // Moving left - start from the right
                            orderedPanels = (p1.Cx < p2.Cx)
                                ? new List<SolarEdgePanel> { p2, p1 }
                                : new List<SolarEdgePanel> { p1, p2 };
                        }
                        else
                        {
                            // Moving right - start from the left
                            orderedPanels = (p1.Cx > p2.Cx)
                                ? new List<SolarEdgePanel> { p2, p1 }
                                : new List<SolarEdgePanel> { p1, p2 };
                        }
                    }
                    else
                    {
                        // No direction is known yet, so the panel nearer the previous panel comes
                        // first.
                        orderedPanels = UseDistanceOrdering(p1, p2, lastPanel);
                    }
                }
                else if (nextOpt != null)
                {
                    // Choose the order with the shorter path from last panel to next optimizer
                    double lastToP1 = Math.Sqrt(Math.Pow(p1.Cx - lastPanel.Cx, 2) + Math.Pow(p1.Cy - lastPanel.Cy, 2));
                    double lastToP2 = Math.Sqrt(Math.Pow(p2.Cx - lastPanel.Cx, 2) + Math.Pow(p2.Cy - lastPanel.Cy, 2));
                    double p1ToNext = Math.Sqrt(Math.Pow(p1.Cx - nextOpt.Cx, 2) + Math.Pow(p1.Cy - nextOpt.Cy, 2));
                    // Compares the two possible total paths: previous panel to the first panel,
                    // plus the second panel to the next optimizer's centre.
                    double p2ToNext = Math.Sqrt(Math.Pow(p2.Cx - nextOpt.Cx, 2) + Math.Pow(p2.Cy - nextOpt.Cy, 2));
                    
                    double pathP1First = lastToP1 + p2ToNext;
                    double pathP2First = lastToP2 + p1ToNext;
                    
                    // Worked case: last at (0,0), p1 at (10,0), p2 at (30,0), next at (50,0). p1
                    // first costs 10 + 20 = 30, and p2 first costs 30 + 40 = 70, so the order is
                    // p1, p2. Ties keep p1 first.
                    orderedPanels = (pathP1First <= pathP2First)
                        ? new List<SolarEdgePanel> { p1, p2 }
                        : new List<SolarEdgePanel> { p2, p1 };
                }
                else
                {
                    // Reached only when this is the last optimizer in the string and the panels
                    // are not split across rows.
                    orderedPanels = UseDistanceOrdering(p1, p2, lastPanel);
                }
                
                // Update horizontal direction from the chosen order
                double deltaX = orderedPanels[1].Cx - orderedPanels[0].Cx;
                // Applies to every Rule 1 branch. The order just chosen sets the direction
                // whenever the two panels are more than 10 pixels apart in X.
                if (Math.Abs(deltaX) > 10)
                {
                    hDirection = (deltaX > 0) ? 1 : -1;
                }
            }
            // Rule 2: Use next optimizer to determine direction and order
            else if (nextOpt != null)
            {
                // Rule 2 handles the first optimizer that has panels in a string. With no previous
                // panel, the relative position of the next optimizer is the only guide.
                bool nextIsRight = (nextOpt.Cx > currentOpt.Cx);
                
                // Check if panels are in the SAME row
                if (p1.Row == p2.Row)
                {
                    // Both panels in THE SAME row - use horizontal distance
                    if (nextOpt != null && Math.Abs(nextOpt.Cy - currentOpt.Cy) > 20)
                    {
                        // Used when the next optimizer lies more than 20 pixels above or below.
                        // The panel horizontally nearer one of the next optimizer's first two
                        // panels goes last.
                        if (nextOptPanels != null && nextOptPanels.Count >= 2)
                        {
                            SolarEdgePanel ne1 = nextOptPanels[0];
                            SolarEdgePanel ne2 = nextOptPanels[1];
                            
                            double minXDist1 = Math.Min(Math.Abs(p1.Cx - ne1.Cx), Math.Abs(p1.Cx - ne2.Cx));
                            double minXDist2 = Math.Min(Math.Abs(p2.Cx - ne1.Cx), Math.Abs(p2.Cx - ne2.Cx));
                            
                            // If the two horizontal gaps differ by less than 5 pixels, full
                            // Euclidean distance to all of the next optimizer's panels breaks the
                            // tie. The nearer panel still goes last.
                            if (Math.Abs(minXDist1 - minXDist2) < 5)
                            {
                                // Horizontal distances nearly equal - use Cartesian distance to next panels
                                double minDist1 = nextOptPanels.Min(np =>
                                    Math.Sqrt(Math.Pow(p1.Cx - np.Cx, 2) + Math.Pow(p1.Cy - np.Cy, 2)));
                                double minDist2 = nextOptPanels.Min(np =>
                                    Math.Sqrt(Math.Pow(p2.Cx - np.Cx, 2) + Math.Pow(p2.Cy - np.Cy, 2)));
                                
                                orderedPanels = (minDist1 < minDist2)
                                    ? new List<SolarEdgePanel> { p2, p1 }
                                    : new List<SolarEdgePanel> { p1, p2 };
                            }
                            else if (minXDist1 < minXDist2)
                            {
                                orderedPanels = new List<SolarEdgePanel> { p2, p1 };
                            }
                            else
                            {
                                orderedPanels = new List<SolarEdgePanel> { p1, p2 };
                            }
                        }
                        else
                        {
                            // With fewer than two next panels, the horizontal gap to the next
                            // optimizer's centre is used instead. On a tie, p1 goes last.
                            double distToP1 = Math.Abs(p1.Cx - nextOpt.Cx);
                            double distToP2 = Math.Abs(p2.Cx - nextOpt.Cx);
                            
                            if (distToP1 <= distToP2)
                            {
                                // p1 closer - add p2 first, then p1
                                orderedPanels = new List<SolarEdgePanel> { p2, p1 };
                            }
                            else
                            {
                                // p2 closer - add p1 first, then p2
                                orderedPanels = new List<SolarEdgePanel> { p1, p2 };
                            }
                        }
                    }
                    else
                    {
                        // Use Cartesian distance to next optimizer
                        double d1 = Math.Sqrt(Math.Pow(p1.Cx - nextOpt.Cx, 2) + Math.Pow(p1.Cy - nextOpt.Cy, 2));
                        // When the next optimizer is on roughly the same height, the panel nearer
                        // its centre goes second. Equal distances put p1 second.
                        double d2 = Math.Sqrt(Math.Pow(p2.Cx - nextOpt.Cx, 2) + Math.Pow(p2.Cy - nextOpt.Cy, 2));
                        
                        if (d1 <= d2)
                        {
                            // p1 closer - add p2 first, then p1
                            orderedPanels = new List<SolarEdgePanel> { p2, p1 };
                        }
                        else
                        {
                            // p2 closer - add p1 first, then p2
                            orderedPanels = new List<SolarEdgePanel> { p1, p2 };
                        }
                    }
                }
                else
                {
                    // Different rows - prioritize same-row panels unless forced to change
                    SolarEdgePanel sameRowPanel = null;
                    
                    // The panels span two rows. The next optimizer's leftmost panel when moving
                    // right, or rightmost panel when moving left, marks the row the string should
                    // end on.
                    if (nextOptPanels != null && nextOptPanels.Count >= 2)
                    {
                        // Look ahead: calculate which panels would have better connections
                        // Check all panels in next optimizer
                        SolarEdgePanel ne1 = nextOptPanels[0];
                        SolarEdgePanel ne2 = nextOptPanels[1];
                        
                        // Choose based on direction of travel (leftmost or rightmost)
                        if (nextIsRight)
                        {
                            // Moving right - prefer leftmost panel in next optimizer
                            sameRowPanel = (ne1.Cx < ne2.Cx) ? ne1 : ne2;
                        }
                        else
                        {
                            // Moving left - prefer rightmost panel in next optimizer
                            sameRowPanel = (ne1.Cx > ne2.Cx) ? ne1 : ne2;
                        }
                    }
                    else if (nextOptPanels != null && nextOptPanels.Count == 1)
                    {
                        // With a single next panel, that panel sets the preferred row whatever the
                        // direction.
                        sameRowPanel = nextOptPanels[0];
                    }
                    
                    if (sameRowPanel != null)
                    {
                        // Check if one of our panels is on the preferred row
                        bool p1SameRow = (p1.Row == sameRowPanel.Row);
                        bool p2SameRow = (p2.Row == sameRowPanel.Row);
                        
                        // The panel sharing the preferred row is placed second, so the string
                        // leaves this optimizer on the row where it continues.
                        if (p1SameRow && !p2SameRow)
                        {
                            // p1 on preferred row, p2 switches rows - prioritize p1
                            orderedPanels = new List<SolarEdgePanel> { p2, p1 };
                        }
                        else if (p2SameRow && !p1SameRow)
                        {
                            // p2 on preferred row, p1 switches rows - prioritize p2
                            orderedPanels = new List<SolarEdgePanel> { p1, p2 };
                        }
                        else
                        {
                            // Both or neither on preferred row - continue with directional logic
                            if (nextIsRight)
                            {
                                // Next is to the right - start from LEFT side
                                orderedPanels = (p1.Cx < p2.Cx)
                                    ? new List<SolarEdgePanel> { p1, p2 }
                                    : new List<SolarEdgePanel> { p2, p1 };
                            }
                            else
                            {
                                // Next is to the left - start from RIGHT side
                                orderedPanels = (p1.Cx > p2.Cx)
                                    ? new List<SolarEdgePanel> { p1, p2 }
                                    : new List<SolarEdgePanel> { p2, p1 };
                            }
                        }
                    }
                    else
                    {
                        // Forced to switch rows - only default to directional logic
                        if (nextIsRight)
                        {
                            // Next is to the right - start from LEFT side
                            // Panel with smaller Cx gets added first
                            orderedPanels = (p1.Cx < p2.Cx)
                                ? new List<SolarEdgePanel> { p1, p2 }
                                : new List<SolarEdgePanel> { p2, p1 };
                        }
                        else
                        {
                            // Next is to the left - start from RIGHT side
                            // Panel with larger Cx gets added first
                            orderedPanels = (p1.Cx > p2.Cx)
                                ? new List<SolarEdgePanel> { p1, p2 }
                                : new List<SolarEdgePanel> { p2, p1 };
                        }
                    }
                }
                
                // Update horizontal direction
                double delta = nextOpt.Cx - currentOpt.Cx;
                // Direction here comes from the two optimizer centres, not from the panel order.
                // An X gap of 10 pixels or less leaves it unchanged.
                if (Math.Abs(delta) > 10)
                {
                    hDirection = delta > 0 ? 1 : -1;
                }
            }
            else
            {
                // Rule 3: Default fallback
                orderedPanels = new List<SolarEdgePanel> { p1, p2 }.OrderBy(p => p.Cy).ThenBy(p => p.Cx).ToList();
            }

            // The result always holds exactly p1 and p2, in the chosen order.
            return orderedPanels;
        }

        /// <summary>
        /// Puts the panel nearer lastPanel first, and keeps p1 first on equal distances. lastPanel
        /// must not be null.
        /// </summary>
        private List<SolarEdgePanel> UseDistanceOrdering(SolarEdgePanel p1, SolarEdgePanel p2, SolarEdgePanel lastPanel)
        {
            double d1 = Math.Sqrt(Math.Pow(p1.Cx - lastPanel.Cx, 2) + Math.Pow(p1.Cy - lastPanel.Cy, 2));
            double d2 = Math.Sqrt(Math.Pow(p2.Cx - lastPanel.Cx, 2) + Math.Pow(p2.Cy - lastPanel.Cy, 2));
            // For example, last at (0,0), p1 at (30,40) (distance 50) and p2 at (0,20) (distance
            // 20) gives p2, p1.
            return (d1 <= d2) 
                ? new List<SolarEdgePanel> { p1, p2 }
                : new List<SolarEdgePanel> { p2, p1 };
        }
    }
}
