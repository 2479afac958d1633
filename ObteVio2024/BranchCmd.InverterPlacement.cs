/*
 * Requests inverter placement points from a remote service in parallel batches and merges the
 * results in batch order. It parses each response into points that carry the string endpoint
 * records tied to them. It then reconciles the number of points with a requested count: surplus
 * points hand their strings to the nearest kept points, and a short list is padded with grid
 * positions. Any string cable still not referenced is attached to the point nearest its polyline
 * midpoint, preferring points below capacity. Helpers build a request body with existing inverters
 * as fixed centroids, read panel group data from anonymous blocks, and run an interactive command
 * that assigns combiner boxes to inverters and saves the mapping to the drawing properties.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Colossalbit.Auth0.Wpf;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Authentication;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Test1;
    using Test1.Telemetry;
    using Test1.Ui;
    using Tesseract;

    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Starts one task per batch, and the semaphore limits how many are posting at once to
        /// MaxParallelInverterPlacementRequests. WhenAll waits for every task, so if any post
        /// throws, that exception propagates and no points are returned. Results are sorted by
        /// BatchIndex before flattening, so the output order follows batch index rather than
        /// completion order. For example, batches 0, 1 and 2 that finish in the order 2, 0, 1 still
        /// yield the points of batch 0, then 1, then 2.
        /// </summary>
        private async global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<BranchCmd.InverterPlacementPoint>> RunInverterPlacementBatchesAsync(global::System.Net.Http.HttpClient authClient, global::System.Collections.Generic.List<BranchCmd.InverterPlacementBatch> batches, ProgressSession progress, global::System.Threading.CancellationToken cancellationToken)
        {
            global::System.Threading.SemaphoreSlim throttler = new global::System.Threading.SemaphoreSlim(MaxParallelInverterPlacementRequests);
            try
            {
                // ToArray forces the lazy Select to create every task before WhenAll, so all
                // batches queue on the semaphore immediately.
                BranchCmd.InverterPlacementBatchResult[] results = await global::System.Threading.Tasks.Task.WhenAll<BranchCmd.InverterPlacementBatchResult>(batches.Select<BranchCmd.InverterPlacementBatch, global::System.Threading.Tasks.Task<BranchCmd.InverterPlacementBatchResult>>((BranchCmd.InverterPlacementBatch batch) => PostBounded(batch)).ToArray<global::System.Threading.Tasks.Task<BranchCmd.InverterPlacementBatchResult>>());
                return results.OrderBy<BranchCmd.InverterPlacementBatchResult, int>((BranchCmd.InverterPlacementBatchResult r) => r.BatchIndex).SelectMany<BranchCmd.InverterPlacementBatchResult, BranchCmd.InverterPlacementPoint>((BranchCmd.InverterPlacementBatchResult r) => r.Points).ToList<BranchCmd.InverterPlacementPoint>();
            }
            finally
            {
                // WhenAll completes only after every task has finished, even when one fails, so no
                // PostBounded call can still be using the semaphore when it is disposed.
                throttler.Dispose();
            }

            // Local function that captures the throttler and token, so every batch shares the same
            // concurrency limit and cancellation.
            async global::System.Threading.Tasks.Task<BranchCmd.InverterPlacementBatchResult> PostBounded(BranchCmd.InverterPlacementBatch batch)
            {
                // The wait sits outside the try, so a cancellation thrown while waiting never
                // reaches the finally and never releases a slot that was not taken.
                await throttler.WaitAsync(cancellationToken);
                try
                {
                    return await this.PostInverterPlacementBatchAsync(authClient, batch, progress, cancellationToken);
                }
                finally
                {
                    // Releasing in finally lets a failed or cancelled post free its slot for the
                    // next waiting batch.
                    throttler.Release();
                }
            }
        }

        /// <summary>
        /// Posts one batch payload as UTF-8 JSON and turns the response into a result tagged with
        /// the batch index. A non-success status reads the body for the message and throws: an
        /// UnauthorizedAccessException when Auth0Service classes the response as an auth error,
        /// otherwise a general Exception. Both carry the numeric status, its name and the body.
        /// Progress is ticked only on success, so a failed batch never advances the count.
        /// </summary>
        private async global::System.Threading.Tasks.Task<BranchCmd.InverterPlacementBatchResult> PostInverterPlacementBatchAsync(global::System.Net.Http.HttpClient authClient, BranchCmd.InverterPlacementBatch batch, ProgressSession progress, global::System.Threading.CancellationToken cancellationToken)
        {
            // The query adds the batch's points-per-pair setting and a fixed iteration count; for
            // PairsPerPoint 12 the URL ends in "?pairs_per_point=12&iterations=50".
            string endpoint = $"{BranchCmd.InverterPlacementEndpoint}?pairs_per_point={batch.PairsPerPoint}&iterations=50";
            using (StringContent content = new StringContent(batch.PayloadJson, Encoding.UTF8, "application/json"))
            {
                // Batch indexes are zero-based; adding 1 gives the number shown in progress and
                // error text.
                progress.MarkNetworkRequest($"inverter-placement batch {batch.Index + 1}");
                HttpResponseMessage response = await authClient.PostAsync(endpoint, content, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync();
                    progress.MarkNetworkError($"inverter-placement batch {batch.Index + 1} failed");
                    // A separate exception type lets callers tell an authentication failure apart
                    // from other batch failures.
                    if (Auth0Service.IsAuthError(response))
                    {
                        throw new global::System.UnauthorizedAccessException($"Inverter placement auth failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
                    }

                    throw new global::System.Exception($"Inverter placement batch {batch.Index + 1} failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
                }

                string json = await response.Content.ReadAsStringAsync(cancellationToken);
                progress.MarkNetworkResponse($"inverter-placement batch {batch.Index + 1}");
                progress.SetDetail($"Completed batch {batch.Index + 1}: {batch.StringCount} strings, target {batch.TargetInverters} points.");
                progress.Tick(1);
                return new BranchCmd.InverterPlacementBatchResult
                {
                    BatchIndex = batch.Index,
                    Points = this.ParseInverterPlacementPoints(json)
                };
            }
        }

        /// <summary>
        /// JObject.Parse throws if the text is not a JSON object. A missing or non-array "points"
        /// member yields an empty list rather than an error. Each array item becomes one point, in
        /// array order, and each entry of its "associated_endpoints" array becomes one string
        /// record on that point.
        /// </summary>
        private List<BranchCmd.InverterPlacementPoint> ParseInverterPlacementPoints(string inverterPlacementJson)
        {
            List<BranchCmd.InverterPlacementPoint> placementPoints = new List<BranchCmd.InverterPlacementPoint>();
            JObject root = JObject.Parse(inverterPlacementJson);
            if (!(root["points"] is JArray pointArray))
                return placementPoints;
            foreach (JToken item in (IEnumerable<JToken>)pointArray)
            {
                JToken position = item["position"];
                BranchCmd.InverterPlacementPoint placementPoint = new BranchCmd.InverterPlacementPoint()
                {
                    Position = new Point2d(position?["x"]?.Value<double>() ?? 0.0, position?["y"]?.Value<double>() ?? 0.0)
                };
                if (item["associated_endpoints"] is JArray endpointArray)
                {
                    foreach (JToken endpoint in endpointArray)
                        placementPoint.Strings.Add(this.ReadPlacementEndpoint(endpoint));
                }
                placementPoints.Add(placementPoint);
            }
            return placementPoints;
        }

        /// <summary>
        /// Always produces all four keys, using an empty string for a null token or a missing
        /// member. Only the string handle is upper-cased with the invariant culture; the other
        /// three values are kept as received.
        /// </summary>
        private Dictionary<string, string> ReadPlacementEndpoint(JToken s) => new Dictionary<string, string>()
        {
            {
                "string_handle",
                ((s == null ? null : (string)s["string_handle"]) ?? "").ToUpperInvariant()
            },
            {
                "group_handle",
                (s == null ? null : (string)s["group_handle"]) ?? ""
            },
            {
                "start_coordinate",
                (s == null ? null : (string)s["start_coordinate"]) ?? ""
            },
            {
                "end_coordinate",
                (s == null ? null : (string)s["end_coordinate"]) ?? ""
            }
        };

        /// <summary>
        /// Returns exactly requestedCount points when enough positions are available. A null list
        /// counts as empty, and a count of zero or less returns a new empty list. With too many
        /// points, the first requestedCount are kept and every string of the others moves to the
        /// nearest kept point that has room. For example, 5 points with a request of 3 keep points
        /// 0 to 2 and spread the strings of points 3 and 4 over them. With too few, grid positions
        /// are appended, but only up to the number the grid yields.
        /// </summary>
        private List<BranchCmd.InverterPlacementPoint> NormalizePlacementPointCount(
          List<BranchCmd.InverterPlacementPoint> points,
          int requestedCount,
          List<Cable> unassignedStrings,
          int stringsPerInverter,
          Extents3d placementExtents)
        {
            points = points ?? new List<BranchCmd.InverterPlacementPoint>();
            if (requestedCount <= 0)
                return new List<BranchCmd.InverterPlacementPoint>();
            if (points.Count > requestedCount)
            {
                // The kept points are the earliest in list order, which after the batch merge
                // means the earliest batches.
                List<BranchCmd.InverterPlacementPoint> placementPoints = points.Take<BranchCmd.InverterPlacementPoint>(requestedCount).ToList<BranchCmd.InverterPlacementPoint>();
                foreach (BranchCmd.InverterPlacementPoint extraPoint in points.Skip<BranchCmd.InverterPlacementPoint>(requestedCount).ToList<BranchCmd.InverterPlacementPoint>())
                {
                    foreach (Dictionary<string, string> dictionary in extraPoint.Strings)
                    {
                        // The nearest point is looked up again for each string because every add
                        // changes the counts; once a point reaches stringsPerInverter, later
                        // strings go to the next nearest point with room.
                        BranchCmd.InverterPlacementPoint placementPoint = placementPoints[this.FindNearestPlacementPoint(placementPoints, extraPoint.Position, stringsPerInverter, true)];
                        placementPoint.Strings.Add(dictionary);
                    }
                }
                points = placementPoints;
            }
            else if (points.Count < requestedCount)
            {
                List<BranchCmd.InverterPlacementPoint> fallbackPoints = this.BuildGridPlacementPoints(unassignedStrings, requestedCount, stringsPerInverter, placementExtents, false);
                // Starting at points.Count takes the grid positions whose indexes have no service
                // point. For example, 2 points with a request of 4 append grid positions 2 and 3.
                // Padding adds to the caller's list in place and gives the new points no strings
                // here.
                for (int index = points.Count; index < requestedCount && index < fallbackPoints.Count; ++index)
                    points.Add(new BranchCmd.InverterPlacementPoint()
                    {
                        Position = fallbackPoints[index].Position
                    });
            }
            // Runs whenever requestedCount is positive, so strings lost by the service or dropped
            // in truncation are still attached to some point.
            this.EnsureEveryStringHasPlacement(points, unassignedStrings, stringsPerInverter);
            return points;
        }

        /// <summary>
        /// Gathers every string handle already referenced by a point, then attaches each remaining
        /// cable to a point. It does nothing when there are no points or the cable list is null. A
        /// point with a null Strings list gets an empty one, which FindNearestPlacementPoint needs
        /// in order to count.
        /// </summary>
        private void EnsureEveryStringHasPlacement(
          List<BranchCmd.InverterPlacementPoint> points,
          List<Cable> unassignedStrings,
          int stringsPerInverter)
        {
            if (points == null || points.Count == 0 || unassignedStrings == null)
                return;
            // Case-insensitive because parsed handles were upper-cased, while cable handles are
            // compared as they stand.
            HashSet<string> assignedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BranchCmd.InverterPlacementPoint point in points)
            {
                if (point.Strings == null)
                    point.Strings = new List<Dictionary<string, string>>();
                foreach (Dictionary<string, string> dictionary in point.Strings)
                {
                    string str;
                    if (dictionary != null && dictionary.TryGetValue("string_handle", out str) && !string.IsNullOrWhiteSpace(str))
                        assignedHandles.Add(str);
                }
            }
            Dictionary<string, Point2d> midpointCache = this.GetCableMidpoints(unassignedStrings);
            foreach (Cable unassignedString in unassignedStrings)
            {
                if (unassignedString != null && !string.IsNullOrWhiteSpace(unassignedString.mHandle) && !assignedHandles.Contains(unassignedString.mHandle))
                {
                    Point2d midpoint;
                    // A cache miss means the batch read could not resolve the polyline; the
                    // single-cable lookup tries again and falls back to the origin.
                    Point2d position = midpointCache.TryGetValue(unassignedString.mHandle, out midpoint) ? midpoint : this.GetCableMidpoint(unassignedString);
                    // When every point already holds stringsPerInverter strings, the nearest point
                    // overall is used, so a point can end up above capacity.
                    int nearestPlacementPoint = this.FindNearestPlacementPoint(points, position, stringsPerInverter, true);
                    points[nearestPlacementPoint].Strings.Add(new Dictionary<string, string>()
          {
            {
              "string_handle",
              unassignedString.mHandle
            },
            {
              "group_handle",
              ""
            },
            {
              "start_coordinate",
              ""
            },
            {
              "end_coordinate",
              ""
            }
          });
                    // Recording the handle means a second cable with the same handle is not
                    // attached again.
                    assignedHandles.Add(unassignedString.mHandle);
                }
            }
        }

        /// <summary>
        /// Replaces the contents of both caller dictionaries with grid-only results, keyed by the
        /// zero-based point index. Each index maps to its x and y in one dictionary and to its
        /// string records in the other, with an empty list standing in for null.
        /// </summary>
        private void BuildGridFallbackPlacement(
          List<Cable> unassignedStrings,
          int requestedInverterCount,
          int stringsPerInverter,
          Extents3d placementExtents,
          Dictionary<int, Dictionary<string, double>> inverterDetailDictionary,
          Dictionary<int, List<Dictionary<string, string>>> stringToInverterMap)
        {
            List<BranchCmd.InverterPlacementPoint> placementPoints = this.BuildGridPlacementPoints(unassignedStrings, requestedInverterCount, stringsPerInverter, placementExtents, true);
            inverterDetailDictionary.Clear();
            stringToInverterMap.Clear();
            for (int index = 0; index < placementPoints.Count; ++index)
            {
                inverterDetailDictionary[index] = new Dictionary<string, double>()
        {
          {
            "x",
            placementPoints[index].Position.X
          },
          {
            "y",
            placementPoints[index].Position.Y
          }
        };
                stringToInverterMap[index] = placementPoints[index].Strings ?? new List<Dictionary<string, string>>();
            }
        }

        /// <summary>
        /// Opens one transaction for all cables instead of one per cable. The midpoint is the point
        /// at half the polyline length. A zero-length polyline uses its first vertex. Any cable
        /// that is not a polyline, or whose read throws, is left out of the map. A later cable with
        /// the same handle overwrites the earlier entry, and lookups ignore case.
        /// </summary>
        private Dictionary<string, Point2d> GetCableMidpoints(List<Cable> cables)
        {
            Dictionary<string, Point2d> cableMidpoints = new Dictionary<string, Point2d>(StringComparer.OrdinalIgnoreCase);
            if (cables == null || cables.Count == 0)
                return cableMidpoints;
            using (Transaction transaction = this.mDb.TransactionManager.StartTransaction())
            {
                foreach (Cable cable in cables)
                {
                    if (cable != null && !string.IsNullOrWhiteSpace(cable.mHandle))
                    {
                        try
                        {
                            // With openErased set to false, an erased object throws, and the empty
                            // catch skips that cable.
                            Polyline polyline = transaction.GetObject(cable.mPolylineObjectId, OpenMode.ForRead, false) as Polyline;
                            if (polyline is not null && polyline.Length > 0.0)
                            {
                                Point3d pointAtDist = polyline.GetPointAtDist(polyline.Length * 0.5);
                                cableMidpoints[cable.mHandle] = new Point2d(pointAtDist.X, pointAtDist.Y);
                            }
                            else
                            {
                                if (polyline is not null && polyline.NumberOfVertices > 0)
                                    cableMidpoints[cable.mHandle] = polyline.GetPoint2dAt(0);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                transaction.Commit();
            }
            return cableMidpoints;
        }

        /// <summary>
        /// Applies the same midpoint rules to one cable in its own transaction. Any failure,
        /// including a null cable or a non-polyline object, returns (0,0).
        /// </summary>
        private Point2d GetCableMidpoint(Cable cable)
        {
            try
            {
                using (Transaction transaction = this.mDb.TransactionManager.StartTransaction())
                {
                    Polyline polyline = transaction.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                    if (polyline is not null && polyline.Length > 0.0)
                    {
                        Point3d pointAtDist = polyline.GetPointAtDist(polyline.Length * 0.5);
                        transaction.Commit();
                        return new Point2d(pointAtDist.X, pointAtDist.Y);
                    }
                    else if (polyline is not null && polyline.NumberOfVertices > 0)
                    {
                        Point2d point2dAt = polyline.GetPoint2dAt(0);
                        transaction.Commit();
                        return point2dAt;
                    }
                    transaction.Commit();
                }
            }
            catch
            {
            }
            return new Point2d(0.0, 0.0);
        }

        /// <summary>
        /// Compares squared distances, which rank points the same as true distances without a
        /// square root. With preferCapacity, it returns the nearest point holding fewer than max(1,
        /// capacity) strings, or the nearest point overall when all are full. For example, with
        /// capacity 2, point A at distance 1 holding 2 strings loses to point B at distance 3
        /// holding 1. Strict less-than keeps the lower index on ties. An empty list returns 0, so
        /// callers must pass at least one point.
        /// </summary>
        private int FindNearestPlacementPoint(
          List<BranchCmd.InverterPlacementPoint> points,
          Point2d target,
          int capacity,
          bool preferCapacity)
        {
            int nearestWithRoomIndex = 0;
            double nearestWithRoomDistSq = double.MaxValue;
            int nearestIndex = 0;
            double nearestDistSq = double.MaxValue;
            // A capacity of zero or less is treated as 1, so such points still accept one string
            // before being passed over.
            int effectiveCapacity = Math.Max(1, capacity);
            for (int index = 0; index < points.Count; ++index)
            {
                double dx = target.X - points[index].Position.X;
                double dy = target.Y - points[index].Position.Y;
                double distSq = dx * dx + dy * dy;
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearestIndex = index;
                }
                if ((!preferCapacity || points[index].Strings.Count < effectiveCapacity) && distSq < nearestWithRoomDistSq)
                {
                    nearestWithRoomDistSq = distSq;
                    nearestWithRoomIndex = index;
                }
            }
            return nearestWithRoomDistSq < double.MaxValue ? nearestWithRoomIndex : nearestIndex;
        }

        /// <summary>
        /// Even-odd ray casting toward +x, tested outline by outline. It returns true at the first
        /// outline that contains the point, and outlines with fewer than 3 vertices are skipped.
        /// For the square (0,0), (10,0), (10,10), (0,10) and the point (5,5), only the right edge
        /// crosses to the right, at x=10. One crossing is odd, so the point is inside.
        /// </summary>
        private static bool IsInsideAnyOutline(
          double px,
          double py,
          List<List<Point2d>> outlines)
        {
            foreach (List<Point2d> outline in outlines)
            {
                int count = outline.Count;
                if (count >= 3)
                {
                    int crossings = 0;
                    int index = 0;
                    int previousIndex = count - 1;
                    while (index < count)
                    {
                        Point2d current = outline[index];
                        Point2d previous = outline[previousIndex];
                        // The edge counts only when exactly one endpoint lies strictly above py.
                        // The two Y values then differ, so the division below cannot be by zero.
                        if (current.Y > py != previous.Y > py)
                        {
                            // Interpolates the x where the edge meets the horizontal line through
                            // the point.
                            double crossingX = (previous.X - current.X) * (py - current.Y) / (previous.Y - current.Y) + current.X;
                            if (px < crossingX)
                                ++crossings;
                        }
                        // previousIndex trails index, starting at the last vertex, so the closing edge
                        // from last to first is tested too.
                        previousIndex = index++;
                    }
                    if ((crossings & 1) == 1)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts from the string data JSON for the unassigned cables, which must parse as an
        /// object, and adds a "fixed_centroids" array ordered by inverter number. Each centroid
        /// holds the inverter's number, insert point and remaining capacity. Capacity is that
        /// inverter's string limit minus the strings it already holds, floored at 0. For a limit of
        /// 20, holding 14 gives 6 and holding 23 gives 0.
        /// </summary>
        private string BuildAssignmentRequestBody(
          List<Cable> unassignedStrings,
          List<Inverter> inverters,
          int stringsPerInverter)
        {
            StringHomeRunCmd stringHomeCmd = new StringHomeRunCmd(false);
            JObject bodyObject = JObject.Parse(stringHomeCmd.GetStringData(unassignedStrings));
            JArray centroids = new JArray();
            foreach (Inverter inverter in inverters.OrderBy<Inverter, int>((Inverter i) => i.mNumber))
            {
                int capacity = this.GetStringsPerInverter(inverter.mNumber) - inverter.mStrings.Count;
                if (capacity < 0)
                    capacity = 0;
                JObject centroid = new JObject();
                centroid["id"] = inverter.mNumber;
                JObject position = new JObject();
                position["x"] = inverter.mInsertPt.X;
                position["y"] = inverter.mInsertPt.Y;
                centroid["position"] = position;
                centroid["capacity"] = capacity;
                centroids.Add(centroid);
            }
            bodyObject["fixed_centroids"] = centroids;
            return bodyObject.ToString();
        }

        /// <summary>
        /// Selects every block reference in model space whose block name starts with a literal
        /// "*U"; the backquote escapes the asterisk in the wildcard. Only references whose group
        /// data has non-null panelGroupJson are kept. Any exception is written to the command line
        /// and sent to telemetry, and whatever was collected so far is returned.
        /// </summary>
        public List<PanelGroupData> GetPanelGroupData(Transaction tr)
        {
            List<PanelGroupData> panelGroupData = new List<PanelGroupData>();
            try
            {
                TypedValue[] typedValueArray = new TypedValue[3]
                {
          new TypedValue((int)DxfCode.Start,  "INSERT"),
          new TypedValue((int)DxfCode.LayoutName,  "Model"),
          new TypedValue((int)DxfCode.BlockName,  "`*U*")
                };
                SelectionResult selectionResult = this.mPrompt.SelectAll(typedValueArray);
                if (selectionResult.Status == PromptResultStatus.OK)
                {
                    if (selectionResult != null)
                    {
                        foreach (ObjectId objectId in selectionResult)
                        {
                            if (tr.GetObject(objectId, OpenMode.ForRead) as BlockReference != null)
                            {
                                PanelGroupData blockGroupData = base.ReadBlockGroupData(tr, objectId);
                                if ((blockGroupData != null ? blockGroupData.panelGroupJson : null) != null)
                                    panelGroupData.Add(blockGroupData);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.mWriter.WriteMessage("\nException in PanelGroupAdd - reading Panel Groups: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAddAll.ReadPanelGroups");
            }
            return panelGroupData;
        }

        /// <summary>
        /// Requires at least one L2 collector and one combiner box in the global lists. Cancelling
        /// the keyword prompt returns without saving. Saved assignments map combiner box number to
        /// inverter number and are loaded first, so a run both updates and keeps earlier entries.
        /// </summary>
        public void AssignL2Collectors()
        {
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                this.mWriter.WriteMessage("\nNo L2 collectors (inverters) found. Place inverters first using ADDINVERTER.");
            }
            else if (App.gInverterList == null || App.gInverterList.Count == 0)
            {
                this.mWriter.WriteMessage("\nNo L1 collectors (combiner boxes) found. Place combiner boxes first.");
            }
            else
            {
                this.mDrawingProperties = new DrawingProperties();
                KeywordPromptOptions options = new KeywordPromptOptions()
                {
                    Message = "\nAssign combiner boxes to inverters [Auto/Manual] <Auto>: "
                };
                options.Keywords.Add("Auto");
                options.Keywords.Add("Manual");
                options.DefaultKeyword = "Auto";
                options.AllowNone = true;
                KeywordPromptResult keywordPromptResult = this.mPrompt.GetKeywords(options);
                if (keywordPromptResult.Status == PromptResultStatus.Cancel)
                    return;
                // Only an explicit "Manual" selects manual mode; any other keyword result,
                // including Enter, runs auto.
                bool autoAssign = keywordPromptResult.StringResult != "Manual";
                Dictionary<int, int> collectorAssignments = this.mDrawingProperties.Default.L1ToL2Assignments ?? new Dictionary<int, int>();
                int maxPerInverter = this.mSettings.L1CollectorsPerL2;
                Dictionary<int, int> assignedCounts = new Dictionary<int, int>();
                // Counts are seeded from the saved assignments so the per-inverter cap includes
                // boxes assigned in earlier runs.
                foreach (int assignedL2Number in collectorAssignments.Values)
                {
                    if (!assignedCounts.ContainsKey(assignedL2Number))
                        assignedCounts[assignedL2Number] = 0;
                    ++assignedCounts[assignedL2Number];
                }
                if (autoAssign)
                {
                    foreach (Inverter combinerBox in App.gInverterList)
                    {
                        double nearestDistance = double.MaxValue;
                        Inverter inverter = null;
                        foreach (Inverter l2Collector in App.gL2CollectorList)
                        {
                            // A cap of zero or less disables the limit.
                            if (maxPerInverter > 0)
                            {
                                int heldCount;
                                int current;
                                // The box's own current assignment is not counted against its
                                // inverter. With a cap of 2 and inverter 3 holding 2 boxes
                                // including this one, 2 - 1 = 1 is under the cap and the box can
                                // stay. A box from elsewhere sees 2, which reaches the cap, and
                                // skips inverter 3.
                                int own = collectorAssignments.TryGetValue(combinerBox.mNumber, out current) && current == l2Collector.mNumber ? 1 : 0;
                                if ((assignedCounts.TryGetValue(l2Collector.mNumber, out heldCount) ? heldCount : 0) - own >= maxPerInverter)
                                    continue;
                            }
                            double distanceTo = combinerBox.mInsertPt.GetDistanceTo(l2Collector.mInsertPt);
                            if (distanceTo < nearestDistance)
                            {
                                nearestDistance = distanceTo;
                                inverter = l2Collector;
                            }
                        }
                        // When every inverter is full, the box keeps any earlier assignment and no
                        // message is written.
                        if (inverter != null)
                        {
                            int previousL2Number;
                            // The old inverter's count drops before the new one rises, so
                            // reassigning a box to the same inverter leaves its count unchanged.
                            if (collectorAssignments.TryGetValue(combinerBox.mNumber, out previousL2Number) && assignedCounts.ContainsKey(previousL2Number) && assignedCounts[previousL2Number] > 0)
                                --assignedCounts[previousL2Number];
                            collectorAssignments[combinerBox.mNumber] = inverter.mNumber;
                            if (!assignedCounts.ContainsKey(inverter.mNumber))
                                assignedCounts[inverter.mNumber] = 0;
                            ++assignedCounts[inverter.mNumber];
                            this.mWriter.WriteMessage($"\nCombiner box {combinerBox.mNumber} → Inverter {inverter.mNumber} (dist: {nearestDistance:F0})");
                        }
                    }
                }
                else
                {
                    // Picks and selections are matched by object id; for a repeated id, the first
                    // list entry wins.
                    Dictionary<ObjectId, Inverter> l2CollectorsById = new Dictionary<ObjectId, Inverter>();
                    foreach (Inverter l2Collector in App.gL2CollectorList)
                    {
                        if (l2Collector != null && !l2CollectorsById.ContainsKey(l2Collector.mId))
                            l2CollectorsById[l2Collector.mId] = l2Collector;
                    }
                    Dictionary<ObjectId, Inverter> combinerBoxesById = new Dictionary<ObjectId, Inverter>();
                    foreach (Inverter combinerBox in App.gInverterList)
                    {
                        if (combinerBox != null && !combinerBoxesById.ContainsKey(combinerBox.mId))
                            combinerBoxesById[combinerBox.mId] = combinerBox;
                    }
                    this.mWriter.WriteMessage("\nSelect an inverter (L2) block, then select combiner boxes to assign.");
                    while (true)
                    {
                        EntityPickOptions pickOptions = new EntityPickOptions()
                        {
                            Message = "\nSelect inverter (L2) block [or Enter to finish]: "
                        };
                        pickOptions.AllowNone = true;
                        EntityPickResult entity = this.mPrompt.GetEntity(pickOptions);
                        // Enter, Escape or any other non-OK status ends the manual loop.
                        if (entity.Status != PromptResultStatus.OK)
                            break;
                        Inverter inverter;
                        l2CollectorsById.TryGetValue(entity.ObjectId, out inverter);
                        if (inverter == null)
                        {
                            this.mWriter.WriteMessage("\nSelected block is not an L2 collector. Try again.");
                        }
                        else
                        {
                            SelectionPromptOptions selectionOptions = new SelectionPromptOptions();
                            selectionOptions.MessageForAdding = $"\nSelect combiner boxes to assign to inverter {inverter.mNumber}: ";
                            SelectionResult selection = this.mPrompt.GetSelection(selectionOptions, null);
                            if (selection.Status == PromptResultStatus.OK)
                            {
                                foreach (ObjectId objectId in selection.ObjectIds)
                                {
                                    Inverter combinerBox;
                                    combinerBoxesById.TryGetValue(objectId, out combinerBox);
                                    if (combinerBox != null)
                                    {
                                        // Manual assignments overwrite earlier ones and bypass the
                                        // per-inverter cap.
                                        collectorAssignments[combinerBox.mNumber] = inverter.mNumber;
                                        this.mWriter.WriteMessage($"\nCombiner box {combinerBox.mNumber} → Inverter {inverter.mNumber}");
                                    }
                                }
                            }
                        }
                    }
                }
                // Saved after either mode; the reported count is every entry in the map, including
                // ones not changed in this run.
                this.mDrawingProperties.Default.L1ToL2Assignments = collectorAssignments;
                this.mDrawingProperties.Save();
                this.mWriter.WriteMessage($"\n{collectorAssignments.Count} combiner box(es) assigned to inverters.");
            }
        }

        /// <summary>
        /// Shorthand that opens the resolved entity for write.
        /// </summary>
        private bool TryResolveEntity<T>(
          Transaction tr,
          string handle,
          out ObjectId id,
          out T entity)
          where T : Entity
        {
            return this.TryResolveEntity<T>(tr, handle, OpenMode.ForWrite, out id, out entity);
        }
    }
}
