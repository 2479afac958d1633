/*
 * Turns hexadecimal handle strings, including colon-joined composite paths, into database object
 * ids, and gathers the rectangular polylines nested inside a block reference.
 * CollectPanelRectangles walks a block definition recursively and labels each polyline with a path
 * of upper-case handles, starting from the outer block reference. The two Extract methods turn
 * that list either into handle and size pairs or into the handles of the most common size.
 * Composite handles resolve only to their root, the outermost object.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class HandleResolver
    {
        /// <summary>
        /// Accepts 1 to 16 hex digits after trimming, with no prefix or sign, so the value fits in
        /// 64 bits; digits shift in four bits at a time. Example: 1A gives 26, and sixteen F digits
        /// give -1 through the unchecked cast.
        /// </summary>
        public static bool TryParseHandle(string text, out long value)
        {
            value = 0;
            if (text == null)
                return false;
            var trimmed = text.Trim();
            if (trimmed.Length < 1 || trimmed.Length > 16)
                return false;
            var parsed = 0uL;
            foreach (var ch in trimmed)
            {
                var digit = ch >= '0' && ch <= '9' ? ch - '0'
                    : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10
                    : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10
                    : -1;
                if (digit < 0)
                    return false;
                parsed = (parsed << 4) | (uint)digit;
            }
            value = unchecked((long)parsed);
            return true;
        }

        public static ObjectId ResolveComposite(Database db, string handle)
        {
            if (!IsCompositeHandle(handle))
                return ObjectId.Null;
            // Each colon-separated part must be valid hex, so empty parts as in 2F:: fail; then
            // only the part before the first colon is looked up, giving the outermost object
            // rather than the nested one.
            foreach (var part in handle.Split(':'))
                if (!TryParseHandle(part, out _))
                    return ObjectId.Null;
            return GetObjectIdFromHandle(db, GetRootHandle(handle));
        }

        public static ObjectId GetObjectIdFromHandle(Database db, string handle)
        {
            var id = ObjectId.Null;
            // Any exception from the database lookup, such as an unknown handle, is swallowed and
            // gives ObjectId.Null. An erased object's id is returned with IsErased set.
            try
            {
                if (IsCompositeHandle(handle))
                    return ResolveComposite(db, handle);
                // A null handle fails parsing, so it also returns ObjectId.Null here.
                if (db == null || !TryParseHandle(handle, out var handleValue))
                    return ObjectId.Null;
                var h = new Handle(handleValue);
                // The false argument asks the database not to create an id for an unknown handle.
                id = db.GetObjectId(false, h, 0);
            }
            catch { }
            return id;
        }

        /// <summary>
        /// A null handle gives false, since the lifted comparison of null with 0 is false.
        /// </summary>
        public static bool IsCompositeHandle(string handle) => handle?.IndexOf(':') >= 0;

        public static bool TrySplitComposite(string handle, out string container, out string child)
        {
            child = null;
            container = null;
            if (handle == null)
                return false;
            var separator = handle.IndexOf(':');
            // Exactly one colon with text on both sides is required, so deeper paths from nested
            // blocks such as A:B:C are rejected and both outputs stay null. Example: 2F:3A gives
            // container 2F and child 3A.
            if (separator <= 0 || separator == handle.Length - 1 ||
                handle.IndexOf(':', separator + 1) >= 0)
                return false;
            var containerPart = handle.Substring(0, separator);
            var childPart = handle.Substring(separator + 1);
            if (!TryParseHandle(childPart, out _) || !TryParseHandle(containerPart, out _))
                return false;
            child = childPart;
            container = containerPart;
            return true;
        }

        /// <summary>
        /// Returns the text before the first colon, or the whole string when there is none; a null
        /// argument throws.
        /// </summary>
        public static string GetRootHandle(string compositeHandle)
        {
            var split = compositeHandle.IndexOf(':');
            return split < 0 ? compositeHandle : compositeHandle.Substring(0, split);
        }

        /// <summary>
        /// Lists every collected rectangle as a handle-path and size pair, with nulls turned into
        /// empty strings and no filtering by size.
        /// </summary>
        public static List<KeyValuePair<string, string>> ExtractPanelHandlesAndSizes(Transaction tr, BlockReference blockRef)
        {
            var rectangles = new List<Rectangle>();
            // The outer reference's own handle, upper-cased, starts every path.
            string containerHandle = blockRef.Handle.ToString().ToUpper();
            CollectPanelRectangles(tr, blockRef.BlockTableRecord, containerHandle, rectangles);
            var results = new List<KeyValuePair<string, string>>();
            foreach (var rect in rectangles)
                results.Add(new KeyValuePair<string, string>(rect.mHandle ?? "", rect.mSize ?? ""));
            return results;
        }

        public static List<string> ExtractPanelHandlesFromBlock(Transaction tr, BlockReference blockRef)
        {
            var rectangles = new List<Rectangle>();
            string containerHandle = blockRef.Handle.ToString().ToUpper();
            CollectPanelRectangles(tr, blockRef.BlockTableRecord, containerHandle, rectangles);
            var panelHandles = new List<string>();
            if (rectangles.Count == 0)
                return panelHandles;
            // Rectangles are grouped by size, null as empty, and the largest group is kept; on a
            // tie the group enumerated first stays because the count must be strictly greater.
            // Example: sizes A, A, B keep the two A rectangles.
            var sizeGroups = new Dictionary<string, List<Rectangle>>();
            foreach (var rect in rectangles)
            {
                string size = rect.mSize ?? "";
                if (!sizeGroups.ContainsKey(size))
                    sizeGroups[size] = new List<Rectangle>();
                sizeGroups[size].Add(rect);
            }
            List<Rectangle> dominantGroup = null;
            foreach (var kvp in sizeGroups)
                if (dominantGroup == null || kvp.Value.Count > dominantGroup.Count)
                    dominantGroup = kvp.Value;
            if (dominantGroup == null)
                return panelHandles;
            // Rectangles without a handle are dropped from the result.
            foreach (var rect in dominantGroup)
                if (rect.mHandle != null)
                    panelHandles.Add(rect.mHandle);
            return panelHandles;
        }

        /// <summary>
        /// Appends to rects in block definition order, descending into a nested reference before
        /// continuing with the next entity; non-entity objects and other entity types are skipped.
        /// </summary>
        private static void CollectPanelRectangles(
            Transaction tr,
            ObjectId blockTableRecordId,
            string parentHandle,
            List<Rectangle> rects)
        {
            var btr = tr.GetObject(blockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
            if (btr == null)
                return;
            foreach (ObjectId entityId in btr)
            {
                var entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                if (entity == null)
                    continue;
                // Each level appends a colon and the entity's upper-case handle, so a polyline two
                // blocks deep gets a path like 2F:3A:4B.
                string currentHandle =
                    parentHandle + ":" + entity.Handle.ToString().ToUpper();
                if (entity is BlockReference brRef)      // if the child entity is block reference go inside 
                    CollectPanelRectangles(tr, brRef.BlockTableRecord, currentHandle, rects);
                else if (entity is Polyline pl)
                {
                    Rectangle rect = Rectangle.TryCreateFromPolyline(pl, currentHandle);
                    if (rect != null)
                    {
                        rect.SetSize();
                        rects.Add(rect);
                    }
                }
                else if (entity is Polyline3d pl3d)    // For polyline 3d they convert into 2d then add to list
                {
                    var converted = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, pl3d);
                    if (converted != null)
                    {
                        Rectangle rect = Rectangle.TryCreateFromPolyline(converted, currentHandle);
                        if (rect != null)
                        {
                            rect.SetSize();
                            rects.Add(rect);
                        }
                        // The converted polyline is disposed once the rectangle test is done,
                        // whether or not it formed a rectangle; a failed conversion skips the
                        // entity.
                        converted.Dispose();
                    }
                }
            }
        }
    }
}
