using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Local snake-walk wirer: answers a snake-walk request in the cloud service's response
    /// shape, so KickOffSnakeWalk can draw the result without the service (it falls back to the
    /// cloud only when this throws). Each group's modules are walked row by row in a snake
    /// (boustrophedon) order in the group's row frame. A group whose module count splits into
    /// strings of n-2 .. n modules (PanelGroupTradeCalculator.IsFeasibleCount) is cut into that
    /// many near-equal native strings; any other group is cut into full strings of n and leaves
    /// its tail over. Tails are then paired across groups into jumper strings, nearest pair first,
    /// when the two tails together make n-2 .. n modules and their facing ends lie within
    /// Threshold module lengths of each other. Modules left over stay unwired.
    /// </summary>
    internal static class LocalSnakeWalker
    {
        public static SnakeWalkerClient.SnakeWalkResponse WireLikeCloud(
            SnakeWalkerClient.FixturePayload fixture, SnakeWalkerClient.SnakeWalkOptions options)
        {
            if (fixture?.Groups == null) throw new ArgumentException("The snake-walk fixture has no groups.");
            int n = fixture.PanelsPerString;
            if (n <= 0) throw new ArgumentException("The snake-walk fixture has no panels-per-string.");
            var clock = Stopwatch.StartNew();
            double panelLength = Math.Max(fixture.Drawing?.PanelWidth ?? 0, fixture.Drawing?.PanelHeight ?? 0);
            double reach = (options?.Threshold ?? 1.5) * (panelLength > 0 ? panelLength : 1.0);

            var strings = new List<SnakeWalkerClient.SnakeString>();
            var tails = new List<(CloudAutofillClient.GroupInput Group, List<CloudAutofillClient.PanelInput> Panels)>();
            int feasibleGroups = 0, panelsTotal = 0, nativeStrings = 0;
            foreach (CloudAutofillClient.GroupInput group in fixture.Groups)
            {
                List<CloudAutofillClient.PanelInput> walk = SnakeOrder(group.Panels, fixture.Drawing?.PanelHeight ?? 0);
                panelsTotal += walk.Count;
                if (walk.Count == 0) continue;
                List<int> lengths;
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, walk.Count))
                {
                    feasibleGroups++;
                    int count = (walk.Count + n - 1) / n;
                    // Near-equal lengths: the first (total mod count) strings get one module more.
                    lengths = Enumerable.Range(0, count).Select(i => walk.Count / count + (i < walk.Count % count ? 1 : 0)).ToList();
                }
                else
                {
                    lengths = Enumerable.Repeat(n, walk.Count / n).ToList();
                }
                int at = 0;
                foreach (int length in lengths)
                {
                    strings.Add(NewString("native", walk.Skip(at).Take(length), group.Handle, null, null));
                    nativeStrings++;
                    at += length;
                }
                if (at < walk.Count) tails.Add((group, walk.Skip(at).ToList()));
            }

            // Candidate jumpers between two tails, nearest facing ends first.
            var pairs = new List<(double Distance, int A, int B)>();
            for (int a = 0; a < tails.Count; a++)
                for (int b = a + 1; b < tails.Count; b++)
                {
                    int total = tails[a].Panels.Count + tails[b].Panels.Count;
                    if (!PanelGroupTradeCalculator.IsFeasibleCount(n, total) || total > n) continue;
                    double d = Nearest(tails[a].Panels, tails[b].Panels);
                    if (d <= reach) pairs.Add((d, a, b));
                }
            var used = new HashSet<int>();
            int jumperStrings = 0;
            foreach (var pair in pairs.OrderBy(p => p.Distance))
            {
                if (used.Contains(pair.A) || used.Contains(pair.B)) continue;
                used.Add(pair.A);
                used.Add(pair.B);
                var receiver = tails[pair.A];
                var donor = tails[pair.B];
                // The receiver's tail runs toward the donor and the donor's tail continues from
                // its end nearest the receiver.
                var donorPanels = Distance(receiver.Panels[receiver.Panels.Count - 1], donor.Panels[0])
                    <= Distance(receiver.Panels[receiver.Panels.Count - 1], donor.Panels[donor.Panels.Count - 1])
                    ? donor.Panels : Enumerable.Reverse(donor.Panels).ToList();
                strings.Add(NewString("jumper", receiver.Panels.Concat(donorPanels), receiver.Group.Handle, donor.Group.Handle, receiver.Group.Handle));
                jumperStrings++;
            }

            int wired = strings.Sum(s => s.Length);
            var unwiredGroups = new HashSet<string>(tails.Where((t, i) => !used.Contains(i)).Select(t => t.Group.Handle));
            for (int i = 0; i < strings.Count; i++) strings[i].StringIdx = i;
            return new SnakeWalkerClient.SnakeWalkResponse
            {
                Strings = strings,
                Stats = new SnakeWalkerClient.SnakeWalkStats
                {
                    Fails = unwiredGroups.Count,
                    FeasibleGroups = feasibleGroups,
                    TotalGroups = fixture.Groups.Count,
                    WiredPanels = wired,
                    PanelsTotal = panelsTotal,
                    WiredPct = panelsTotal > 0 ? Math.Round(100.0 * wired / panelsTotal, 1) : 0,
                    NJumperStrings = jumperStrings,
                    NNativePickerStrings = nativeStrings,
                    NNativeSolverStrings = 0,
                    ElapsedS = Math.Round(clock.Elapsed.TotalSeconds, 3)
                }
            };
        }

        /// <summary>
        /// The modules in snake order: rotated into the row frame of the first module's angle,
        /// grouped into rows (a new row starts where the cross-row position jumps by more than
        /// half a module), rows taken in order and every other row walked backwards.
        /// </summary>
        private static List<CloudAutofillClient.PanelInput> SnakeOrder(List<CloudAutofillClient.PanelInput> panels, double panelHeight)
        {
            if (panels == null || panels.Count == 0) return new List<CloudAutofillClient.PanelInput>();
            double angle = panels[0].Angle, cos = Math.Cos(angle), sin = Math.Sin(angle);
            var framed = panels.Where(p => p != null)
                .Select(p => (Panel: p, U: p.X * cos + p.Y * sin, V: -p.X * sin + p.Y * cos))
                .OrderBy(p => p.V).ToList();
            double rowGap = panelHeight > 0 ? panelHeight / 2.0 : 1e-6;
            var rows = new List<List<(CloudAutofillClient.PanelInput Panel, double U, double V)>>();
            foreach (var p in framed)
            {
                if (rows.Count == 0 || p.V - rows[rows.Count - 1][rows[rows.Count - 1].Count - 1].V > rowGap)
                    rows.Add(new List<(CloudAutofillClient.PanelInput, double, double)>());
                rows[rows.Count - 1].Add(p);
            }
            var walk = new List<CloudAutofillClient.PanelInput>();
            for (int r = 0; r < rows.Count; r++)
            {
                var ordered = r % 2 == 0 ? rows[r].OrderBy(p => p.U) : rows[r].OrderByDescending(p => p.U);
                walk.AddRange(ordered.Select(p => p.Panel));
            }
            return walk;
        }

        private static SnakeWalkerClient.SnakeString NewString(string type, IEnumerable<CloudAutofillClient.PanelInput> panels,
            string group, string donor, string receiver)
        {
            List<string> handles = panels.Select(p => p.Handle).ToList();
            return new SnakeWalkerClient.SnakeString
            {
                Type = type, Panels = handles, Length = handles.Count, Group = group,
                DonorGroup = donor, ReceiverGroup = receiver
            };
        }

        private static double Nearest(List<CloudAutofillClient.PanelInput> a, List<CloudAutofillClient.PanelInput> b)
        {
            double best = double.MaxValue;
            foreach (var p in a) foreach (var q in b) best = Math.Min(best, Distance(p, q));
            return best;
        }

        private static double Distance(CloudAutofillClient.PanelInput p, CloudAutofillClient.PanelInput q)
        {
            double dx = p.X - q.X, dy = p.Y - q.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
