/*
 * Builds a size fingerprint for a drawing entity so that other entities can be compared with it.
 * For a polyline that forms a rectangle, the fingerprint is its own size key. For a block
 * reference, it is the most frequent panel size found inside the block. Entities that yield no
 * size key give no signature and never match.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace ObteVio
{
    public class EntitySignature
    {
        /// <summary>
        /// Size key the signature was built from; Matches compares against it with an ordinal,
        /// case-sensitive test.
        /// </summary>
        public string SizeKey;

        public static EntitySignature From(Transaction tr, ObjectId id)
        {
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null)
                return null;
            var sizeKey = DominantSizeKey(tr, ent);
            // An empty key, which is possible when the most common panel size inside a block is
            // blank, yields no signature.
            return string.IsNullOrEmpty(sizeKey) ? null : new EntitySignature { SizeKey = sizeKey };
        }

        public bool Matches(Transaction tr, Entity ent)
        {
            if (ent == null)
                return false;
            var sizeKey = DominantSizeKey(tr, ent);
            return !string.IsNullOrEmpty(sizeKey) &&
                   string.Equals(sizeKey, SizeKey, System.StringComparison.Ordinal);
        }

        private static string DominantSizeKey(Transaction tr, Entity ent)
        {
            if (ent is Polyline pl)
            {
                var rect = Rectangle.TryCreateFromPolyline(pl, pl.Handle.ToString());
                if (rect == null)
                    return null;
                rect.SetSize();
                return rect.mSize;
            }
            if (ent is BlockReference br)
            {
                var panels = HandleResolver.ExtractPanelHandlesAndSizes(tr, br);
                if (panels == null || panels.Count == 0)
                    return null;
                // Panels are counted per size, with null sizes counted as empty, and the highest
                // count wins; on a tie the key enumerated first keeps the lead because the
                // comparison is strictly greater. Example: sizes A, A, B give A.
                var counts = new Dictionary<string, int>();
                foreach (var p in panels)
                {
                    var size = p.Value ?? "";
                    if (!counts.ContainsKey(size))
                        counts[size] = 0;
                    counts[size]++;
                }
                string dominant = null;
                var best = -1;
                foreach (var kv in counts)
                    if (kv.Value > best)
                    {
                        best = kv.Value;
                        dominant = kv.Key;
                    }
                return dominant;
            }
            return null;
        }
    }
}
