using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Test1.DrawingCommands.DataContext;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;

namespace ObteVio
{
    /// <summary>
    /// Reads a SolarEdge stringing-layout PDF. On each page the module rectangles (the most common
    /// module-shaped rectangle size) are the panels, much smaller rectangles on them are the power
    /// optimizers (one serving one or two panels), "X.Y" texts on optimizers mark the first
    /// optimizer of inverter X's string Y, and coloured strokes between optimizers are the string
    /// wiring. Strings are walked with <see cref="SequenceComputer"/>; each array of touching
    /// panels becomes one panel grid (MatrixJson) numbered in string order.
    /// </summary>
    public sealed class SolarEdgePdfConverter : IDisposable
    {
        private static readonly Regex StringLabel = new Regex(@"^\d+\.\d+$");
        private static readonly string[] PositionKeywords = { "CENTER", "CENTRE", "LEFT", "RIGHT" };

        private readonly PdfDocument _document;
        private readonly List<SolarEdgePanel> _panels = new List<SolarEdgePanel>();
        private readonly List<SolarEdgeOptimizer> _optimizers = new List<SolarEdgeOptimizer>();
        private readonly Dictionary<int, int> _sequenceByPanel = new Dictionary<int, int>();
        /// <summary>Walk position of each wired panel on its page (SequenceComputer's numbering).</summary>
        private readonly Dictionary<int, int> _walkOrder = new Dictionary<int, int>();
        private readonly List<(PdfStringInfo Info, List<SolarEdgeOptimizer> Optimizers)> _strings = new List<(PdfStringInfo, List<SolarEdgeOptimizer>)>();

        public int TotalPanels => _panels.Count;
        public int TotalOptimizers => _optimizers.Count;
        /// <summary>True when the report names string positions (Center/Left/Right).</summary>
        public bool HasPositionKeywords { get; private set; }
        /// <summary>Strings per inverter number, ordered by input number.</summary>
        public Dictionary<int, List<PdfStringInfo>> InverterStrings { get; } = new Dictionary<int, List<PdfStringInfo>>();
        /// <summary>Every string in walk order (inverter, then input).</summary>
        public List<PdfStringInfo> AllStringInfos { get; } = new List<PdfStringInfo>();
        /// <summary>The wiring colour drawn for each inverter's strings.</summary>
        public Dictionary<int, RgbColor> InverterPdfColors { get; } = new Dictionary<int, RgbColor>();

        public SolarEdgePdfConverter(string pdfPath)
        {
            _document = PdfDocument.Open(pdfPath);
            try
            {
                foreach (Page page in _document.GetPages())
                    ReadPage(page);
                Sequence();
            }
            catch
            {
                _document.Dispose();
                throw;
            }
        }

        public void Dispose() => _document.Dispose();

        /// <summary>
        /// (ratio, optimizer frequency, panels on 2:1 optimizers, panels on 1:1 optimizers). The
        /// ratio is "2:1" or "1:1" when every optimizer serves two or one panels, "2:1 with
        /// exceptions" when at least 80% of the panels are on 2:1 optimizers, else "mixed"; the
        /// frequency is 2 for a mostly 2:1 layout, 1 for a mostly 1:1 layout and -1 without optimizers.
        /// </summary>
        public Tuple<string, int, int, int> DetectOptimizerRatio()
        {
            int twoToOne = _optimizers.Where(o => o.PanelIds.Count >= 2).Sum(o => o.PanelIds.Count);
            int oneToOne = _optimizers.Count(o => o.PanelIds.Count == 1);
            if (twoToOne + oneToOne == 0) return Tuple.Create("none", -1, 0, 0);
            string ratio = oneToOne == 0 ? "2:1"
                : twoToOne == 0 ? "1:1"
                : twoToOne >= 0.8 * (twoToOne + oneToOne) ? "2:1 with exceptions"
                : "mixed";
            int frequency = twoToOne >= oneToOne ? 2 : 1;
            return Tuple.Create(ratio, frequency, twoToOne, oneToOne);
        }

        /// <summary>
        /// One grid per array of touching panels: rows top to bottom, columns left to right, panel
        /// cells Code 1 (Id "P" + panel id, PDF centre as X/Y) and gaps Code -1. Panels are numbered
        /// 1.. in string order within the grid (0 when no string reaches them); Sequences holds the
        /// panel count of each string in the grid, in that order.
        /// </summary>
        public List<MatrixJson> GenerateMatrixJsons(string jobName)
        {
            var grids = new List<MatrixJson>();
            foreach (var grid in _panels.GroupBy(p => p.GridIndex).OrderBy(g => g.Key))
            {
                List<SolarEdgePanel> panels = grid.ToList();
                List<double> rowYs = Clusters(panels.Select(p => p.Cy), panels.Average(p => p.Height) / 2).OrderByDescending(y => y).ToList();
                List<double> colXs = Clusters(panels.Select(p => p.Cx), panels.Average(p => p.Width) / 2).OrderBy(x => x).ToList();

                // Panels of this grid in string order get 1, 2, ...; each string adds its count here.
                var localSeq = new Dictionary<int, int>();
                var sequences = new List<int>();
                foreach (var s in _strings)
                {
                    int count = 0;
                    foreach (var p in PanelsInOrder(s.Optimizers).Where(p => p.GridIndex == grid.Key && !localSeq.ContainsKey(p.Id)))
                    {
                        localSeq[p.Id] = localSeq.Count + 1;
                        count++;
                    }
                    if (count > 0) sequences.Add(count);
                }

                var json = new MatrixJson { Dwgname = jobName ?? "", Sequences = sequences };
                var cells = new SolarEdgePanel[rowYs.Count, colXs.Count];
                foreach (SolarEdgePanel p in panels)
                    cells[Nearest(rowYs, p.Cy), Nearest(colXs, p.Cx)] = p;
                for (int r = 0; r < rowYs.Count; r++)
                {
                    var row = new PanelRowJson();
                    for (int c = 0; c < colXs.Count; c++)
                    {
                        SolarEdgePanel p = cells[r, c];
                        if (p == null)
                        {
                            row.Panels.Add(new PanelJson { Code = -1, X = colXs[c], Y = rowYs[r] });
                            continue;
                        }
                        PdfStringInfo info = _strings.FirstOrDefault(s => s.Optimizers.Any(o => o.PanelIds.Contains(p.Id))).Info;
                        row.Panels.Add(new PanelJson
                        {
                            Code = 1,
                            Id = "P" + p.Id.ToString(CultureInfo.InvariantCulture),
                            Seq = localSeq.TryGetValue(p.Id, out int seq) ? seq : 0,
                            InverterId = info?.InverterId ?? -1,
                            StringInputNumber = info?.StringInputNumber ?? 0,
                            X = p.Cx,
                            Y = p.Cy
                        });
                    }
                    json.Rows.Add(row);
                }
                grids.Add(json);
            }
            return grids;
        }

        private void ReadPage(Page page)
        {
            var rects = new List<PdfRectangle>();
            var lines = new List<LineSegment>();
            var curves = new List<BezierCurve>();
            foreach (PdfPath path in page.Paths)
            {
                RgbColor stroke = path.IsStroked ? ToRgb(path.StrokeColor) : null;
                foreach (PdfSubpath sub in path)
                {
                    PdfRectangle? rect = sub.GetDrawnRectangle();
                    if (rect.HasValue && rect.Value.Width > 0 && rect.Value.Height > 0)
                    {
                        rects.Add(rect.Value);
                        continue;
                    }
                    if (stroke == null) continue;
                    foreach (var command in sub.Commands)
                    {
                        if (command is PdfSubpath.Line line)
                            lines.Add(new LineSegment { Start = Xy(line.From), End = Xy(line.To), StrokeColor = stroke });
                        else if (command is PdfSubpath.CubicBezierCurve cubic)
                            curves.Add(new BezierCurve { Start = Xy(cubic.StartPoint), End = Xy(cubic.EndPoint), Control1 = Xy(cubic.FirstControlPoint), Control2 = Xy(cubic.SecondControlPoint), StrokeColor = stroke });
                    }
                }
            }

            List<Word> words = page.GetWords().ToList();
            if (words.Any(w => PositionKeywords.Contains(w.Text.Trim().ToUpperInvariant())))
                HasPositionKeywords = true;

            // Panels: the most common module-shaped rectangle size on the page.
            var moduleShaped = rects.Where(r => Aspect(r) >= 1.2 && Aspect(r) <= 2.6).ToList();
            if (moduleShaped.Count == 0) return;
            var size = moduleShaped.GroupBy(r => (Math.Round(Math.Min(r.Width, r.Height), 0), Math.Round(Math.Max(r.Width, r.Height), 0)))
                .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key.Item1 * g.Key.Item2).First().Key;
            double panelArea = size.Item1 * size.Item2;
            var panelRects = moduleShaped
                .Where(r => Math.Abs(Math.Min(r.Width, r.Height) - size.Item1) <= 1 && Math.Abs(Math.Max(r.Width, r.Height) - size.Item2) <= 1)
                .GroupBy(r => (Math.Round(r.Centroid.X, 1), Math.Round(r.Centroid.Y, 1))).Select(g => g.First()).ToList();
            var pagePanels = panelRects.Select(r => new SolarEdgePanel
            {
                Id = _panels.Count + panelRects.IndexOf(r) + 1,
                Cx = r.Centroid.X,
                Cy = r.Centroid.Y,
                Width = r.Width,
                Height = r.Height
            }).ToList();
            AssignGridsAndRows(pagePanels, _panels.Select(p => p.GridIndex).DefaultIfEmpty(-1).Max() + 1);

            // Optimizers: small rectangles lying on one or two panels (the two panels it touches).
            var optimizerRects = rects
                .Where(r => r.Width * r.Height >= 0.01 * panelArea && r.Width * r.Height <= 0.4 * panelArea)
                .GroupBy(r => (Math.Round(r.Centroid.X, 1), Math.Round(r.Centroid.Y, 1))).Select(g => g.First());
            var pageOptimizers = new List<SolarEdgeOptimizer>();
            foreach (PdfRectangle r in optimizerRects)
            {
                List<int> served = pagePanels
                    .Where(p => Math.Abs(p.Cx - r.Centroid.X) <= (p.Width + r.Width) / 2 && Math.Abs(p.Cy - r.Centroid.Y) <= (p.Height + r.Height) / 2)
                    .OrderBy(p => Math.Pow(p.Cx - r.Centroid.X, 2) + Math.Pow(p.Cy - r.Centroid.Y, 2))
                    .Take(2).Select(p => p.Id).ToList();
                if (served.Count == 0) continue;
                pageOptimizers.Add(new SolarEdgeOptimizer { Id = _optimizers.Count + pageOptimizers.Count + 1, Cx = r.Centroid.X, Cy = r.Centroid.Y, PanelIds = served });
            }

            // A string label belongs to the nearest optimizer within twice the panel's short side.
            foreach (Word word in words.Where(w => StringLabel.IsMatch(w.Text.Trim())))
            {
                PdfPoint c = word.BoundingBox.Centroid;
                SolarEdgeOptimizer nearest = pageOptimizers
                    .OrderBy(o => Math.Pow(o.Cx - c.X, 2) + Math.Pow(o.Cy - c.Y, 2)).FirstOrDefault();
                if (nearest != null && Math.Sqrt(Math.Pow(nearest.Cx - c.X, 2) + Math.Pow(nearest.Cy - c.Y, 2)) <= 2 * size.Item1 && nearest.Label == "")
                    nearest.Label = word.Text.Trim();
            }

            _panels.AddRange(pagePanels);
            _optimizers.AddRange(pageOptimizers);

            // Strings are walked page by page: wires only join optimizers drawn on their own page.
            var walker = new SequenceComputer(pagePanels, pageOptimizers, curves, lines);
            Dictionary<int, int> walk = walker.ComputeSequences(out List<List<SolarEdgeOptimizer>> strings);
            foreach (var kv in walk)
                _walkOrder[kv.Key] = kv.Value;
            foreach (List<SolarEdgeOptimizer> route in strings)
            {
                string[] parts = route[0].Label.Split('.');
                var info = new PdfStringInfo
                {
                    InverterId = int.Parse(parts[0], CultureInfo.InvariantCulture),
                    StringInputNumber = int.Parse(parts[1], CultureInfo.InvariantCulture),
                    Label = route[0].Label
                };
                _strings.Add((info, route));
                if (!InverterPdfColors.ContainsKey(info.InverterId))
                {
                    RgbColor wire = WireColor(route, lines, curves);
                    if (wire != null) InverterPdfColors[info.InverterId] = wire;
                }
            }
        }

        /// <summary>Orders the strings by inverter and input, numbers their panels continuously
        /// and fills the per-inverter string lists.</summary>
        private void Sequence()
        {
            _strings.Sort((a, b) => a.Info.InverterId != b.Info.InverterId
                ? a.Info.InverterId.CompareTo(b.Info.InverterId)
                : a.Info.StringInputNumber.CompareTo(b.Info.StringInputNumber));
            foreach (var s in _strings)
            {
                foreach (SolarEdgePanel p in PanelsInOrder(s.Optimizers))
                {
                    if (_sequenceByPanel.ContainsKey(p.Id)) continue;
                    _sequenceByPanel[p.Id] = _sequenceByPanel.Count + 1;
                    s.Info.PanelSeqs.Add(_sequenceByPanel[p.Id]);
                }
                AllStringInfos.Add(s.Info);
                if (!InverterStrings.TryGetValue(s.Info.InverterId, out List<PdfStringInfo> list))
                    InverterStrings[s.Info.InverterId] = list = new List<PdfStringInfo>();
                list.Add(s.Info);
            }
        }

        /// <summary>The panels of a string in wiring order (the walk's panel numbering, which
        /// orders the two panels of a 2:1 optimizer).</summary>
        private IEnumerable<SolarEdgePanel> PanelsInOrder(List<SolarEdgeOptimizer> route)
        {
            var byId = _panels.ToDictionary(p => p.Id);
            return route.SelectMany(o => o.PanelIds).Distinct()
                .Where(id => byId.ContainsKey(id) && _walkOrder.ContainsKey(id))
                .OrderBy(id => _walkOrder[id])
                .Select(id => byId[id]);
        }

        /// <summary>Groups touching panels into arrays and numbers their rows by centre height.</summary>
        private static void AssignGridsAndRows(List<SolarEdgePanel> panels, int firstGrid)
        {
            var grid = new Dictionary<int, int>();
            int next = firstGrid;
            foreach (SolarEdgePanel seed in panels)
            {
                if (grid.ContainsKey(seed.Id)) continue;
                var stack = new Stack<SolarEdgePanel>();
                grid[seed.Id] = next;
                stack.Push(seed);
                while (stack.Count > 0)
                {
                    SolarEdgePanel p = stack.Pop();
                    foreach (SolarEdgePanel q in panels)
                    {
                        if (grid.ContainsKey(q.Id)) continue;
                        // Neighbours: gap between the rectangles under a quarter of the short side.
                        double gap = Math.Min(p.Width, p.Height) / 4;
                        if (Math.Abs(p.Cx - q.Cx) <= (p.Width + q.Width) / 2 + gap && Math.Abs(p.Cy - q.Cy) <= (p.Height + q.Height) / 2 + gap)
                        {
                            grid[q.Id] = next;
                            stack.Push(q);
                        }
                    }
                }
                next++;
            }
            foreach (var g in panels.GroupBy(p => grid[p.Id]))
            {
                List<double> rows = Clusters(g.Select(p => p.Cy), g.Average(p => p.Height) / 2).OrderByDescending(y => y).ToList();
                foreach (SolarEdgePanel p in g)
                {
                    p.GridIndex = grid[p.Id];
                    p.Row = p.GridIndex * 10000 + Nearest(rows, p.Cy);
                }
            }
        }

        private static RgbColor WireColor(List<SolarEdgeOptimizer> route, List<LineSegment> lines, List<BezierCurve> curves)
        {
            foreach (LineSegment stroke in lines.Concat(curves))
            {
                if (stroke.StrokeColor == null || !stroke.StrokeColor.IsSaturated()) continue;
                if (route.Any(o => Near(o, stroke.Start)) && route.Any(o => Near(o, stroke.End))) return stroke.StrokeColor;
            }
            return null;
        }

        private static bool Near(SolarEdgeOptimizer o, PdfXY p) => Math.Pow(o.Cx - p.X, 2) + Math.Pow(o.Cy - p.Y, 2) < 12 * 12;

        /// <summary>Centres of the groups of values that lie within tolerance of each other.</summary>
        private static List<double> Clusters(IEnumerable<double> values, double tolerance)
        {
            var centres = new List<double>();
            var members = new List<List<double>>();
            foreach (double v in values.OrderBy(v => v))
            {
                if (members.Count > 0 && v - members[members.Count - 1].Last() <= tolerance) members[members.Count - 1].Add(v);
                else members.Add(new List<double> { v });
            }
            foreach (var m in members) centres.Add(m.Average());
            return centres;
        }

        private static int Nearest(List<double> centres, double v)
        {
            int best = 0;
            for (int i = 1; i < centres.Count; i++)
                if (Math.Abs(centres[i] - v) < Math.Abs(centres[best] - v)) best = i;
            return best;
        }

        private static double Aspect(PdfRectangle r) => Math.Max(r.Width, r.Height) / Math.Min(r.Width, r.Height);

        private static PdfXY Xy(PdfPoint p) => new PdfXY(p.X, p.Y);

        private static RgbColor ToRgb(IColor color)
        {
            if (color == null) return null;
            try
            {
                var (r, g, b) = color.ToRGBValues();
                return new RgbColor(r, g, b);
            }
            catch (InvalidOperationException)
            {
                return null; // pattern colours have no RGB value
            }
        }
    }
}
