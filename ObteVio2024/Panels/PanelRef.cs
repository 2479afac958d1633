/*
 * Identifies one panel by its array block reference and slot index, carries the world position of
 * its centre, and converts that identity to and from a colon-separated text id. Equality and
 * hashing use only the reference id and the index. FormatPanelId and TryParsePanelId share the
 * three-part layout and both uppercase the handle, so an id with a non-blank handle round-trips.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace ObteVio.Panels
{
    public readonly struct PanelRef : IEquatable<PanelRef>
    {
        public const string HandlePrefix = "LEAFPANELREF";
        public ObjectId BlockRefId { get; }
        public int SubIndex { get; }
        public Point3d WorldPosition { get; }

        public PanelRef(ObjectId blockRefId, int subIndex, Point3d worldPosition)
        {
            BlockRefId = blockRefId;
            SubIndex = subIndex;
            WorldPosition = worldPosition;
        }

        /// <summary>
        /// WorldPosition is left out, so a ref matches another of the same block and index even
        /// when their recorded positions differ.
        /// </summary>
        public bool Equals(PanelRef other)
        {
            return BlockRefId == other.BlockRefId && SubIndex == other.SubIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is PanelRef ? Equals((PanelRef)obj) : false;
        }

        public override int GetHashCode()
        {
            return (BlockRefId.GetHashCode() * 397) ^ SubIndex;
        }

        public static bool operator ==(PanelRef left, PanelRef right) { return left.Equals(right); }
        public static bool operator !=(PanelRef left, PanelRef right) { return !left.Equals(right); }

        /// <summary>
        /// For handle "ab" and index 3 this joins the prefix, "AB" and "3" with colons; a null
        /// handle becomes an empty middle part.
        /// </summary>
        public static string FormatPanelId(string trackerHandle, int subIndex)
        {
            return HandlePrefix + ":" + (trackerHandle ?? "").ToUpperInvariant() + ":" + subIndex.ToString();
        }

        public string FormatPanelId()
        {
            string trackerHandle = "";
            if (!BlockRefId.IsNull)
            {
                // Reading the handle is guarded so a failure yields an empty handle instead of an
                // exception.
                try { trackerHandle = BlockRefId.Handle.ToString().ToUpperInvariant(); }
                catch { trackerHandle = ""; }
            }
            return FormatPanelId(trackerHandle, SubIndex);
        }

        public static bool TryParsePanelId(string panelId, out string trackerHandle, out int subIndex)
        {
            trackerHandle = null;
            subIndex = -1;
            if (string.IsNullOrWhiteSpace(panelId)) return false;
            // A handle containing a colon would split into extra parts, so only exactly three
            // parts are accepted.
            var parts = panelId.Split(':');
            if (parts.Length != 3) return false;
            if (!string.Equals(parts[0], HandlePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrWhiteSpace(parts[1])) return false;
            // Negative or non-numeric indices are rejected; after a negative parse, subIndex still
            // holds that value although false is returned.
            if (!int.TryParse(parts[2], out subIndex) || subIndex < 0) return false;
            trackerHandle = parts[1].ToUpperInvariant();
            return true;
        }
    }
}
