/*
 * Prepares and runs inverter placement for string groups whose centroids are 2D points. Groups can
 * be clustered by nearest centroid or packed into batches capped by string count, and each batch
 * gets a share of the requested inverter count. Batches are posted to a placement endpoint with at
 * most eight requests in flight, and the returned points are merged in batch order. The merged
 * list is then trimmed or padded to the requested count, and any cable not yet attached is
 * assigned to a point. Coordinates in the group JSON are "x,y" strings, and endpoint handles are
 * compared without regard to case.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Drawing;
using System.Data.SQLite;
using System.Globalization;
using Cable_Sizing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic;

using Autodesk.AutoCAD.Runtime;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using AcadDatabaseService = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Windows;
using PlottingView = Autodesk.AutoCAD.PlottingServices.View;
using ObteVio.Core;
using ObteVio.Core.Geometry;
using ObteVio.Core.IO;
using ObteVio.Core.Extensions;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using static Cable_Sizing.Class1;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media;
using File = System.IO.File;
using Point = System.Drawing.Point;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Clusters groups by a k-means style pass with exactly eight rounds and no convergence
        /// check. Empty clusters are dropped at the end, so the result can hold fewer lists than
        /// clusterCount.
        /// </summary>
        private List<List<InverterPlacementGroup>> ClusterGroupsByNearestCentroid(List<InverterPlacementGroup> groups, int clusterCount)
        {
            var clusters = new List<List<InverterPlacementGroup>>();
            if (groups == null || groups.Count == 0)
            {
                return clusters;
            }

            // One cluster is asked for or there is one group, so all groups go into a single
            // cluster as a new list copied from the input.
            if (clusterCount <= 1 || groups.Count == 1)
            {
                clusters.Add(new List<InverterPlacementGroup>(groups));
                return clusters;
            }

            // Capping the count at the group count keeps the evenly spaced seed indexes distinct.
            clusterCount = Math.Min(clusterCount, groups.Count);
            double minX = groups.Min(g => g.Centroid.X);
            double maxX = groups.Max(g => g.Centroid.X);
            double minY = groups.Min(g => g.Centroid.Y);
            double maxY = groups.Max(g => g.Centroid.Y);
            // The sweep follows the wider side of the centroid bounding box, and a tie picks X.
            // The other axis breaks ties so the order is fixed.
            bool sortByX = (maxX - minX) >= (maxY - minY);
            var ordered = groups.OrderBy(g => sortByX ? g.Centroid.X : g.Centroid.Y)
                                .ThenBy(g => sortByX ? g.Centroid.Y : g.Centroid.X)
                                .ToList();
            var seeds = new List<Point2d>();
            for (int i = 0; i < clusterCount; i++)
            {
                // Seeds are spread evenly through the sorted order. For 10 groups and 4 clusters
                // the step is 9/3 = 3, so the seeds are the centroids at indexes 0, 3, 6 and 9.
                int index = (int)Math.Round(i * (double)(ordered.Count - 1) / Math.Max(1, clusterCount - 1));
                seeds.Add(ordered[index].Centroid);
            }

            List<List<InverterPlacementGroup>> assignments = null;
            for (int iteration = 0; iteration < 8; iteration++)
            {
                assignments = new List<List<InverterPlacementGroup>>();
                for (int i = 0; i < clusterCount; i++)
                {
                    assignments.Add(new List<InverterPlacementGroup>());
                }

                foreach (var group in groups)
                {
                    int nearest = 0;
                    double nearestDistance = double.MaxValue;
                    for (int i = 0; i < seeds.Count; i++)
                    {
                        double dx = group.Centroid.X - seeds[i].X;
                        double dy = group.Centroid.Y - seeds[i].Y;
                        // Squared distance is enough to compare. Because the test is strict, a tie
                        // goes to the lower seed index.
                        double distance = (dx * dx) + (dy * dy);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = i;
                        }
                    }

                    assignments[nearest].Add(group);
                }

                for (int i = 0; i < assignments.Count; i++)
                {
                    // A seed with no members keeps its old position. Other seeds move to the
                    // string-weighted centroid of their members.
                    if (assignments[i].Count > 0)
                    {
                        seeds[i] = WeightedCentroid(assignments[i]);
                    }
                }
            }

            foreach (var assignment in assignments ?? new List<List<InverterPlacementGroup>>())
            {
                if (assignment.Count > 0)
                {
                    clusters.Add(assignment);
                }
            }

            return clusters;
        }

        /// <summary>
        /// Packs groups into batches by sweeping along the wider axis. Neighbouring groups are
        /// added until the next one would push the total past maxStringsPerBatch. With a limit of
        /// 10 and counts 4, 5, 3 the batches are [4, 5] and [3].
        /// </summary>
        private List<List<InverterPlacementGroup>> SplitPlacementGroupsByPayload(
            List<InverterPlacementGroup> groups,
            int maxStringsPerBatch)
        {
            var result = new List<List<InverterPlacementGroup>>();
            if (groups == null || groups.Count == 0)
            {
                return result;
            }

            // A limit of zero or less means no limit, so all groups that fit go into one batch.
            if (maxStringsPerBatch <= 0)
            {
                maxStringsPerBatch = int.MaxValue;
            }

            double minX = groups.Min(g => g.Centroid.X);
            double maxX = groups.Max(g => g.Centroid.X);
            double minY = groups.Min(g => g.Centroid.Y);
            double maxY = groups.Max(g => g.Centroid.Y);
            bool sortByX = (maxX - minX) >= (maxY - minY);
            var ordered = groups.OrderBy(g => sortByX ? g.Centroid.X : g.Centroid.Y)
                                .ThenBy(g => sortByX ? g.Centroid.Y : g.Centroid.X)
                                .ToList();
            var current = new List<InverterPlacementGroup>();
            int currentStrings = 0;
            foreach (var group in ordered)
            {
                // A group that alone exceeds the limit first closes the open batch. It is then cut
                // into single-group chunks, and each chunk becomes its own batch.
                if (group.StringCount > maxStringsPerBatch)
                {
                    if (current.Count > 0)
                    {
                        result.Add(current);
                        current = new List<InverterPlacementGroup>();
                        currentStrings = 0;
                    }

                    result.AddRange(SplitSingleLargeGroup(group, maxStringsPerBatch));
                    continue;
                }

                // The Count check stops an empty batch from being emitted when the first group
                // already fills the limit.
                if (current.Count > 0 && currentStrings + group.StringCount > maxStringsPerBatch)
                {
                    result.Add(current);
                    current = new List<InverterPlacementGroup>();
                    currentStrings = 0;
                }

                current.Add(group);
                currentStrings += group.StringCount;
            }

            if (current.Count > 0)
            {
                result.Add(current);
            }

            return result;
        }

        /// <summary>
        /// Cuts one group's "strings" array into chunks of at most maxStringsPerBatch. Each chunk
        /// becomes a one-group batch. For 25 strings and a limit of 10 the chunks hold 10, 10 and
        /// 5. A group with no "strings" array, or an empty one, yields no chunks.
        /// </summary>
        private List<List<InverterPlacementGroup>> SplitSingleLargeGroup(InverterPlacementGroup group, int maxStringsPerBatch)
        {
            var chunks = new List<List<InverterPlacementGroup>>();
            var strings = group.GroupJson["strings"] as JArray;
            if (strings == null || strings.Count == 0)
            {
                return chunks;
            }

            int chunkSize = Math.Max(1, maxStringsPerBatch);
            for (int offset = 0; offset < strings.Count; offset += chunkSize)
            {
                int count = Math.Min(chunkSize, strings.Count - offset);
                // Each chunk deep-clones the whole group JSON and replaces only "strings". Chunks
                // therefore share no JSON nodes with the parent or with each other.
                var groupClone = (JObject)group.GroupJson.DeepClone();
                var stringSubset = new JArray();
                for (int i = offset; i < offset + count; i++)
                {
                    stringSubset.Add(strings[i].DeepClone());
                }

                groupClone["strings"] = stringSubset;
                chunks.Add(new List<InverterPlacementGroup>
                {
                    new InverterPlacementGroup
                    {
                        // Handle, key and centroid come from the parent, so all chunks sit at the
                        // same centroid. StringCount is the chunk's JSON string count.
                        Handle = group.Handle,
                        Key = group.Key,
                        GroupJson = groupClone,
                        StringCount = count,
                        Centroid = group.Centroid
                    }
                });
            }

            return chunks;
        }

        /// <summary>
        /// Shares requestedInverterCount among batches in proportion to string count, using floors
        /// plus largest remainders, with at least one inverter per batch. For 6 requested and
        /// batches of 5, 3 and 2 strings, the raw shares are 3.0, 1.8 and 1.2. The floors give 3,
        /// 1, 1, and the 0.8 remainder wins the spare, ending at 3, 2, 1.
        /// </summary>
        private void AllocatePlacementBatchTargets(
            List<InverterPlacementBatch> batches,
            int requestedInverterCount,
            int totalStringCount)
        {
            if (batches == null || batches.Count == 0)
            {
                return;
            }

            if (batches.Count == 1)
            {
                // A single batch gets the whole request, with a minimum of one.
                batches[0].TargetInverters = Math.Max(1, requestedInverterCount);
                return;
            }

            var rows = new List<(InverterPlacementBatch Batch, double Fraction)>();
            int total = 0;
            foreach (var batch in batches)
            {
                // When there are no strings, each raw share is 1.0, so every batch starts at one
                // inverter.
                double raw = totalStringCount > 0
                    ? batch.StringCount * (double)requestedInverterCount / totalStringCount
                    : 1.0;
                int floor = (int)Math.Floor(raw);
                batch.TargetInverters = Math.Max(1, floor);
                total += batch.TargetInverters;
                rows.Add((batch, raw - floor));
            }

            if (total < requestedInverterCount)
            {
                // Higher remainders gain first, and more strings breaks ties. The modulo lets the
                // loop wrap if the shortfall exceeds the batch count.
                var ordered = rows.OrderByDescending(r => r.Fraction)
                                  .ThenByDescending(r => r.Batch.StringCount)
                                  .ToList();
                for (int i = 0; total < requestedInverterCount && ordered.Count > 0; i++)
                {
                    ordered[i % ordered.Count].Batch.TargetInverters++;
                    total++;
                }
            }
            else if (total > requestedInverterCount)
            {
                // Overshoot can only come from the one-per-batch minimum. Inverters are taken back
                // first from batches with the smallest remainder, then fewest strings, and never
                // below one.
                var ordered = rows.OrderBy(r => r.Fraction)
                                  .ThenBy(r => r.Batch.StringCount)
                                  .ToList();
                int i = 0;
                while (total > requestedInverterCount && ordered.Count > 0)
                {
                    var batch = ordered[i % ordered.Count].Batch;
                    if (batch.TargetInverters > 1)
                    {
                        batch.TargetInverters--;
                        total--;
                    }

                    i++;
                    // The loop stops after more than four passes once every batch is at one. The
                    // total then stays above the request, as with 3 batches and 2 requested, which
                    // ends at 3.
                    if (i > ordered.Count * 4 && ordered.All(r => r.Batch.TargetInverters <= 1))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Serializes deep clones of the groups' JSON as compact {"groups":[...]}. The source
        /// objects are left unchanged.
        /// </summary>
        private string BuildStringDataPayload(List<InverterPlacementGroup> groups)
        {
            var root = new JObject();
            var outputGroups = new JArray();
            foreach (var group in groups)
            {
                outputGroups.Add(group.GroupJson.DeepClone());
            }
            root["groups"] = outputGroups;
            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Averages centroids weighted by string count, with each group weighted at least 1. Groups
        /// at (0,0) with 2 strings and (10,0) with 3 strings give (6,0). An empty list gives (0,0).
        /// </summary>
        private Point2d WeightedCentroid(List<InverterPlacementGroup> groups)
        {
            double xSum = 0;
            double ySum = 0;
            int weight = 0;
            foreach (var group in groups)
            {
                int groupWeight = Math.Max(1, group.StringCount);
                xSum += group.Centroid.X * groupWeight;
                ySum += group.Centroid.Y * groupWeight;
                weight += groupWeight;
            }

            return weight <= 0
                ? new Point2d(0, 0)
                : new Point2d(xSum / weight, ySum / weight);
        }

        /// <summary>
        /// Averages every start and end coordinate that parses. A string with only one readable
        /// endpoint adds one point. The method returns false with (0,0) when the array is missing
        /// or empty, or when no coordinate parses.
        /// </summary>
        private bool TryGetGroupCentroidFromStringData(JObject groupObj, out Point2d centroid)
        {
            centroid = new Point2d(0, 0);
            var strings = groupObj?["strings"] as JArray;
            if (strings == null || strings.Count == 0)
            {
                return false;
            }

            double xSum = 0;
            double ySum = 0;
            int count = 0;
            foreach (var stringToken in strings)
            {
                if (TryReadEndpointPoint(stringToken["startPoint"], out Point2d start))
                {
                    xSum += start.X;
                    ySum += start.Y;
                    count++;
                }

                if (TryReadEndpointPoint(stringToken["endPoint"], out Point2d end))
                {
                    xSum += end.X;
                    ySum += end.Y;
                    count++;
                }
            }

            if (count == 0)
            {
                return false;
            }

            centroid = new Point2d(xSum / count, ySum / count);
            return true;
        }

        private bool TryReadEndpointPoint(JToken endpoint, out Point2d point)
        {
            point = new Point2d(0, 0);
            // A missing endpoint or "coordinate" gives null text, which the parser rejects.
            string text = endpoint == null ? null : (string)endpoint["coordinate"];
            return TryParsePoint2d(text, out point);
        }

        /// <summary>
        /// Parses "x,y" with the invariant culture, so the period is the decimal mark. Parts past
        /// the second are ignored, so "12.5,3,0" gives (12.5, 3). Any failure leaves point at (0,0)
        /// and returns false.
        /// </summary>
        private bool TryParsePoint2d(string coordinate, out Point2d point)
        {
            point = new Point2d(0, 0);
            if (string.IsNullOrWhiteSpace(coordinate))
            {
                return false;
            }

            string[] parts = coordinate.Split(',');
            if (parts.Length < 2)
            {
                return false;
            }

            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x))
            {
                return false;
            }
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double y))
            {
                return false;
            }

            point = new Point2d(x, y);
            return true;
        }

        /// <summary>
        /// Posts all batches at once, with a semaphore letting eight requests run at a time.
        /// Results are reordered by BatchIndex, so the points follow batch order and not completion
        /// order. If any batch throws, awaiting WhenAll rethrows and no points are returned.
        /// </summary>
        private async Task<List<InverterPlacementPoint>> RunInverterPlacementBatchesAsync(
            HttpClient authClient,
            List<InverterPlacementBatch> batches,
            ProgressSession progress,
            CancellationToken cancellationToken)
        {
            var throttler = new SemaphoreSlim(8);
            try
            {
                var tasks = batches.Select(async batch =>
                {
                    // The wait sits outside the try block. A wait cancelled before it gets a slot
                    // throws without calling Release for a slot it never took.
                    await throttler.WaitAsync(cancellationToken);
                    try
                    {
                        return await PostInverterPlacementBatchAsync(authClient, batch, progress, cancellationToken);
                    }
                    finally
                    {
                        throttler.Release();
                    }
                }).ToArray();
                var results = await Task.WhenAll(tasks);
                return results
                    .OrderBy(r => r.BatchIndex)
                    .SelectMany(r => r.Points)
                    .ToList();
            }
            finally
            {
                // Dispose runs only after WhenAll has finished, and every Release happens inside a
                // task that has completed by then.
                throttler.Dispose();
            }
        }

        private async Task<InverterPlacementBatchResult> PostInverterPlacementBatchAsync(
            HttpClient authClient,
            InverterPlacementBatch batch,
            ProgressSession progress,
            CancellationToken cancellationToken)
        {
            // pairs_per_point comes from the batch, while the iteration count sent is fixed at 50.
            string endpoint = $"{InverterPlacementEndpoint}?pairs_per_point={batch.PairsPerPoint}&iterations=50";
            using (var content = new StringContent(batch.PayloadJson, Encoding.UTF8, "application/json"))
            {
                progress.MarkNetworkRequest($"inverter-placement batch {batch.Index + 1}");
                HttpResponseMessage response = await authClient.PostAsync(endpoint, content, cancellationToken);
                // The response body is read first so the thrown message can include it. Auth
                // failures raise UnauthorizedAccessException, and other failures raise a general
                // Exception, so callers can tell the two apart.
                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync();
                    progress.MarkNetworkError($"inverter-placement batch {batch.Index + 1} failed");
                    if (Auth0Service.IsAuthError(response))
                    {
                        throw new UnauthorizedAccessException(string.Format(
                            "Inverter placement auth failed: {0} {1} - {2}",
                            (int)response.StatusCode,
                            response.StatusCode,
                            errorBody));
                    }

                    throw new System.Exception($"Inverter placement batch {batch.Index + 1} failed: {(int)response.StatusCode} {response.StatusCode} - {errorBody}");
                }

                // Cancellation is checked again after a successful status, before the body is
                // read.
                cancellationToken.ThrowIfCancellationRequested();
                string inverterPlacementJson = await response.Content.ReadAsStringAsync();
                progress.MarkNetworkResponse($"inverter-placement batch {batch.Index + 1}");
                progress.SetDetail($"Completed batch {batch.Index + 1}: {batch.StringCount} strings, target {batch.TargetInverters} points.");
                // Progress advances by one for each finished batch, whatever order the batches
                // finish in.
                progress.Tick(1);
                return new InverterPlacementBatchResult
                {
                    BatchIndex = batch.Index,
                    Points = ParseInverterPlacementPoints(inverterPlacementJson)
                };
            }
        }

        /// <summary>
        /// Expects {"points":[{"position":{"x":..,"y":..},"associated_endpoints":[...]}]}. A
        /// missing "points" array gives an empty list, and missing x or y reads as 0. Malformed
        /// JSON throws from JObject.Parse.
        /// </summary>
        private List<InverterPlacementPoint> ParseInverterPlacementPoints(string inverterPlacementJson)
        {
            var parsedPoints = new List<InverterPlacementPoint>();
            var rootObj = JObject.Parse(inverterPlacementJson);
            var pointsArray = rootObj["points"] as JArray;
            if (pointsArray == null)
            {
                return parsedPoints;
            }

            foreach (var pointToken in pointsArray)
            {
                var positionToken = pointToken["position"];
                var point = new InverterPlacementPoint
                {
                    Position = new Point2d(
                        positionToken?["x"]?.Value<double>() ?? 0,
                        positionToken?["y"]?.Value<double>() ?? 0)
                };

                var endpoints = pointToken["associated_endpoints"] as JArray;
                if (endpoints != null)
                {
                    foreach (var endpointToken in endpoints)
                    {
                        point.Strings.Add(ReadPlacementEndpoint(endpointToken));
                    }
                }

                parsedPoints.Add(point);
            }

            return parsedPoints;
        }

        private Dictionary<string, string> ReadPlacementEndpoint(JToken s)
        {
            // Missing fields become empty strings. Only string_handle is upper-cased, and the
            // other values are kept as received.
            string stringHandle = (string)s?["string_handle"] ?? "";
            string groupHandle = (string)s?["group_handle"] ?? "";
            string startCoordinate = (string)s?["start_coordinate"] ?? "";
            string endCoordinate = (string)s?["end_coordinate"] ?? "";
            return new Dictionary<string, string>
            {
                { "string_handle", stringHandle.ToUpperInvariant() },
                { "group_handle", groupHandle },
                { "start_coordinate", startCoordinate },
                { "end_coordinate", endCoordinate }
            };
        }

        /// <summary>
        /// Forces the point list to requestedCount and then attaches any cable still missing. A
        /// count of zero or less returns an empty list and skips the cable pass.
        /// </summary>
        private List<InverterPlacementPoint> NormalizePlacementPointCount(
            List<InverterPlacementPoint> points,
            int requestedCount,
            List<Cable> unassignedStrings,
            int stringsPerInverter,
            Extents3d placementExtents)
        {
            points = points ?? new List<InverterPlacementPoint>();
            if (requestedCount <= 0)
            {
                return new List<InverterPlacementPoint>();
            }

            if (points.Count > requestedCount)
            {
                // Take keeps the earliest points, which after the batch merge belong to lower
                // batch indexes. Each string on a dropped point is moved one at a time to the
                // retained point chosen by FindNearestPlacementPoint for the dropped point's
                // position.
                var retained = points.Take(requestedCount).ToList();
                var overflow = points.Skip(requestedCount).ToList();
                foreach (var point in overflow)
                {
                    foreach (var stringInfo in point.Strings)
                    {
                        int nearest = FindNearestPlacementPoint(retained, point.Position, stringsPerInverter, true);
                        retained[nearest].Strings.Add(stringInfo);
                    }
                }
                points = retained;
            }
            else if (points.Count < requestedCount)
            {
                // Padding takes grid positions from BuildGridPlacementPoints, starting at the
                // current count, and the added points carry no strings. If the grid gives too few
                // positions, the list stays short of requestedCount.
                var filler = BuildGridPlacementPoints(unassignedStrings, requestedCount, stringsPerInverter, placementExtents, false);
                for (int i = points.Count; i < requestedCount && i < filler.Count; i++)
                {
                    points.Add(new InverterPlacementPoint { Position = filler[i].Position });
                }
            }

            EnsureEveryStringHasPlacement(points, unassignedStrings, stringsPerInverter);
            return points;
        }

        /// <summary>
        /// Attaches each cable whose handle is not yet on any point to the point that
        /// FindNearestPlacementPoint picks for it. The group and coordinate fields are left empty
        /// for these cables.
        /// </summary>
        private void EnsureEveryStringHasPlacement(
            List<InverterPlacementPoint> points,
            List<Cable> unassignedStrings,
            int stringsPerInverter)
        {
            if (points == null || points.Count == 0 || unassignedStrings == null)
            {
                return;
            }

            // Handles are matched case-insensitively, so upper-cased handles from the service
            // still match the cable handles.
            var placedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var point in points)
            {
                if (point.Strings == null)
                {
                    // A null Strings list is replaced so later Add calls on that point cannot
                    // fail.
                    point.Strings = new List<Dictionary<string, string>>();
                }

                foreach (var stringInfo in point.Strings)
                {
                    if (stringInfo != null && stringInfo.TryGetValue("string_handle", out var handle) && !string.IsNullOrWhiteSpace(handle))
                    {
                        placedHandles.Add(handle);
                    }
                }
            }

            var cableMidpoints = GetCableMidpoints(unassignedStrings);
            foreach (var cable in unassignedStrings)
            {
                // Null cables and cables with blank handles are skipped and never placed.
                if (cable == null || string.IsNullOrWhiteSpace(cable.mHandle) || placedHandles.Contains(cable.mHandle))
                {
                    continue;
                }

                // A precomputed midpoint is preferred. A cable missing from that map gets its
                // midpoint computed on its own.
                Point2d source = cableMidpoints.TryGetValue(cable.mHandle, out var midpoint)
                    ? midpoint
                    : GetCableMidpoint(cable);
                int nearest = FindNearestPlacementPoint(points, source, stringsPerInverter, true);
                var stringInfo = new Dictionary<string, string>
                {
                    { "string_handle", cable.mHandle },
                    { "group_handle", "" },
                    { "start_coordinate", "" },
                    { "end_coordinate", "" }
                };
                points[nearest].Strings.Add(stringInfo);
                // Recording the handle means a cable listed twice is attached only once.
                placedHandles.Add(cable.mHandle);
            }
        }

        /// <summary>
        /// Replaces both output dictionaries with a grid layout. Both are keyed by the zero-based
        /// point index: one holds "x" and "y" positions, and the other holds that point's strings,
        /// or an empty list when none. Unlike padding, it passes true as BuildGridPlacementPoints'
        /// last argument.
        /// </summary>
        private void BuildGridFallbackPlacement(
            List<Cable> unassignedStrings,
            int requestedInverterCount,
            int stringsPerInverter,
            Extents3d placementExtents,
            Dictionary<int, Dictionary<string, double>> inverterDetailDictionary,
            Dictionary<int, List<Dictionary<string, string>>> stringToInverterMap)
        {
            var points = BuildGridPlacementPoints(unassignedStrings, requestedInverterCount, stringsPerInverter, placementExtents, true);
            inverterDetailDictionary.Clear();
            stringToInverterMap.Clear();
            for (int i = 0; i < points.Count; i++)
            {
                inverterDetailDictionary[i] = new Dictionary<string, double>
                {
                    { "x", points[i].Position.X },
                    { "y", points[i].Position.Y }
                };
                stringToInverterMap[i] = points[i].Strings ?? new List<Dictionary<string, string>>();
            }
        }
    }
}
