// Members that only 009's copy of BranchCmd has, copied from ObteVio2024/LeftOut/BranchCmd.AssignStringsAuto.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Panels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Test1.Themes;
using Test1.Telemetry;
using PanelAssignmentTuple = System.Tuple<ObteVio.PanelGroupData, ObteVio.PanelJson>;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Keys are the upper-cased group handles, and the dictionary also ignores case, so
        /// BuildInverterPlacementBatches finds a group whatever the case of its handle. Null groups
        /// and groups with a blank handle are skipped. If two groups share a handle, the later one
        /// overwrites the earlier.
        /// </summary>
        private Dictionary<string, PanelGroupPlacementMetadata> BuildPanelGroupPlacementMetadata(Transaction tr)
        {
            Dictionary<string, PanelGroupPlacementMetadata> metadata = new(StringComparer.OrdinalIgnoreCase);
            List<PanelGroupData> groups = GetPanelGroupData(tr);
            foreach (PanelGroupData group in groups)
            {
                if (group == null || string.IsNullOrWhiteSpace(group.handle))
                    continue;

                PanelGroupPlacementMetadata groupMetadata = new()
                {
                    SubAreaId = TryReadPanelGroupSubAreaId(tr, group),
                    Centroid = GetPanelGroupCentroid(tr, group)
                };

                metadata[group.handle.ToUpperInvariant()] = groupMetadata;
            }

            return metadata;
        }

        /// <summary>
        /// Follows the group's TrackerHandle to a block reference and reads its sub-area id from
        /// XData. A blank handle, a missing object, a non-block object or any exception gives an
        /// empty string, and the batch builder treats that as having no sub-area.
        /// </summary>
        private string TryReadPanelGroupSubAreaId(Transaction tr, PanelGroupData pg)
        {
            try
            {
                string panelGroupHandle = pg?.panelGroupJson?.TrackerHandle;
                if (string.IsNullOrWhiteSpace(panelGroupHandle))
                    return "";

                ObjectId panelGroupId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panelGroupHandle);
                if (panelGroupId == ObjectId.Null)
                    return "";

                BlockReference panelGroup = tr.GetObject(panelGroupId, OpenMode.ForRead, false) as BlockReference;
                if (panelGroup == null)
                    return "";

                return TrackerRowReader.ReadXDataString(panelGroup, "PVCaseSubAreaId", "") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the midpoint of the bounding box around all of the group's outlines, which is
        /// not an area centroid. Outlines whose extents throw are skipped. If no outline gives
        /// extents, the result is insPt. If pg is null, the outer catch absorbs the failure and the
        /// origin is returned.
        /// </summary>
        private Point2d GetPanelGroupCentroid(Transaction tr, PanelGroupData pg)
        {
            bool found = false;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            try
            {
                foreach (Polyline outlinePolyline in pg.GetPolylineOutlines(tr))
                {
                    // Each outline returned by GetPolylineOutlines is disposed here as soon as its
                    // extents have been read.
                    using (outlinePolyline)
                    {
                        try
                        {
                            Extents3d extents = outlinePolyline.GeometricExtents;
                            minX = Math.Min(minX, extents.MinPoint.X);
                            minY = Math.Min(minY, extents.MinPoint.Y);
                            maxX = Math.Max(maxX, extents.MaxPoint.X);
                            maxY = Math.Max(maxY, extents.MaxPoint.Y);
                            found = true;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            if (found)
                return new Point2d((minX + maxX) * 0.5, (minY + maxY) * 0.5);

            if (pg != null)
                return pg.insPt;

            return new Point2d(0.0, 0.0);
        }

        /// <summary>
        /// Computes one bounding box over every outline of every panel group, flattened to Z = 0.
        /// The fallback is returned unchanged when no outline yields extents, and also when reading
        /// the groups throws.
        /// </summary>
        private Extents3d GetPanelGroupExtentsOrFallback(Transaction tr, Extents3d fallback)
        {
            bool found = false;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            try
            {
                List<PanelGroupData> groups = GetPanelGroupData(tr);
                foreach (PanelGroupData group in groups)
                {
                    if (group == null)
                        continue;

                    foreach (Polyline outlinePolyline in group.GetPolylineOutlines(tr))
                    {
                        using (outlinePolyline)
                        {
                            try
                            {
                                Extents3d extents = outlinePolyline.GeometricExtents;
                                minX = Math.Min(minX, extents.MinPoint.X);
                                minY = Math.Min(minY, extents.MinPoint.Y);
                                maxX = Math.Max(maxX, extents.MaxPoint.X);
                                maxY = Math.Max(maxY, extents.MaxPoint.Y);
                                found = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (!found)
                return fallback;

            return new Extents3d(
                new Point3d(minX, minY, 0.0),
                new Point3d(maxX, maxY, 0.0));
        }

        /// <summary>
        /// Parses the string-details JSON and turns each group that has strings into a placement
        /// group. It buckets these by sub-area or by spatial clustering, then splits each bucket
        /// into string-capped chunks. Each chunk becomes a batch, and the requested inverters are
        /// shared among the batches in proportion to their string counts. Blank JSON, a
        /// non-positive count, or no "groups" array gives an empty list. JObject.Parse is not
        /// guarded here, so malformed JSON throws to the caller.
        /// </summary>
        private List<InverterPlacementBatch> BuildInverterPlacementBatches(
            string stringDetailsJson,
            Dictionary<string, PanelGroupPlacementMetadata> panelGroupMetadata,
            int totalStringCount,
            int requestedInverterCount,
            int stringsPerInverter)
        {
            List<InverterPlacementBatch> batches = new();
            if (string.IsNullOrWhiteSpace(stringDetailsJson) || totalStringCount <= 0 || requestedInverterCount <= 0)
                return batches;

            JObject payload = JObject.Parse(stringDetailsJson);
            if (!(payload["groups"] is JArray sourceGroups) || sourceGroups.Count == 0)
                return batches;

            List<InverterPlacementGroup> placementGroups = new();
            foreach (JToken sourceGroupToken in sourceGroups)
            {
                if (!(sourceGroupToken is JObject sourceGroup))
                    continue;

                // A group whose "strings" entry is missing, is not an array or is empty is
                // skipped, so every placement group has a positive StringCount.
                int stringCount = (sourceGroup["strings"] as JArray)?.Count ?? 0;
                if (stringCount <= 0)
                    continue;

                // The handle is upper-cased to match the keys written by
                // BuildPanelGroupPlacementMetadata.
                string handle = ((string)sourceGroup["handle"])?.ToUpperInvariant() ?? "";
                PanelGroupPlacementMetadata metadata = null;
                if (!string.IsNullOrWhiteSpace(handle) && panelGroupMetadata != null)
                    panelGroupMetadata.TryGetValue(handle, out metadata);

                // The centroid is chosen in this order: the metadata centroid, then the mean of
                // the strings' endpoint coordinates, then the origin.
                Point2d centroid;
                if (metadata != null)
                {
                    centroid = metadata.Centroid;
                }
                else if (!TryGetGroupCentroidFromStringData(sourceGroup, out centroid))
                {
                    centroid = new Point2d(0.0, 0.0);
                }

                // A group with a sub-area id gets a key that carries that id. All other groups
                // share the key "Spatial".
                string key = !string.IsNullOrWhiteSpace(metadata?.SubAreaId)
                    ? $"PVCaseSubAreaId:{metadata.SubAreaId.Trim()}"
                    : "Spatial";

                // GroupJson is deep-cloned, so later splitting and payload building never change
                // the parsed payload.
                placementGroups.Add(new InverterPlacementGroup
                {
                    Handle = handle,
                    Key = key,
                    GroupJson = (JObject)sourceGroup.DeepClone(),
                    StringCount = stringCount,
                    Centroid = centroid
                });
            }

            if (placementGroups.Count == 0)
                return batches;

            // A chunk holds at most stringsPerInverter times PreferredInverterPlacementBatchSize
            // strings. A stringsPerInverter of zero or less counts as 1.
            int maxStringsPerBatch = Math.Max(1, stringsPerInverter) * PreferredInverterPlacementBatchSize;
            List<List<InverterPlacementGroup>> kmeansInputGroups = new();
            var distinctSubAreaKeys = placementGroups
                .Where(g => g.Key.StartsWith("PVCaseSubAreaId:", StringComparison.OrdinalIgnoreCase))
                .Select(g => g.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Groups are bucketed by Key only when two or more distinct sub-area ids exist. In
            // that case all groups without a sub-area form one shared "Spatial" bucket. With zero
            // or one id, every group goes through spatial clustering instead.
            if (distinctSubAreaKeys.Count > 1)
            {
                foreach (IGrouping<string, InverterPlacementGroup> subAreaBucket in placementGroups.GroupBy(
                             g => g.Key,
                             StringComparer.OrdinalIgnoreCase))
                {
                    kmeansInputGroups.Add(subAreaBucket.ToList());
                }
            }
            else
            {
                // The bucket count is the ceiling of requested inverters divided by the batch
                // size, at least 1 and no more than the number of groups. For example, 10
                // inverters with a batch size of 4 gives ceil(2.5) = 3 buckets.
                int spatialBucketCount = Math.Min(placementGroups.Count, Math.Max(1, (int)Math.Ceiling(requestedInverterCount / (double)PreferredInverterPlacementBatchSize)));
                kmeansInputGroups.AddRange(ClusterGroupsByNearestCentroid(placementGroups, spatialBucketCount));
            }

            foreach (List<InverterPlacementGroup> bucket in kmeansInputGroups)
            {
                if (bucket == null || bucket.Count == 0)
                    continue;

                // The first group's Key labels every batch in the bucket. A spatial bucket can mix
                // one sub-area key with "Spatial", so the label depends on which group comes
                // first.
                string placementKey = bucket[0].Key;
                foreach (List<InverterPlacementGroup> chunk in SplitPlacementGroupsByPayload(bucket, maxStringsPerBatch))
                {
                    int chunkStringCount = chunk.Sum(g => g.StringCount);
                    if (chunkStringCount <= 0)
                        continue;

                    // Index is the batch's position in the final list, assigned in creation order
                    // across all buckets.
                    batches.Add(new InverterPlacementBatch
                    {
                        Index = batches.Count,
                        Key = placementKey,
                        Groups = chunk,
                        StringCount = chunkStringCount,
                        Centroid = WeightedCentroid(chunk)
                    });
                }
            }

            AllocatePlacementBatchTargets(batches, requestedInverterCount, totalStringCount);
            foreach (InverterPlacementBatch batch in batches)
            {
                if (batch.TargetInverters <= 0)
                    batch.TargetInverters = 1;

                // PairsPerPoint is the ceiling of strings per target inverter; for example, 23
                // strings over 4 inverters gives 6. The payload is serialised once per batch, and
                // its UTF-8 size is recorded.
                batch.PairsPerPoint = Math.Max(1, (int)Math.Ceiling(batch.StringCount / (double)batch.TargetInverters));
                batch.PayloadJson = BuildStringDataPayload(batch.Groups);
                batch.PayloadBytes = Encoding.UTF8.GetByteCount(batch.PayloadJson);
            }

            return batches;
        }
    }
}
