/*
 * Finds block references in model space that look like central inverters and asks the user to
 * confirm an inverter catalog model for each distinct block name. It then gives each one a device
 * number, an identity stamp and L2 metadata, and registers it with the document's inverter
 * tracking. Run wraps AdoptFixedL2Blocks and turns its counts into a command outcome, while
 * PreviewFixedL2Candidates repeats the same scan read-only, with no dialog and no writes.
 * Candidates are filtered by configured block names, an exclusion list, a name classifier and the
 * active design profile's layers. Hardware comes from a catalog match on the block name, then from
 * configured selections, and finally from the modal dialog, whose choices must resolve to a
 * positive AC rating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Forms;
using Test1.Telemetry;

namespace ObteVio
{
    // LEAFADOPTL2INVERTERS
    // Marks existing fixed central-inverter block references as L2 collectors.
    // For DC-coupled retrofits where the central inverter is already drawn
    // but no LeafDesign collector blocks exist yet.
    //
    // Does not create blocks or draw equipment boxes. It attaches the same L2 metadata
    // used by generated L2 inverters so LEAFCOMBINERAUTO can build
    // combiner -> inverter branch circuits.
    public partial class FixedL2InverterAdoptionCmd : AcadCommandBase
    {
        /// <summary>
        /// Turns the adoption counts into a command outcome. Any exception is printed, sent to
        /// telemetry and returned as a failed outcome with the full exception text, so it never
        /// reaches the caller.
        /// </summary>
        public CommandOutcome Run()
        {
            var outcome = CommandOutcome.Start("LEAFADOPTL2INVERTERS");

            try
            {
                var result = AdoptFixedL2Blocks();
                // This is checked before Cancelled because Cancelled is only set once at least one
                // candidate exists. With nothing to adopt, the user is pointed at Branch Options
                // rather than told they cancelled.
                if (result.CandidateBlocks <= 0)
                {
                    return outcome.Fail(
                            "0 fixed L2 inverter block(s) adopted.",
                            "No central inverter block references were found. Configure the inverter block in Branch Options or use block names containing inverter/central inverter.",
                            "BRANCHOPTIONS",
                            null)
                        .AddCount("scanned_blocks", result.ScannedBlocks)
                        .AddCount("candidate_blocks", 0)
                        .AddCount("l2_inverters", result.RegisteredL2Blocks);
                }

                if (result.Cancelled)
                {
                    return outcome.Fail(
                            "Fixed L2 inverter adoption was cancelled.",
                            "No L2 inverter metadata was written. Re-run LEAFADOPTL2INVERTERS and choose the correct SQL hardware row for the detected block(s).",
                            "LEAFADOPTL2INVERTERS",
                            null)
                        .AddCount("scanned_blocks", result.ScannedBlocks)
                        .AddCount("candidate_blocks", result.CandidateBlocks)
                        .AddCount("adopted_blocks", 0)
                        .AddCount("l2_inverters", result.RegisteredL2Blocks);
                }

                // Names are sorted so the message has the same order from run to run. The text is
                // "n/a" when nothing matched.
                string caseNote = result.MatchedBlockNames.Count > 0
                    ? string.Join(", ", result.MatchedBlockNames.OrderBy(n => n))
                    : "n/a";
                string acNote = result.TotalAcKw > 0
                    ? " Total recognized L2 AC: " + FormatAc(result.TotalAcKw) + "." : "";
                // Models are listed by descending count and then by name ignoring case. For
                // example, {"X": 1, "Y": 3} becomes " Hardware: 3 Y, 1 X.".
                string hardwareNote = result.HardwareModelCounts.Count > 0
                    ? " Hardware: " + string.Join(", ", result.HardwareModelCounts
                        .OrderByDescending(kv => kv.Value)
                        .ThenBy(kv => kv.Key, System.StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Value + " " + kv.Key)) + "."
                    : "";
                string unknownHardwareNote = result.UnrecognizedHardwareBlocks > 0
                    ? $" {result.UnrecognizedHardwareBlocks} adopted block(s) did not expose a hardware model; confirm L2 inverter selection before Yield export."
                    : "";
                // AddCount takes an int, so the AC total is rounded. For example, 2499.6 kW is
                // recorded as 2500.
                outcome.Succeed(
                        $"Adopted {result.AdoptedBlocks} fixed L2 inverter block(s).",
                        $"Matched block name(s): {caseNote}.{hardwareNote}{acNote}{unknownHardwareNote} These blocks are now registered as L2 central inverters for LEAFCOMBINERAUTO.",
                        null)
                    .AddCount("scanned_blocks", result.ScannedBlocks)
                    .AddCount("candidate_blocks", result.CandidateBlocks)
                    .AddCount("adopted_blocks", result.AdoptedBlocks)
                    .AddCount("already_l2_blocks", result.AlreadyL2Blocks)
                    .AddCount("numbered_blocks", result.NumberedBlocks)
                    .AddCount("normalized_identity_blocks", result.NormalizedIdentityBlocks)
                    .AddCount("recognized_hardware_blocks", result.RecognizedHardwareBlocks)
                    .AddCount("unrecognized_hardware_blocks", result.UnrecognizedHardwareBlocks)
                    .AddCount("configured_hardware_fallback_blocks", result.ConfiguredHardwareFallbackBlocks)
                    .AddCount("total_ac_kw", (int)Math.Round(result.TotalAcKw))
                    .AddCount("l2_inverters", result.RegisteredL2Blocks);
                // Set only on success, so the user is guided on to building combiner branch
                // circuits.
                outcome.SuggestedNextCommand = "LEAFCOMBINERAUTO";
                return outcome;
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFADOPTL2INVERTERS failed: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, nameof(FixedL2InverterAdoptionCmd) + "." + nameof(Run));
                return outcome.Fail(
                    "Fixed L2 inverter adoption failed: " + ex.Message,
                    ex.ToString(),
                    "LEAFADOPTL2INVERTERS",
                    null);
            }
        }

        /// <summary>
        /// Runs the whole adoption under one document lock and one transaction: scan, numbering
        /// plan, positional sort, hardware dialog, then writes. It returns early with no writes
        /// when there are no candidates or when the dialog is cancelled. The L2 count is read only
        /// after the transaction commits and the event handler has rescanned the document.
        /// </summary>
        public FixedL2AdoptionResult AdoptFixedL2Blocks()
        {
            var result = new FixedL2AdoptionResult();

            // Fixed DC-coupled equipment is always L2 by definition.
            var settings = ObteVio.Properties.Settings.Default;
            // The setting is saved only when it actually changes, so repeated runs don't rewrite
            // user settings.
            if (!settings.UseL2Collectors)
            {
                settings.UseL2Collectors = true;
                settings.Save();
            }

            // The instance version also includes the drawing's own inverter block name, which the
            // static preview lookup cannot see.
            var centralNames = GetConfiguredCentralInverterNames();
            var combinerNames = GetConfiguredCombinerNames();
            var candidates = new List<Candidate>();

            // The lock is held across the scan, the modal hardware dialog and the writes, so all
            // three see the same document.
            using (mDoc.LockDocument())
            {
                // Called before any block is opened for write, so whatever it sets up in mDb is in
                // place before the metadata is written below.
                AcadCommandBase.RegisterApp(mDb);
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    foreach (ObjectId id in modelSpace)
                    {
                        // Objects that are not block references come back as null and are skipped
                        // before they are counted.
                        var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        if (br == null) continue;
                        // Counts every block reference in model space, whether or not it turns out
                        // to be a candidate.
                        result.ScannedBlocks++;
                        // Uses the dynamic block's defining name, so references with anonymous
                        // representation blocks still match configured names.
                        string blockName = GetEffectiveBlockName(tr, br);
                        if (!IsCentralInverterCandidate(blockName, centralNames, combinerNames)) continue;
                        // A catalog match on the block name wins. The configured L2 selections are
                        // tried only when that match returns null.
                        var preresolvedHardware = ResolveCandidateHardware(blockName)
                                                  ?? ResolveConfiguredL2Hardware(blockName);
                        // Blocks on a layer owned by another, inactive design profile are left out
                        // of the candidates entirely.
                        if (ShouldSkipForActiveProfile(mDb, br.Layer)) continue;
                        var candidate = ReadCandidate(tr, br, blockName);
                        candidate.Hardware = preresolvedHardware;
                        candidates.Add(candidate);
                        result.MatchedBlockNames.Add(blockName);
                    }

                    result.CandidateBlocks = candidates.Count;
                    // Nothing has been opened for write, so committing here changes nothing. Run
                    // reports the zero candidate count as a failure.
                    if (candidates.Count == 0)
                    {
                        tr.Commit();
                        return result;
                    }

                    // Plan runs before the positional sort, so it sees the candidates in
                    // model-space order. Its result is the set of ids that get a fresh number
                    // below. Every other candidate keeps its parsed ExistingNumber.
                    var createdInverterIds = FixedL2AdoptionNumbering.Plan(
                        candidates.Select(c => (c.Id, c.IsInverter, c.ExistingNumber)));

                    // Sorted by X, then Y, then name, so fresh numbers run across the drawing from
                    // left to right. For example, two new blocks at X=10 and X=5 get 1 and 2 in
                    // the order X=5, then X=10.
                    candidates = candidates
                        .OrderBy(c => c.Position.X)
                        .ThenBy(c => c.Position.Y)
                        .ThenBy(c => c.BlockName, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // A cancelled dialog, or a selection that no longer resolves, stops the
                    // command here. No object has been opened for write yet, so the commit leaves
                    // the drawing unchanged.
                    if (!ConfirmCandidateHardwareSelections(candidates))
                    {
                        result.Cancelled = true;
                        tr.Commit();
                        return result;
                    }

                    // Every positive existing number is reserved first, so freshly numbered blocks
                    // never reuse a number that another adopted block keeps.
                    var usedNumbers = new HashSet<int>();
                    foreach (var candidate in candidates)
                    {
                        if (candidate.ExistingNumber <= 0) continue;
                        if (!usedNumbers.Contains(candidate.ExistingNumber))
                            usedNumbers.Add(candidate.ExistingNumber);
                    }

                    // nextNumber is kept across the loop, so gaps are filled in ascending order.
                    // For example, with 1 and 3 already used, two new blocks get 2 and then 4.
                    int nextNumber = 1;
                    foreach (var candidate in candidates)
                    {
                        // Reopened for write here, because the scan only opened each reference for
                        // read.
                        var br = tr.GetObject(candidate.Id, OpenMode.ForWrite, false) as BlockReference;
                        if (br == null) continue;

                        // Candidates outside the planned set keep whatever number ReadCandidate
                        // parsed from their Number attribute.
                        int number = candidate.ExistingNumber;
                        if (createdInverterIds.Contains(candidate.Id))
                        {
                            while (usedNumbers.Contains(nextNumber)) nextNumber++;
                            number = nextNumber;
                            usedNumbers.Add(number);
                            result.NumberedBlocks++;
                        }

                        // Layer, number attribute and type stamp are set before the metadata is
                        // attached. The type key and source block name written with the metadata
                        // come from the same candidate.
                        ApplyCreatedL2BlockIdentity(tr, br, candidate.TypeKey, number);
                        result.NormalizedIdentityBlocks++;
                        FixedL2InverterMetadata.Write(
                            br,
                            isL2: true,
                            typeKey: candidate.TypeKey,
                            sourceBlockName: candidate.BlockName,
                            hardware: candidate.Hardware);
                        // Registers the block with the document event handler inside the same,
                        // still-open transaction.
                        App.gDocumentEventHandler?.AddInverter(tr, br.Id);
                        if (candidate.AlreadyL2) result.AlreadyL2Blocks++;
                        // A block counts as recognized only with a non-blank model name and a
                        // positive AC rating. A match score from 1 to 79 counts as a configured
                        // fallback, which covers the score of 60 used for configured names.
                        if (candidate.Hardware != null
                            && !string.IsNullOrWhiteSpace(candidate.Hardware.ModelName)
                            && candidate.Hardware.AcKw > 0)
                        {
                            result.RecognizedHardwareBlocks++;
                            result.TotalAcKw += candidate.Hardware.AcKw;
                            if (!result.HardwareModelCounts.ContainsKey(candidate.Hardware.ModelName))
                                result.HardwareModelCounts[candidate.Hardware.ModelName] = 0;
                            result.HardwareModelCounts[candidate.Hardware.ModelName]++;
                            if (candidate.Hardware.MatchScore > 0 && candidate.Hardware.MatchScore < 80)
                                result.ConfiguredHardwareFallbackBlocks++;
                        }
                        else
                        {
                            result.UnrecognizedHardwareBlocks++;
                        }

                        result.AdoptedBlocks++;
                    }

                    tr.Commit();
                }
            }

            // Runs after the commit so the handler sees the written metadata. Its failures are
            // ignored, so a completed adoption still returns its counts.
            try { App.gDocumentEventHandler?.GetAllInverters(mDoc); } catch { }

            // Counts every collector in the global list, including ones that existed before this
            // run, and gives 0 when the list is null.
            result.RegisteredL2Blocks = App.gL2CollectorList?.Count ?? 0;
            return result;
        }

        /// <summary>
        /// Read-only version of the scan for reporting: it shows no dialog, plans no numbers and
        /// writes nothing, and a null database gives an empty result. Already-L2 blocks count as
        /// registered, and NumberedBlocks counts blocks that already have a positive number. The
        /// drawing-property inverter name is not included in the name lookup, so a block matched
        /// only by that name is not counted here.
        /// </summary>
        public static FixedL2AdoptionResult PreviewFixedL2Candidates(Database db)
        {
            var result = new FixedL2AdoptionResult();
            if (db == null) return result;

            var centralNames = GetConfiguredCentralInverterNamesForPreview();
            var combinerNames = GetConfiguredCombinerNamesForPreview();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in modelSpace)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                    if (br == null) continue;
                    result.ScannedBlocks++;
                    string blockName = GetEffectiveBlockName(tr, br);
                    if (!IsCentralInverterCandidate(blockName, centralNames, combinerNames)) continue;
                    var preresolvedHardware = ResolveCandidateHardware(blockName);
                    preresolvedHardware ??= ResolveConfiguredL2Hardware(blockName);
                    if (ShouldSkipForActiveProfile(db, br.Layer)) continue;
                    var candidate = ReadCandidate(tr, br, blockName);
                    result.CandidateBlocks++;
                    result.MatchedBlockNames.Add(blockName);
                    if (candidate.AlreadyL2)
                    {
                        result.AlreadyL2Blocks++;
                        result.RegisteredL2Blocks++;
                    }

                    if (candidate.ExistingNumber > 0)
                        result.NumberedBlocks++;
                    if (preresolvedHardware != null
                        && !string.IsNullOrWhiteSpace(preresolvedHardware.ModelName)
                        && preresolvedHardware.AcKw > 0)
                    {
                        result.RecognizedHardwareBlocks++;
                        result.TotalAcKw += preresolvedHardware.AcKw;
                        if (!result.HardwareModelCounts.ContainsKey(preresolvedHardware.ModelName))
                            result.HardwareModelCounts[preresolvedHardware.ModelName] = 0;
                        result.HardwareModelCounts[preresolvedHardware.ModelName]++;
                        if (preresolvedHardware.MatchScore > 0 && preresolvedHardware.MatchScore < 80)
                            result.ConfiguredHardwareFallbackBlocks++;
                    }
                    else
                    {
                        result.UnrecognizedHardwareBlocks++;
                    }
                }

                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Adds the drawing's configured inverter block to the shared defaults. A null property
        /// chain or an exception leaves just the defaults.
        /// </summary>
        private HashSet<string> GetConfiguredCentralInverterNames()
        {
            var names = GetConfiguredCentralInverterNamesForPreview();
            try { AddName(names, mDrawingProperties?.Default?.InverterBlock); } catch { }
            return names;
        }

        private HashSet<string> GetConfiguredCombinerNames()
        {
            return GetConfiguredCombinerNamesForPreview();
        }

        /// <summary>
        /// The set ignores case, and "INVERTER" is always present alongside the user's configured
        /// inverter block name.
        /// </summary>
        private static HashSet<string> GetConfiguredCentralInverterNamesForPreview()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddName(names, "INVERTER");
            AddName(names, ObteVio.Properties.Settings.Default.InverterBlock);
            return names;
        }

        /// <summary>
        /// Exact names that are never treated as inverters, even if the classifier would accept
        /// them.
        /// </summary>
        private static HashSet<string> GetConfiguredCombinerNamesForPreview()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddName(names, ObteVio.Properties.Settings.Default.CombinerBlock);
            AddName(names, "COMBINER");
            return names;
        }

        /// <summary>
        /// Blank names are ignored, and trimming lets " Inverter " match a block named "INVERTER"
        /// in the case-insensitive set.
        /// </summary>
        private static void AddName(HashSet<string> names, string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
                names.Add(name.Trim());
        }

        /// <summary>
        /// The checks run in this order: blank names are rejected, exact combiner names are
        /// rejected, and any normalized name containing COMBINER, JBOX or JUNCTION is rejected,
        /// even when it is listed as a central name. Only then does an exact central name or the
        /// classifier accept it. For example, "Combiner-Box 2" normalizes to "COMBINER-BOX2" and is
        /// rejected.
        /// </summary>
        private static bool IsCentralInverterCandidate(string blockName, HashSet<string> centralNames, HashSet<string> excludedNames)
        {
            if (string.IsNullOrWhiteSpace(blockName)) return false;
            string trimmed = blockName.Trim();
            if (excludedNames.Contains(trimmed)) return false;
            string key = NormalizeName(trimmed);
            if (key.Contains("COMBINER") || key.Contains("JBOX") || key.Contains("JUNCTION")) return false;
            if (centralNames.Contains(trimmed)) return true;
            return LooksLikeFixedL2BlockName(trimmed);
        }

        /// <summary>
        /// Kept internal so other code can use the same name rule as the scan.
        /// </summary>
        internal static bool LooksLikeFixedL2BlockName(string blockName)
        {
            return FixedL2BlockNameClassifier.LooksLikeFixedL2BlockName(blockName);
        }

        // Catalog match from the block name before configured fallbacks.
        private static FixedL2InverterHardware ResolveCandidateHardware(string blockName)
        {
            // Lookup exceptions become null, so the caller moves on to the configured hardware
            // names instead of failing the scan.
            try
            {
                return FixedL2InverterMetadata.ResolveFromBlockName(blockName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the configured names in the order GetConfiguredL2HardwareNames returns them, and
        /// the first one with a positive AC rating wins. Results carry a score of 60, which falls
        /// in the range the counters report as a configured fallback.
        /// </summary>
        private static FixedL2InverterHardware ResolveConfiguredL2Hardware(string sourceBlockName)
        {
            foreach (var configuredName in GetConfiguredL2HardwareNames())
            {
                if (string.IsNullOrWhiteSpace(configuredName)) continue;
                try
                {
                    var hardware = ResolveHardwareFromCatalogName(sourceBlockName, configuredName, 60);
                    if (hardware != null) return hardware;
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Whenever there are candidates the dialog is shown, and only OK continues. Each row is
        /// then resolved again, and its hardware is assigned to every candidate with that block
        /// name, ignoring case. Settings are persisted only after every row has resolved. A false
        /// return is treated by the caller as a cancel.
        /// </summary>
        private bool ConfirmCandidateHardwareSelections(List<Candidate> candidates)
        {
            if (candidates == null || candidates.Count <= 0) return true;

            var rows = BuildHardwareSelectionRows(candidates);
            if (rows.Count <= 0) return true;

            using (var dlg = new FixedL2HardwareSelectionDialog(rows))
            {
                var owner = TryGetAutoCadWindow();
                // Parents the dialog to the AutoCAD main window when its handle is available.
                // Otherwise it is shown with no owner.
                var result = owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
                if (result != DialogResult.OK) return false;
            }

            foreach (var row in rows)
            {
                var hardware = ResolveHardwareFromCatalogName(row.SourceBlockName, row.SelectedInverterName, row.SelectedMatchScore);
                // Even after the dialog's own validation, a row that fails to resolve here aborts
                // the whole adoption.
                if (hardware == null) return false;

                foreach (var candidate in candidates.Where(c =>
                             string.Equals(c.BlockName, row.SourceBlockName, StringComparison.OrdinalIgnoreCase)))
                {
                    candidate.Hardware = hardware;
                }
            }

            PersistSelectedL2Hardware(rows);
            return true;
        }

        /// <summary>
        /// Builds one row per distinct block name, ignoring case and sorted by name. The
        /// preselected model is the first hardware already resolved for that name, else the top
        /// fuzzy match with its score, else the first configured L2 name with a score of 60.
        /// </summary>
        private static List<HardwareSelectionRow> BuildHardwareSelectionRows(List<Candidate> candidates)
        {
            var rows = new List<HardwareSelectionRow>();
            foreach (var group in candidates
                         .GroupBy(c => c.BlockName ?? "", StringComparer.OrdinalIgnoreCase)
                         .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                string sourceBlockName = group.Key;
                List<HardwareFuzzyMatch> matches;
                // If the fuzzy lookup throws, the row gets an empty match list and the user picks
                // from the full list instead.
                try { matches = DBUtils.FindInverterNamesFuzzy(sourceBlockName, 8); }
                catch { matches = new List<HardwareFuzzyMatch>(); }

                // Only the first candidate in the group with a non-blank model name supplies the
                // preselection. All references of that name share one row.
                var existingHardware = group
                    .Select(c => c.Hardware)
                    .FirstOrDefault(h => h != null && !string.IsNullOrWhiteSpace(h.ModelName));
                string configured = FirstConfiguredL2HardwareName();
                string selected = existingHardware?.ModelName;
                int score = existingHardware?.MatchScore ?? 0;
                if (string.IsNullOrWhiteSpace(selected) && matches.Count > 0)
                {
                    selected = matches[0].Candidate;
                    score = matches[0].Score;
                }
                if (string.IsNullOrWhiteSpace(selected) && !string.IsNullOrWhiteSpace(configured))
                {
                    selected = configured;
                    score = 60;
                }

                rows.Add(new HardwareSelectionRow
                {
                    SourceBlockName = sourceBlockName,
                    Count = group.Count(),
                    Matches = matches,
                    SelectedInverterName = selected ?? "",
                    SelectedMatchScore = score
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns the first non-blank configured name, trimmed, or an empty string, which the row
        /// builder treats as having no configured choice.
        /// </summary>
        private static string FirstConfiguredL2HardwareName()
        {
            foreach (var name in GetConfiguredL2HardwareNames())
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            return "";
        }

        /// <summary>
        /// First looks in the database config with the 'A' type key. When that gives no positive AC
        /// value, it looks in the inverter catalog and takes its RatedAcKva. The name is replaced
        /// by the model or display name of whichever source answered. The result is null unless a
        /// positive AC value was found, so a name that merely exists is not enough.
        /// </summary>
        private static FixedL2InverterHardware ResolveHardwareFromCatalogName(
            string sourceBlockName,
            string inverterName,
            int matchScore)
        {
            if (string.IsNullOrWhiteSpace(inverterName)) return null;

            string resolvedName = inverterName.Trim();
            double acKw = 0;

            try
            {
                var cfg = InverterTypeConfigFactory.FromDatabase('A', resolvedName);
                if (cfg != null && cfg.MaxAcPowerKw > 0)
                {
                    resolvedName = cfg.ModelName;
                    acKw = cfg.MaxAcPowerKw;
                }
            }
            catch { }

            if (acKw <= 0)
            {
                try
                {
                    var spec = InverterCatalog.FindByName(resolvedName);
                    if (spec != null && spec.RatedAcKva > 0)
                    {
                        resolvedName = spec.DisplayName;
                        acKw = spec.RatedAcKva;
                    }
                }
                catch { }
            }

            if (acKw <= 0) return null;

            return new FixedL2InverterHardware
            {
                IsFixedL2 = true,
                SourceBlockName = sourceBlockName,
                ModelName = resolvedName,
                AcKw = acKw,
                MatchScore = matchScore
            };
        }

        /// <summary>
        /// Persists only when all rows chose the same model, ignoring case. For example, two block
        /// names both mapped to X save X, while X and Y save nothing. MPPT values come from
        /// whichever source gives more DC ports: the config (trackers × inputs) when its count is
        /// at least the catalog's, otherwise the catalog. Any exception skips the rest, including
        /// Save.
        /// </summary>
        private static void PersistSelectedL2Hardware(List<HardwareSelectionRow> rows)
        {
            if (rows == null || rows.Count <= 0) return;
            var selectedNames = rows
                .Select(r => r.SelectedInverterName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selectedNames.Count != 1) return;

            string selectedName = selectedNames[0].Trim();
            try
            {
                ObteVio.Properties.Settings.Default.L2InverterSelection = selectedName;

                // Fixed-hardware L2 mode starts with cable-sizing values from the
                // catalog/DB, preferring whichever source offers more DC input ports.
                var cfg = InverterTypeConfigFactory.FromDatabase('A', selectedName);
                var spec = InverterCatalog.FindByName(selectedName);
                int dbMppt = spec?.MaxMpptInputs ?? 0;
                int dbStringsPerMppt = spec?.StringsPerMpptInput ?? 0;
                // A count is 0 unless both factors are positive. For example, a catalog entry with
                // 8 MPPTs and 4 strings gives 32 ports.
                int dbPorts = dbMppt > 0 && dbStringsPerMppt > 0 ? dbMppt * dbStringsPerMppt : 0;
                int configuredPorts = cfg != null && cfg.NumMpptTrackers > 0 && cfg.DcInputsPerMppt > 0
                    ? cfg.NumMpptTrackers * cfg.DcInputsPerMppt
                    : 0;
                if (cfg != null)
                {
                    // Because 0 >= 0 holds, config values are still written when neither source
                    // has a full port count, as long as each value is positive.
                    if (cfg.NumMpptTrackers > 0 && configuredPorts >= dbPorts)
                        ObteVio.Properties.Settings.Default.L2NumMppt = cfg.NumMpptTrackers;
                    if (cfg.DcInputsPerMppt > 0 && configuredPorts >= dbPorts)
                        ObteVio.Properties.Settings.Default.L2StringsPerMppt = cfg.DcInputsPerMppt;
                }
                // With a config of 6×4 = 24 ports and a catalog of 8×4 = 32 ports, this branch
                // overwrites both settings with 8 and 4.
                if (dbMppt > 0 && dbStringsPerMppt > 0 && dbPorts > configuredPorts)
                {
                    ObteVio.Properties.Settings.Default.L2NumMppt = dbMppt;
                    ObteVio.Properties.Settings.Default.L2StringsPerMppt = dbStringsPerMppt;
                }

                ObteVio.Properties.Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Returns null when there is no main window handle or reading it throws. The dialog is
        /// then shown without an owner.
        /// </summary>
        private static IWin32Window TryGetAutoCadWindow()
        {
            try
            {
                nint handle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
                return handle == IntPtr.Zero ? null : new WindowHandle(handle);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Order matters to callers, which take the first usable entry: the L2 selection, then the
        /// active frame preset's inverter type, then the general inverter selection. Entries may be
        /// null or blank, and a failed read simply leaves its entry out.
        /// </summary>
        private static IEnumerable<string> GetConfiguredL2HardwareNames()
        {
            var names = new List<string>();
            try { names.Add(ObteVio.Properties.Settings.Default.L2InverterSelection); } catch { }
            try { names.Add(new FramePresetStore().GetActive()?.InverterTypeName); } catch { }
            try { names.Add(ObteVio.Properties.Settings.Default.InverterSelection); } catch { }
            return names;
        }

        /// <summary>
        /// A layer is skipped only when a profile is active, the layer is not in it, and the layer
        /// carries another profile's prefix. For example, with profiles A and B and A active,
        /// "B_INV" is skipped while "MISC" is kept.
        /// </summary>
        private static bool ShouldSkipForActiveProfile(Database db, string layerName)
        {
            if (db == null || !DesignProfileManager.HasActiveProfile(db)) return false;
            if (DesignProfileManager.IsLayerInActiveProfile(db, layerName)) return false;
            return IsLayerInAnyInactiveProfile(db, layerName);
        }

        /// <summary>
        /// Matches a layer that starts with another profile's prefix followed by "_", ignoring
        /// case. Blank prefixes and the active prefix are ignored, and any exception means the
        /// layer is kept.
        /// </summary>
        private static bool IsLayerInAnyInactiveProfile(Database db, string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName)) return false;
            try
            {
                var manager = DesignProfileManager.For(db);
                string activePrefix = manager.ActivePrefix ?? "";
                foreach (var profile in manager.Profiles)
                {
                    string prefix = profile?.Prefix;
                    if (string.IsNullOrWhiteSpace(prefix)) continue;
                    if (string.Equals(prefix, activePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    if (layerName.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uppercases the name and keeps only letters, digits, underscores and hyphens. For
        /// example, "Jct Box #2" becomes "JCTBOX2".
        /// </summary>
        private static string NormalizeName(string name)
        {
            string upper = (name ?? "").ToUpperInvariant();
            return new string(upper.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray());
        }

        /// <summary>
        /// Holds the per-block state gathered during the scan. TypeKey stays 'A' unless the number
        /// text or the extended data supplies one. Hardware is filled in from the pre-resolution
        /// and then replaced by the dialog's confirmed choice.
        /// </summary>
        private sealed class Candidate
        {
            public ObjectId Id;
            public string BlockName;
            public Point3d Position;
            public char TypeKey = 'A';
            public int ExistingNumber;
            public bool AlreadyL2;
            public bool IsInverter;
            public FixedL2InverterHardware Hardware;
        }

        /// <summary>
        /// One editable row per distinct block name. The dialog changes these same objects, and the
        /// command reads them back after OK.
        /// </summary>
        private sealed class HardwareSelectionRow
        {
            public string SourceBlockName { get; set; }
            public int Count { get; set; }
            public List<HardwareFuzzyMatch> Matches { get; set; }
            public string SelectedInverterName { get; set; }
            public int SelectedMatchScore { get; set; }

            /// <summary>
            /// List text, for example "INV_BLOCK (3)  -&gt;  choose hardware" when no model is
            /// selected yet.
            /// </summary>
            public override string ToString()
            {
                string source = string.IsNullOrWhiteSpace(SourceBlockName) ? "(unnamed block)" : SourceBlockName;
                string target = string.IsNullOrWhiteSpace(SelectedInverterName) ? "choose hardware" : SelectedInverterName;
                return $"{source} ({Count})  ->  {target}";
            }
        }

        /// <summary>
        /// Modal editor with block-name rows on the left and, on the right, a free-text inverter
        /// picker and fuzzy-match list for the selected row. Edits are written straight into the
        /// caller's row objects. OK stays open until every row resolves to hardware with a positive
        /// AC rating.
        /// </summary>
        private sealed class FixedL2HardwareSelectionDialog : Form
        {
            private readonly List<HardwareSelectionRow> _rows;
            private readonly List<string> _allInverterNames;
            private readonly ListBox _blockList = new ListBox();
            private readonly ComboBox _inverterCombo = new ComboBox();
            private readonly ListBox _matchList = new ListBox();
            private readonly Label _sourceLabel = new Label();
            private readonly Label _statusLabel = new Label();

            public FixedL2HardwareSelectionDialog(List<HardwareSelectionRow> rows)
            {
                _rows = rows ?? new List<HardwareSelectionRow>();
                // A failed name lookup leaves the combo empty, but the user can still type a model
                // name.
                try { _allInverterNames = DBUtils.GetAllInverterNames(); }
                catch { _allInverterNames = new List<string>(); }

                BuildUi();
                LoadRows();
            }

            private sealed class MatchListItem
            {
                public HardwareFuzzyMatch Match { get; }
                public MatchListItem(HardwareFuzzyMatch match) { Match = match; }
                public override string ToString()
                {
                    if (Match == null) return "";
                    string reason = string.IsNullOrWhiteSpace(Match.Reason) ? "" : " - " + Match.Reason;
                    return $"{Match.Candidate} ({Match.Score}){reason}";
                }
            }

            private void BuildUi()
            {
                Text = "Select L2 Inverter Hardware";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new System.Drawing.Size(760, 430);

                var title = new Label
                {
                    Text = "Match fixed L2 inverter blocks to SQL hardware",
                    AutoSize = false,
                    Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 11.0f, System.Drawing.FontStyle.Bold),
                    Location = new System.Drawing.Point(14, 12),
                    Size = new System.Drawing.Size(720, 24)
                };
                Controls.Add(title);

                var subtitle = new Label
                {
                    Text = "Choose the actual inverter model for each detected block name before LEAF writes L2 metadata.",
                    AutoSize = false,
                    Location = new System.Drawing.Point(14, 38),
                    Size = new System.Drawing.Size(720, 18)
                };
                Controls.Add(subtitle);

                _blockList.Location = new System.Drawing.Point(14, 72);
                _blockList.Size = new System.Drawing.Size(320, 285);
                // Changing rows refreshes the editor, which is how each row's selection, matches
                // and status are shown.
                _blockList.SelectedIndexChanged += (s, e) => DisplaySelectedRow();
                Controls.Add(_blockList);

                _sourceLabel.Location = new System.Drawing.Point(350, 72);
                _sourceLabel.Size = new System.Drawing.Size(390, 36);
                _sourceLabel.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 9.0f, System.Drawing.FontStyle.Bold);
                Controls.Add(_sourceLabel);

                var invLabel = new Label
                {
                    Text = "Selected SQL inverter",
                    Location = new System.Drawing.Point(350, 120),
                    Size = new System.Drawing.Size(180, 18)
                };
                Controls.Add(invLabel);

                _inverterCombo.Location = new System.Drawing.Point(350, 141);
                _inverterCombo.Size = new System.Drawing.Size(390, 21);
                // DropDown allows text that is not in the list, so the OK handler has to validate
                // typed names against the catalog.
                _inverterCombo.DropDownStyle = ComboBoxStyle.DropDown;
                _inverterCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                _inverterCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
                _inverterCombo.Items.AddRange(_allInverterNames.Cast<object>().ToArray());
                // Saving both on selection change and on leave captures picks from the list as
                // well as typed text once focus moves away.
                _inverterCombo.SelectedIndexChanged += (s, e) => SaveCurrentSelection();
                _inverterCombo.Leave += (s, e) => SaveCurrentSelection();
                Controls.Add(_inverterCombo);

                var matchLabel = new Label
                {
                    Text = "Fuzzy matches from block name",
                    Location = new System.Drawing.Point(350, 178),
                    Size = new System.Drawing.Size(220, 18)
                };
                Controls.Add(matchLabel);

                _matchList.Location = new System.Drawing.Point(350, 199);
                _matchList.Size = new System.Drawing.Size(390, 118);
                _matchList.DoubleClick += (s, e) => UseSelectedMatch();
                Controls.Add(_matchList);

                var useMatchButton = new Button
                {
                    Text = "Use Match",
                    Location = new System.Drawing.Point(350, 326),
                    Size = new System.Drawing.Size(90, 26)
                };
                useMatchButton.Click += (s, e) => UseSelectedMatch();
                Controls.Add(useMatchButton);

                _statusLabel.Location = new System.Drawing.Point(350, 358);
                _statusLabel.Size = new System.Drawing.Size(390, 30);
                _statusLabel.ForeColor = System.Drawing.Color.DimGray;
                Controls.Add(_statusLabel);

                var okButton = new Button
                {
                    Text = "Adopt",
                    DialogResult = DialogResult.OK,
                    Location = new System.Drawing.Point(584, 392),
                    Size = new System.Drawing.Size(75, 26)
                };
                // The current row is saved first so text typed but not yet committed is included.
                // Setting DialogResult to None cancels the close when validation fails.
                okButton.Click += (s, e) =>
                {
                    SaveCurrentSelection();
                    if (!ValidateSelections())
                        DialogResult = DialogResult.None;
                };
                Controls.Add(okButton);

                var cancelButton = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location = new System.Drawing.Point(665, 392),
                    Size = new System.Drawing.Size(75, 26)
                };
                Controls.Add(cancelButton);

                AcceptButton = okButton;
                CancelButton = cancelButton;
            }

            private void LoadRows()
            {
                _blockList.Items.Clear();
                foreach (var row in _rows) _blockList.Items.Add(row);
                // Selecting the first row raises SelectedIndexChanged, which fills the right-hand
                // editor for it.
                if (_blockList.Items.Count > 0) _blockList.SelectedIndex = 0;
            }

            private HardwareSelectionRow CurrentRow => _blockList.SelectedItem as HardwareSelectionRow;

            private void DisplaySelectedRow()
            {
                var row = CurrentRow;
                if (row == null) return;
                _sourceLabel.Text = $"{row.SourceBlockName}\r\n{row.Count} block reference(s)";
                _inverterCombo.Text = row.SelectedInverterName ?? "";
                _matchList.Items.Clear();
                if (row.Matches != null)
                {
                    foreach (var match in row.Matches)
                        _matchList.Items.Add(new MatchListItem(match));
                }
                _statusLabel.Text = row.Matches != null && row.Matches.Count > 0
                    ? "Double-click a match or type/search the SQL inverter list."
                    : "No confident fuzzy match. Type/search the SQL inverter list.";
            }

            /// <summary>
            /// Writes the combo text into the current row. The score is taken from the fuzzy match
            /// with the same name, ignoring case, and defaults to 100 for a manual choice. For
            /// example, picking a listed match scored 72 stores 72, while typing an unlisted model
            /// stores 100.
            /// </summary>
            private void SaveCurrentSelection()
            {
                var row = CurrentRow;
                if (row == null) return;
                row.SelectedInverterName = (_inverterCombo.Text ?? "").Trim();
                var selectedMatch = row.Matches?.FirstOrDefault(m =>
                    string.Equals(m.Candidate, row.SelectedInverterName, StringComparison.OrdinalIgnoreCase));
                row.SelectedMatchScore = selectedMatch?.Score ?? 100;
                int index = _blockList.SelectedIndex;
                // Reassigning the item makes the ListBox redraw the row through ToString, so the
                // arrow target updates.
                if (index >= 0) _blockList.Items[index] = row;
            }

            /// <summary>
            /// Copies the highlighted match into the combo and saves it, the same as typing that
            /// name.
            /// </summary>
            private void UseSelectedMatch()
            {
                var item = _matchList.SelectedItem as MatchListItem;
                if (item == null) return;
                _inverterCombo.Text = item.Match.Candidate;
                SaveCurrentSelection();
            }

            /// <summary>
            /// Checks every row, not only the visible one, and stops at the first row that is blank
            /// or has no AC rating, after showing a warning.
            /// </summary>
            private bool ValidateSelections()
            {
                foreach (var row in _rows)
                {
                    if (string.IsNullOrWhiteSpace(row.SelectedInverterName))
                    {
                        MessageBox.Show(this, "Choose an inverter model for every detected block name.", "L2 Inverter Hardware", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    if (ResolveHardwareFromCatalogName(row.SourceBlockName, row.SelectedInverterName, row.SelectedMatchScore) == null)
                    {
                        MessageBox.Show(this, "Could not read AC specs for '" + row.SelectedInverterName + "'. Pick a model from the SQL inverter list.", "L2 Inverter Hardware", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Wraps a raw window handle so it can be passed as the owner to ShowDialog.
        /// </summary>
        private sealed class WindowHandle : IWin32Window
        {
            public WindowHandle(nint handle) { Handle = handle; }
            public nint Handle { get; }
        }

        /// <summary>
        /// The type key is parsed from the Number attribute first, and then overridden by the third
        /// extended-data value when that value is non-blank text. A second extended-data value of
        /// "L2", ignoring case, marks the block as already adopted.
        /// </summary>
        private static FixedL2InverterAdoptionCmd.Candidate ReadCandidate(Transaction tr, BlockReference br, string blockName)
        {
            var candidate = new FixedL2InverterAdoptionCmd.Candidate
            {
                Id = br.Id,
                BlockName = blockName,
                Position = br.Position,
                IsInverter = ReadCandidateIsInverter(tr, br)
            };

            string numberText = ReadNumberAttribute(tr, br);
            char typeKey;
            candidate.ExistingNumber = ParseDeviceNumber(numberText, out typeKey);
            if (typeKey != '\0') candidate.TypeKey = typeKey;

            ResultBuffer eed = br.GetXDataForApplication("LEAF");
            if (eed != null)
            {
                var vals = eed.AsArray();
                // The first extended-data value is the application name, so the L2 flag is read
                // from the second value.
                if (vals.Length >= 2 && vals[1].TypeCode == (short)DxfCode.ExtendedDataAsciiString
                    && string.Equals(vals[1].Value?.ToString(), "L2", StringComparison.OrdinalIgnoreCase))
                {
                    candidate.AlreadyL2 = true;
                }

                if (vals.Length >= 3 && vals[2].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                {
                    string typeText = vals[2].Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(typeText))
                        candidate.TypeKey = char.ToUpperInvariant(typeText[0]);
                }
            }
            return candidate;
        }

        /// <summary>
        /// Checks the "Label" and then the "LEAF_TYPE" attributes, and the first definite answer
        /// from IsInverterLabel decides. When neither gives one, the text entities in the block
        /// definition are tried. Blocks with no deciding label count as inverters.
        /// </summary>
        private static bool ReadCandidateIsInverter(Transaction tr, BlockReference br)
        {
            string[] labelTags = { "Label", "LEAF_TYPE" };
            foreach (string tag in labelTags)
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    var attRef = tr.GetObject(id, OpenMode.ForRead, false) as AttributeReference;
                    if (attRef == null) continue;
                    if (!string.Equals(attRef.Tag, tag, StringComparison.OrdinalIgnoreCase)) continue;
                    bool? value = FixedL2AdoptionNumbering.IsInverterLabel(attRef.TextString);
                    if (value.HasValue) return value.Value;
                }
            }

            ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
            if (btr != null)
            {
                foreach (ObjectId id in btr)
                {
                    var text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                    bool? value = FixedL2AdoptionNumbering.IsInverterLabel(text?.TextString);
                    if (value.HasValue) return value.Value;
                }
            }
            return true;
        }

        /// <summary>
        /// Dynamic references resolve to their defining block's name. Returns an empty string when
        /// the definition cannot be read, which the candidate check rejects.
        /// </summary>
        private static string GetEffectiveBlockName(Transaction tr, BlockReference br)
        {
            ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
            return btr?.Name ?? "";
        }

        /// <summary>
        /// Returns the text of the first "Number" attribute, ignoring case, or null when the
        /// reference has none.
        /// </summary>
        private static string ReadNumberAttribute(Transaction tr, BlockReference br)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                var attRef = tr.GetObject(id, OpenMode.ForRead, false) as AttributeReference;
                if (attRef == null) continue;
                if (string.Equals(attRef.Tag, "Number", StringComparison.OrdinalIgnoreCase))
                    return attRef.TextString;
            }
            return null;
        }

        /// <summary>
        /// Builds the number and the stamp from the uppercased type key. For example, 'b' with 7
        /// gives "B7" and "INV-B". Moving to the "Inverter" layer is best-effort. The stamp goes
        /// into the block definition's placeholder text when there is one, and otherwise into a
        /// hidden LEAF_TYPE attribute on this reference.
        /// </summary>
        private static void ApplyCreatedL2BlockIdentity(Transaction tr, BlockReference br, char typeKey, int number)
        {
            if (br == null) return;

            string prefix = char.ToUpperInvariant(typeKey).ToString();
            string numberText = prefix + number.ToString(CultureInfo.InvariantCulture);
            string stamp = "INV-" + prefix;

            try
            {
                ObjectId inverterLayerId = GetLayer(br.Database, "Inverter", 1);
                if (inverterLayerId != ObjectId.Null)
                    br.LayerId = inverterLayerId;
            }
            catch { }

            UpsertNumberAttribute(tr, br, numberText);

            if (!TryUpdateBlockDefinitionStamp(tr, br, stamp))
                UpsertReferenceTypeAttribute(tr, br, stamp, visible: false);
        }

        /// <summary>
        /// Edits text in the shared block definition, so every reference of that block shows the
        /// new stamp. Because "INV-B" still counts as a placeholder, a later candidate with another
        /// type key overwrites it. Only the first placeholder found is changed.
        /// </summary>
        private static bool TryUpdateBlockDefinitionStamp(Transaction tr, BlockReference br, string stampText)
        {
            ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
            if (btr == null) return false;

            foreach (ObjectId objId in btr)
            {
                var text = tr.GetObject(objId, OpenMode.ForRead, false) as DBText;
                if (text == null) continue;
                if (!IsGeneratedEquipmentStampPlaceholder(text.TextString)) continue;

                if (!text.IsWriteEnabled)
                    text.UpgradeOpen();
                text.TextString = stampText;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts "INV" or "CB" exactly, or a five-character INV-/CB- form whose last character is
        /// a letter. For example, "INV-B" matches, while "INV-1" and "INV-12" do not.
        /// </summary>
        private static bool IsGeneratedEquipmentStampPlaceholder(string text)
        {
            string value = (text ?? "").Trim();
            if (value.Length == 0) return false;
            if (string.Equals(value, "INV", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "CB", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (value.Length == 5
                && (value.StartsWith("INV-", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("CB-", StringComparison.OrdinalIgnoreCase))
                && char.IsLetter(value[4]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An existing LEAF_TYPE attribute is rewritten and its visibility set. Otherwise a new
        /// middle-centered attribute is added above the block and registered with the transaction.
        /// </summary>
        private static void UpsertReferenceTypeAttribute(Transaction tr, BlockReference br, string stampText, bool visible)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                var attRef = tr.GetObject(id, OpenMode.ForWrite, false) as AttributeReference;
                if (attRef == null) continue;
                if (!string.Equals(attRef.Tag, "LEAF_TYPE", StringComparison.OrdinalIgnoreCase)) continue;
                attRef.TextString = stampText;
                attRef.Invisible = !visible;
                return;
            }

            var newTypeRef = new AttributeReference();
            newTypeRef.SetDatabaseDefaults();
            newTypeRef.Tag = "LEAF_TYPE";
            newTypeRef.TextString = stampText;
            newTypeRef.Height = EstimateIdentityTextHeight(br);
            newTypeRef.Position = EstimateIdentityTextPosition(br, newTypeRef.Height);
            newTypeRef.Invisible = !visible;
            newTypeRef.Justify = AttachmentPoint.MiddleCenter;
            newTypeRef.AlignmentPoint = newTypeRef.Position;
            br.AttributeCollection.AppendAttribute(newTypeRef);
            tr.AddNewlyCreatedDBObject(newTypeRef, true);
        }

        /// <summary>
        /// Uses the larger block extent divided by 12, clamped to 2.5–25. For example, a block 120
        /// units wide gives 10, and one 600 wide is capped at 25. Zero extents or an exception fall
        /// back to 2.5.
        /// </summary>
        private static double EstimateIdentityTextHeight(BlockReference br)
        {
            try
            {
                var extents = br.GeometricExtents;
                double width = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
                double height = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                double span = Math.Max(width, height);
                double guess = span / 12.0;
                if (guess > 0) return Math.Max(2.5, Math.Min(25.0, guess));
            }
            catch { }
            return 2.5;
        }

        /// <summary>
        /// Centered horizontally and placed 1.5 text heights above the top of the extents. For
        /// example, a top of 100 with height 10 gives y = 115. Z follows the insertion point, and
        /// any exception falls back to the insertion point.
        /// </summary>
        private static Point3d EstimateIdentityTextPosition(BlockReference br, double textHeight)
        {
            try
            {
                var extents = br.GeometricExtents;
                double x = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
                // Sit fully OUTSIDE the block extents so the label doesn't read
                // as inside the box.
                double top = extents.MaxPoint.Y;
                return new Point3d(x, top + (textHeight * 1.5), br.Position.Z);
            }
            catch { }
            return br.Position;
        }

        /// <summary>
        /// An existing Number attribute is updated and made visible. Otherwise the definition's
        /// Number attribute definition is used as a template, transformed by the block transform so
        /// it sits where the definition places it. Without a template, the estimated height and
        /// position above the block are used.
        /// </summary>
        private static void UpsertNumberAttribute(Transaction tr, BlockReference br, string numberText)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                var attRef = tr.GetObject(id, OpenMode.ForWrite, false) as AttributeReference;
                if (attRef == null) continue;
                if (string.Equals(attRef.Tag, "Number", StringComparison.OrdinalIgnoreCase))
                {
                    attRef.TextString = numberText;
                    attRef.Invisible = false;
                    return;
                }
            }

            ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
            AttributeDefinition template = null;
            foreach (ObjectId defId in btr)
            {
                var def = tr.GetObject(defId, OpenMode.ForRead, false) as AttributeDefinition;
                if (def == null) continue;
                if (string.Equals(def.Tag, "Number", StringComparison.OrdinalIgnoreCase))
                {
                    template = def;
                    break;
                }
            }

            var newRef = new AttributeReference();
            newRef.SetDatabaseDefaults();
            if (template != null)
            {
                newRef.SetAttributeFromBlock(template, br.BlockTransform);
            }
            else
            {
                newRef.Tag = "Number";
                newRef.Height = EstimateIdentityTextHeight(br);
                newRef.Position = EstimateIdentityTextPosition(br, newRef.Height);
                newRef.Justify = AttachmentPoint.MiddleCenter;
                newRef.AlignmentPoint = newRef.Position;
            }
            newRef.TextString = numberText;
            newRef.Invisible = false;
            br.AttributeCollection.AppendAttribute(newRef);
            tr.AddNewlyCreatedDBObject(newRef, true);
        }

        /// <summary>
        /// Values from 1000 kW up are shown in MW with two decimals, and smaller values as whole
        /// kW. For example, 2500 gives "2.50 MWac" and 750.4 gives "750 kWac".
        /// </summary>
        private static string FormatAc(double acKw)
        {
            return acKw >= 1000.0
                ? (acKw / 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " MWac"
                : acKw.ToString("F0", CultureInfo.InvariantCulture) + " kWac";
        }
    }
}
