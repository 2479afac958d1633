using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>What one LEAFADOPTL2INVERTERS run (or its read-only preview) scanned and adopted.</summary>
    public sealed class FixedL2AdoptionResult
    {
        public int ScannedBlocks { get; set; }
        public int CandidateBlocks { get; set; }
        public int AdoptedBlocks { get; set; }
        public int AlreadyL2Blocks { get; set; }
        /// <summary>Blocks given a fresh device number.</summary>
        public int NumberedBlocks { get; set; }
        /// <summary>Blocks whose layer, Number attribute and type stamp were rewritten.</summary>
        public int NormalizedIdentityBlocks { get; set; }
        public int RecognizedHardwareBlocks { get; set; }
        public int UnrecognizedHardwareBlocks { get; set; }
        /// <summary>Blocks whose hardware came from a configured name or a weak match (score 1-79).</summary>
        public int ConfiguredHardwareFallbackBlocks { get; set; }
        /// <summary>Size of the whole L2 registry after the run.</summary>
        public int RegisteredL2Blocks { get; set; }
        public double TotalAcKw { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>Effective names of the candidate blocks (one per distinct name, any case).</summary>
        public HashSet<string> MatchedBlockNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Adopted blocks per hardware model (model names compared ignoring case).</summary>
        public Dictionary<string, int> HardwareModelCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Which adopted blocks get a fresh device number, and what a block's label says it is.</summary>
    public static class FixedL2AdoptionNumbering
    {
        /// <summary>
        /// Takes the candidates in scan order. Blocks that are not inverters keep what they have.
        /// An inverter keeps its existing positive number unless an earlier inverter already holds
        /// that number; an inverter without a number, or holding a duplicate, is returned as
        /// needing a fresh one.
        /// </summary>
        public static HashSet<ObjectId> Plan(IEnumerable<(ObjectId Id, bool IsInverter, int ExistingNumber)> candidates)
        {
            var fresh = new HashSet<ObjectId>();
            var taken = new HashSet<int>();
            foreach (var (id, isInverter, existingNumber) in candidates ?? Enumerable.Empty<(ObjectId, bool, int)>())
            {
                if (!isInverter) continue;
                if (existingNumber > 0 && taken.Add(existingNumber)) continue;
                fresh.Add(id);
            }
            return fresh;
        }

        /// <summary>
        /// Reads an equipment label or stamp: "INV", "INV-A", "INVERTER", "CENTRAL INVERTER" are
        /// inverters (true); "CB", "CB-A", "COMBINER", "JBOX", "JUNCTION BOX", "STRING BOX" are not
        /// (false); anything else (or nothing) decides nothing (null).
        /// </summary>
        public static bool? IsInverterLabel(string text)
        {
            string key = new string((text ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (key.Length == 0) return null;
            if (key.Contains("COMBINER") || key.Contains("JBOX") || key.Contains("JUNCTION") || key.Contains("STRINGBOX")) return false;
            if (key.Contains("INVERTER")) return true;
            string stamp = (text ?? "").Trim().ToUpperInvariant();
            if (stamp == "INV" || (stamp.StartsWith("INV-") && stamp.Length > 4 && stamp.Substring(4).All(char.IsLetter))) return true;
            if (stamp == "CB" || (stamp.StartsWith("CB-") && stamp.Length > 3 && stamp.Substring(3).All(char.IsLetter))) return false;
            return null;
        }
    }

    /// <summary>Recognises central-inverter blocks by name when no block name is configured.</summary>
    public static class FixedL2BlockNameClassifier
    {
        /// <summary>
        /// True for names that call the block an inverter: containing "INVERTER" or "CENTRALINV",
        /// or an "INV" word ("INV", "INV_1", "INV-2", "PV INV"), after dropping spaces and
        /// punctuation other than '_' and '-'. Combiner, junction-box and string-box names never match.
        /// </summary>
        public static bool LooksLikeFixedL2BlockName(string blockName)
        {
            if (string.IsNullOrWhiteSpace(blockName)) return false;
            string upper = blockName.ToUpperInvariant();
            string key = new string(upper.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray());
            if (key.Contains("COMBINER") || key.Contains("JBOX") || key.Contains("JUNCTION") || key.Contains("STRINGBOX")) return false;
            if (key.Contains("INVERTER") || key.Contains("CENTRALINV")) return true;
            string[] words = upper.Split(new[] { ' ', '_', '-', '.', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Any(w => w == "INV" || (w.StartsWith("INV") && w.Substring(3).All(char.IsDigit)));
        }
    }
}
