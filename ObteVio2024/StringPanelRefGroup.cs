/*
 * Finds the single panel handle that every leaf-panel reference points to, reading a list of
 * stored text fields from panelIndex. A field starting with the chunked marker declares how many
 * following fields hold the rest, and that count and those fields are checked first.
 * XDataStringChunker.DecodePanelHandlesCsv then produces the comma-separated entries. The result
 * is the shared hex handle in upper case, or null for any malformed input or when the entries
 * disagree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    public static class StringPanelRefGroup
    {
        public static string Resolve(IReadOnlyList<string> fields, int panelIndex)
        {
            // A null list, an out-of-range index or a null field gives null.
            if (fields == null || panelIndex < 0 || panelIndex >= fields.Count)
            {
                return null;
            }

            string first = fields[panelIndex];
            if (first == null)
            {
                return null;
            }

            if (first.StartsWith(
                    "LEAF_PANEL_HANDLES_CHUNKED:",
                    StringComparison.Ordinal))
            {
                int declaredChunkCount;
                // NumberStyles.None accepts only digits, so a sign, a space or a missing count
                // fails. The count must be at least 1 and must fit in the fields after panelIndex:
                // with 5 fields and panelIndex 1, at most 3.
                if (!int.TryParse(
                        first.Substring("LEAF_PANEL_HANDLES_CHUNKED:".Length),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out declaredChunkCount)
                    || declaredChunkCount <= 0
                    || declaredChunkCount > fields.Count - panelIndex - 1)
                {
                    return null;
                }
                for (int idx = 1; idx <= declaredChunkCount; idx++)
                {
                    if (fields[panelIndex + idx] == null)
                    {
                        return null;
                    }
                }
            }

            int consumed;
            string csv = XDataStringChunker.DecodePanelHandlesCsv(fields, panelIndex, out consumed);
            string group = null;
            // Each entry must be LEAFPANELREF:handle:position, with a non-zero hex handle and a
            // digits-only position. One bad entry rejects everything, and an empty string also
            // fails because it splits into one empty entry.
            string[] entries = csv.Split(',');
            for (int e = 0; e < entries.Length; e++)
            {
                string[] parts = entries[e].Split(':');
                ulong handle;
                int pos;
                if (parts.Length != 3 ||
                    !string.Equals(parts[0], "LEAFPANELREF", StringComparison.OrdinalIgnoreCase) ||
                    !ulong.TryParse(parts[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out handle) ||
                    handle == 0UL ||
                    !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out pos))
                {
                    return null;
                }

                // The first handle is kept upper-cased and later ones are compared
                // case-insensitively. For example, "LEAFPANELREF:1a:0,LEAFPANELREF:1A:1" resolves
                // to "1A".
                if (group == null)
                {
                    group = parts[1].ToUpperInvariant();
                }
                else if (!string.Equals(group, parts[1], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            return group;
        }
    }
}
