/*
 * Stores and recovers fixed L2 inverter data as "LEAF" XData on block references, and tallies it
 * across a drawing's model space. Write lays out a fixed header, then optional "prefix=value"
 * strings for the source name, model, AC power and match score. Read parses those strings back
 * through ReadFromXData. When the model or power is missing, Read derives them from the block name
 * via ResolveFromBlockName, which tries a fuzzy name search first and then a direct catalog
 * lookup. Summarize calls Read on each model-space block reference and feeds the results into a
 * FixedL2InverterHardwareSummary.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    public static class FixedL2InverterMetadata
    {
        public const string PlacementMarker = "FIXED_L2";

        private const string SourcePrefix = "fixed_l2_source=";
        private const string ModelPrefix = "fixed_l2_model=";
        private const string AcKwPrefix = "fixed_l2_ac_kw=";
        private const string MatchScorePrefix = "fixed_l2_match_score=";
        /// <summary>
        /// Fuzzy matches below this score are rejected. Summarize also uses it to tell stored lower
        /// scores apart.
        /// </summary>
        private const int MinimumFuzzyScore = 80;

        /// <summary>
        /// br must be open for write, and the LEAF application name must already be registered in
        /// the drawing. Assigning XData replaces any LEAF data already on the block.
        /// </summary>
        public static void Write(BlockReference br, bool isL2, char typeKey, string? sourceBlockName, FixedL2InverterHardware? hardware)
        {
            var rb = new ResultBuffer();
            // Header order is the app name, the "L2" flag or an empty string, the type key, a
            // 16-bit zero, and the marker. ReadFromXData relies on the flag sitting at index 1.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, isL2 ? "L2" : ""));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, typeKey.ToString()));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)0));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, PlacementMarker));

            if (!string.IsNullOrWhiteSpace(sourceBlockName))
            {
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, SourcePrefix + sourceBlockName!.Trim()));
            }
            // Hardware fields are written only when both a model and a positive power exist.
            // Otherwise Read later resolves them from the block name.
            if (hardware != null && !string.IsNullOrWhiteSpace(hardware.ModelName) && hardware.AcKw > 0)
            {
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, ModelPrefix + hardware.ModelName!.Trim()));
                // "0.###" keeps up to three decimals and drops trailing zeros, so 62.5 is written
                // as "62.5" and 100 as "100".
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, AcKwPrefix + hardware.AcKw.ToString("0.###", CultureInfo.InvariantCulture)));
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, MatchScorePrefix + hardware.MatchScore.ToString(CultureInfo.InvariantCulture)));
            }

            br.XData = rb;
        }

        /// <summary>
        /// Returns null unless the block carries a fixed L2 flag or marker. Values found in the
        /// XData take priority, and only the missing pieces are filled in.
        /// </summary>
        public static FixedL2InverterHardware? Read(Transaction tr, BlockReference? br)
        {
            if (br == null) return null;
            string effectiveBlockName = GetEffectiveBlockName(tr, br);
            var fromXData = ReadFromXData(br.GetXDataForApplication("LEAF"));
            if (fromXData == null || !fromXData.IsFixedL2) return null;

            if (string.IsNullOrWhiteSpace(fromXData.SourceBlockName))
            {
                // The source name falls back to the definition name, so dynamic blocks report the
                // name of their base definition.
                fromXData.SourceBlockName = effectiveBlockName;
            }

            // Either a missing model or a non-positive power triggers resolution. The resolved
            // model, power and score then replace all three stored values together.
            if (string.IsNullOrWhiteSpace(fromXData.ModelName) || fromXData.AcKw <= 0)
            {
                var resolved = ResolveFromBlockName(fromXData.SourceBlockName ?? effectiveBlockName);
                if (resolved != null)
                {
                    fromXData.ModelName = resolved.ModelName;
                    fromXData.AcKw = resolved.AcKw;
                    fromXData.MatchScore = resolved.MatchScore;
                }
            }

            return fromXData;
        }

        /// <summary>
        /// 블록명만으로 인버터 모델/AC 용량을 추정한다.
        /// </summary>
        public static FixedL2InverterHardware? ResolveFromBlockName(string blockName)
        {
            // Results from this method carry a score of at least the minimum, or 100 from the
            // catalog path.
            if (string.IsNullOrWhiteSpace(blockName)) return null;

            try
            {
                // Only the single best fuzzy candidate is considered. Any exception in this path
                // is swallowed, so the catalog lookup below still runs.
                var match = DBUtils.FindInverterNamesFuzzy(blockName, 1).FirstOrDefault();
                if (match != null && match.Score >= MinimumFuzzyScore)
                {
                    double ac = ResolveAcKw(match.Candidate);
                    if (ac > 0)
                    {
                        return new FixedL2InverterHardware
                        {
                            SourceBlockName = blockName,
                            ModelName = match.Candidate,
                            AcKw = ac,
                            MatchScore = match.Score,
                            IsFixedL2 = true
                        };
                    }
                }
            }
            catch
            {
            }

            // Without a usable fuzzy match, fall back to a direct catalog lookup of the block name.
            try
            {
                var spec = InverterCatalog.FindByName(blockName);
                if (spec != null && spec.RatedAcKva > 0)
                {
                    return new FixedL2InverterHardware
                    {
                        SourceBlockName = blockName,
                        ModelName = spec.DisplayName,
                        AcKw = spec.RatedAcKva,
                        MatchScore = 100,
                        IsFixedL2 = true
                    };
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A null database yields an empty summary. Each counted block adds to FixedL2Count and to
        /// exactly one of RecognizedCount or UnrecognizedCount.
        /// </summary>
        public static FixedL2InverterHardwareSummary Summarize(Database db)
        {
            var summary = new FixedL2InverterHardwareSummary();
            if (db == null) return summary;

            // The transaction only reads data; committing it simply ends it.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt![BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ms!)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                    if (br == null) continue;

                    var hw = Read(tr, br);
                    if (hw == null || !hw.IsFixedL2) continue;

                    summary.FixedL2Count++;
                    if (!string.IsNullOrWhiteSpace(hw.ModelName) && hw.AcKw > 0)
                    {
                        summary.RecognizedCount++;
                        summary.TotalAcKw += hw.AcKw;
                        if (!summary.ModelCounts.ContainsKey(hw.ModelName!))
                        {
                            summary.ModelCounts[hw.ModelName!] = 0;
                        }
                        summary.ModelCounts[hw.ModelName!]++;
                        // Scores from 1 to 79 can only come from stored XData, because resolution
                        // never yields them. A stored 65 counts here, while 0 (no score) does not.
                        if (hw.MatchScore > 0 && hw.MatchScore < MinimumFuzzyScore)
                        {
                            summary.ConfiguredFallbackCount++;
                        }
                    }
                    else
                    {
                        summary.UnrecognizedCount++;
                    }
                }

                tr.Commit();
            }

            return summary;
        }

        private static FixedL2InverterHardware? ReadFromXData(ResultBuffer? rb)
        {
            if (rb == null) return null;

            var hw = new FixedL2InverterHardware();
            var values = rb.AsArray();

            // Index 0 is the application name, so index 1 is the flag written by Write. An empty
            // string there leaves the flag off unless the marker appears later.
            if (values.Length >= 2 && values[1].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
            {
                if (string.Equals(values[1].Value?.ToString(), "L2", StringComparison.OrdinalIgnoreCase))
                {
                    hw.IsFixedL2 = true;
                }
            }

            // Prefixes are matched case-insensitively. A repeated prefix overwrites the earlier
            // value, and unparseable numbers leave AcKw or MatchScore at 0.
            foreach (var value in values)
            {
                if (value.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;

                string rawText = value.Value?.ToString() ?? "";
                if (string.Equals(rawText, PlacementMarker, StringComparison.OrdinalIgnoreCase))
                {
                    hw.IsFixedL2 = true;
                }
                else if (rawText.StartsWith(SourcePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    hw.SourceBlockName = rawText.Substring(SourcePrefix.Length);
                }
                else if (rawText.StartsWith(ModelPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    hw.ModelName = rawText.Substring(ModelPrefix.Length);
                }
                else if (rawText.StartsWith(AcKwPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    double parsedAc;
                    if (double.TryParse(rawText.Substring(AcKwPrefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedAc))
                    {
                        hw.AcKw = parsedAc;
                    }
                }
                else if (rawText.StartsWith(MatchScorePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    int parsedScore;
                    if (int.TryParse(rawText.Substring(MatchScorePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedScore))
                    {
                        hw.MatchScore = parsedScore;
                    }
                }
            }

            if (!hw.IsFixedL2) return null;
            return hw;
        }

        /// <summary>
        /// Prefers the configured maximum AC power and falls back to the catalog rating. A return
        /// of 0 means unresolved, and callers reject it.
        /// </summary>
        private static double ResolveAcKw(string inverterName)
        {
            var cfg = InverterTypeConfigFactory.FromDatabase('A', inverterName);
            if (cfg != null && cfg.MaxAcPowerKw > 0)
            {
                return cfg.MaxAcPowerKw;
            }

            var spec = InverterCatalog.FindByName(inverterName);
            if (spec != null && spec.RatedAcKva > 0)
            {
                return spec.RatedAcKva;
            }

            return 0;
        }

        private static string GetEffectiveBlockName(Transaction tr, BlockReference br)
        {
            // Dynamic block references point at anonymous definitions, so the dynamic definition
            // gives the user-facing name. The result is empty if the record cannot be opened.
            ObjectId effectiveId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var effectiveBtr = tr.GetObject(effectiveId, OpenMode.ForRead, false) as BlockTableRecord;
            return effectiveBtr?.Name ?? "";
        }
    }
}
