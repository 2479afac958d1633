using System;
using System.Collections.Generic;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Splits long XData strings into chunks of at most MaxChunkLength chars and reassembles them.
    /// This is needed because ResultBuffer caps individual string TypedValues in length,
    /// which would otherwise silently truncate panel handle lists and break downstream stringing.
    ///
    /// Encoding scheme for panel_handles:
    ///   - If length <= MaxChunkLength: stored verbatim (single-record format).
    ///   - If length >  MaxChunkLength:
    ///       field[i]      = MARKER + numChunks     (e.g. "LEAF_PANEL_HANDLES_CHUNKED:2")
    ///       field[i+1..]  = the chunks in order
    /// </summary>
    public static class XDataStringChunker
    {
        /// <summary>
        /// A blob of exactly 240 characters stays a single record; 241 characters produce a marker
        /// plus two chunks (240 + 1).
        /// </summary>
        public const int MaxChunkLength = 240;
        public const string PanelHandlesChunkMarker = "LEAF_PANEL_HANDLES_CHUNKED:";

        /// <summary>
        /// Encodes a panel_handles CSV blob into one or more XData fields.
        /// Empty / null becomes "NA" (no chunking needed).
        /// </summary>
        public static List<string> EncodePanelHandlesCsv(string panelHandlesCsv)
        {
            // "NA" keeps the field present and non-empty so the field positions after it do not
            // shift.
            string blob = string.IsNullOrEmpty(panelHandlesCsv) ? "NA" : panelHandlesCsv;
            if (blob.Length <= MaxChunkLength)
            {
                return new List<string> { blob };
            }
            List<string> chunks = Split(blob);
            // The marker and its count come first, so a reader knows how many of the following
            // fields to consume. Example: 500 characters gives "LEAF_PANEL_HANDLES_CHUNKED:3"
            // followed by chunks of 240, 240 and 20.
            List<string> fields = new List<string> { PanelHandlesChunkMarker + chunks.Count.ToString() };
            fields.AddRange(chunks);
            return fields;
        }

        /// <summary>
        /// Decodes the panel_handles field(s) from an XData fields array, reassembling chunks if needed.
        /// `nextIndex` advances past any consumed chunk fields.
        /// </summary>
        public static string DecodePanelHandlesCsv(IReadOnlyList<string> fields, int panelIndex, out int nextIndex)
        {
            // Set before any early return so callers always advance past at least the one field.
            nextIndex = panelIndex + 1;
            if (fields == null || panelIndex < 0 || panelIndex >= fields.Count)
            {
                return "";
            }
            string first = fields[panelIndex] ?? "";
            if (!first.StartsWith(PanelHandlesChunkMarker, StringComparison.Ordinal))
            {
                // Single-record format; this includes "NA", which is returned as is and not mapped
                // back to empty.
                return first;
            }
            int expectedChunks;
            // A malformed or non-positive count returns empty, with nextIndex still one past the
            // marker.
            if (!int.TryParse(first.Substring(PanelHandlesChunkMarker.Length), out expectedChunks) || expectedChunks <= 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            int cursor = panelIndex + 1;
            // Stops early if the fields run out, so a truncated record yields a partial string and
            // not an exception.
            for (int i = 0; i < expectedChunks && cursor < fields.Count; i++, cursor++)
            {
                string chunk = fields[cursor];
                // A null chunk ends the blob; nextIndex then points at that null field.
                if (chunk == null) break;
                sb.Append(chunk);
            }
            nextIndex = cursor;
            return sb.ToString();
        }

        private static List<string> Split(string value)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(value))
            {
                result.Add("");
                return result;
            }
            int idx = 0;
            while (idx < value.Length)
            {
                int len = Math.Min(MaxChunkLength, value.Length - idx);
                result.Add(value.Substring(idx, len));
                idx += len;
            }
            return result;
        }
    }
}
