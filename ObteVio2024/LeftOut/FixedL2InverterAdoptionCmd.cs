/*
 * Finds central inverter block references in model space, lets the user match each distinct block
 * name to an inverter model from the SQL hardware list, and then stamps those references as fixed
 * L2 inverters. Run calls AdoptFixedL2Blocks and turns its FixedL2AdoptionResult counters into a
 * command outcome. PreviewFixedL2Candidates repeats the same name, layer-profile and hardware
 * checks without writing anything. Adoption runs under a document lock in one transaction in this
 * order: scan and filter, plan numbers, sort by position, confirm hardware in a modal dialog, then
 * renumber, relabel, write metadata and register each reference. Hardware is first resolved from
 * the block name, then from configured inverter settings, and the dialog's final choices replace
 * both. The selected model and its MPPT layout are saved to user settings when every block name
 * ends up with the same choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Command wrapper around the adoption. Run reports the result, and AdoptFixedL2Blocks does the
    /// drawing work through the document, database, writer and drawing-property members that this
    /// class inherits.
    /// </summary>
    public class FixedL2InverterAdoptionCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns a failed outcome naming BRANCHOPTIONS when no candidates were found. Returns a
        /// failed outcome when the hardware dialog was cancelled or a choice could not be resolved.
        /// Otherwise it returns a successful outcome that points at LEAFCOMBINERAUTO. Any exception
        /// is written to the command line and to telemetry, and becomes a failed outcome that
        /// carries the full exception text.
        /// </summary>
        public CommandOutcome Run()
        {
            var outcome = CommandOutcome.Start("LEAFADOPTL2INVERTERS");
            try
            {
                var result = AdoptFixedL2Blocks();
                // The empty check runs before the cancel check. Cancelled is only set after at
                // least one candidate was found, so the two cases never overlap.
                if (result.CandidateBlocks <= 0)
                {
                    return outcome.Fail(
                        "0 fixed L2 inverter block(s) adopted.",
                        "No central inverter block references were found. Configure the inverter block in Branch Options or use block names containing inverter/central inverter.",
                        "BRANCHOPTIONS")
                        .AddCount("scanned_blocks", result.ScannedBlocks)
                        .AddCount("candidate_blocks", 0)
                        .AddCount("l2_inverters", result.RegisteredL2Blocks);
                }

                if (result.Cancelled)
                {
                    return outcome.Fail(
                        "Fixed L2 inverter adoption was cancelled.",
                        "No L2 inverter metadata was written. Re-run LEAFADOPTL2INVERTERS and choose the correct SQL hardware row for the detected block(s).",
                        "LEAFADOPTL2INVERTERS")
                        .AddCount("scanned_blocks", result.ScannedBlocks)
                        .AddCount("candidate_blocks", result.CandidateBlocks)
                        .AddCount("adopted_blocks", 0)
                        .AddCount("l2_inverters", result.RegisteredL2Blocks);
                }

                // Names are sorted so the message reads the same on every run with the same
                // drawing.
                var names = result.MatchedBlockNames.Count > 0
                    ? string.Join(", ", result.MatchedBlockNames.OrderBy(n => n))
                    : "n/a";
                // The AC note is left out when no recognized hardware added any power.
                var acNote = result.TotalAcKw > 0
                    ? " Total recognized L2 AC: " + FormatAc(result.TotalAcKw) + "."
                    : "";
                // Models are listed by descending count, with ties broken by name ignoring case.
                // For example, counts {X:2, Y:5} give "Hardware: 5 Y, 2 X.".
                var hardwareNote = result.HardwareModelCounts.Count > 0
                    ? " Hardware: " + string.Join(", ", result.HardwareModelCounts
                        .OrderByDescending(kv => kv.Value)
                        .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Value + " " + kv.Key)) + "."
                    : "";
                // Warns only when some adopted reference ended up without both a model name and a
                // positive AC rating.
                var unresolvedNote = result.UnrecognizedHardwareBlocks > 0
                    ? $" {result.UnrecognizedHardwareBlocks} adopted block(s) did not expose a hardware model; confirm L2 inverter selection before Yield export."
                    : "";
                // The detail joins the notes in a fixed order, and empty notes add nothing.
                outcome.Succeed(
                    $"Adopted {result.AdoptedBlocks} fixed L2 inverter block(s).",
                    "Matched block name(s): " + names + "." + hardwareNote + acNote + unresolvedNote +
                    " These blocks are now registered as L2 central inverters for LEAFCOMBINERAUTO.");
                // total_ac_kw is rounded to a whole number for the integer counter, so 1249.6 kW
                // is reported as 1250.
                outcome.AddCount("scanned_blocks", result.ScannedBlocks)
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
                outcome.SuggestedNextCommand = "LEAFCOMBINERAUTO";
                return outcome;
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nLEAFADOPTL2INVERTERS failed: " + ex.Message);
                Telemetry.TrackException(ex, "FixedL2InverterAdoptionCmd.Run");
                // The full exception text, stack included, becomes the outcome detail.
                return outcome.Fail("Fixed L2 inverter adoption failed: " + ex.Message, ex.ToString(), "LEAFADOPTL2INVERTERS");
            }
        }

        /// <summary>
        /// Returns the counters that Run reports. Cancelled is set and nothing is written to the
        /// drawing when the dialog is dismissed or a chosen model has no usable AC rating. All
        /// drawing changes happen in one transaction that is committed only after every candidate
        /// has been processed. An exception before that commit disposes the transaction without
        /// committing it, which rolls back its changes.
        /// </summary>
        public FixedL2AdoptionResult AdoptFixedL2Blocks()
        {
            var result = new FixedL2AdoptionResult();
            var settings = Properties.Settings.Default;
            // Adoption switches L2 collectors on in user settings and saves right away, even if no
            // candidates turn up later.
            if (!settings.UseL2Collectors)
            {
                settings.UseL2Collectors = true;
                settings.Save();
            }

            // The inverter set adds the drawing's configured inverter block to the names from
            // settings. The combiner set excludes names before any inverter test runs.
            var configuredInverterNames = GetConfiguredCentralInverterNames();
            var configuredCombinerNames = GetConfiguredCombinerNames();
            var candidates = new List<Candidate>();

            // The lock covers the scan, the modal hardware dialog and all writes, so the document
            // stays locked while the dialog is open.
            using (mDoc.LockDocument())
            {
                RegisterApp(mDb);
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Only top-level model space entities are scanned. References in layouts or
                    // nested inside other blocks never become candidates.
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId id in ms)
                    {
                        // Only block references count toward ScannedBlocks.
                        if (tr.GetObject(id, OpenMode.ForRead, false) is not BlockReference br)
                            continue;

                        result.ScannedBlocks++;
                        // Dynamic block instances are named by their base definition, so anonymous
                        // per-instance names still match configured names.
                        var blockName = GetEffectiveBlockName(tr, br);
                        if (!IsCentralInverterCandidate(blockName, configuredInverterNames, configuredCombinerNames))
                            continue;

                        // Name-based resolution wins. The configured settings are the fallback,
                        // and they carry a match score of 60, so they are later counted as
                        // configured fallbacks.
                        var hardware = ResolveCandidateHardware(blockName)
                                       ?? ResolveConfiguredL2Hardware(blockName);

                        // References on a layer owned by another, inactive design profile are
                        // dropped here, after hardware resolution. They count neither as
                        // candidates nor as matched names.
                        if (ShouldSkipForActiveProfile(mDb, br.Layer))
                            continue;

                        var candidate = ReadCandidate(tr, br, blockName);
                        candidate.Hardware = hardware;
                        candidates.Add(candidate);
                        // Matched names are recorded only for candidates that are kept.
                        result.MatchedBlockNames.Add(blockName);
                    }

                    // CandidateBlocks counts references after the profile filter, not every name
                    // match.
                    result.CandidateBlocks = candidates.Count;
                    if (candidates.Count == 0)
                    {
                        // Only read opens have happened so far, so committing here just ends the
                        // transaction.
                        tr.Commit();
                        return result;
                    }

                    // The plan is only used below to test whether it contains an id. The numbers
                    // themselves are handed out in the sorted order that follows.
                    var planned = FixedL2AdoptionNumbering.Plan(candidates.Select(c => (c.Id, c.IsInverter, c.ExistingNumber)));
                    // Sorting by X, then Y, then name fixes the order in which planned references
                    // receive numbers. For example, blocks at X=10 and X=50 get the lower and the
                    // higher free number respectively.
                    candidates = candidates
                        .OrderBy(c => c.Position.X)
                        .ThenBy(c => c.Position.Y)
                        .ThenBy(c => c.BlockName, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // The dialog step may replace every candidate's Hardware. On cancel, or when a
                    // choice cannot be resolved, no drawing object is written and Cancelled is
                    // reported.
                    if (!ConfirmCandidateHardwareSelections(candidates))
                    {
                        result.Cancelled = true;
                        tr.Commit();
                        return result;
                    }

                    // Existing numbers are reserved before anything is assigned, so a planned
                    // reference never reuses a number that a later reference in the order already
                    // carries. Duplicate existing numbers are reserved only once.
                    var used = new HashSet<int>();
                    foreach (var c in candidates)
                    {
                        if (c.ExistingNumber > 0 && !used.Contains(c.ExistingNumber))
                            used.Add(c.ExistingNumber);
                    }

                    // nextNumber only moves forward, so assigned numbers rise with the sort order.
                    // For example, with 2 and 3 already in use, three planned references get 1, 4
                    // and 5.
                    var nextNumber = 1;
                    foreach (var c in candidates)
                    {
                        // A reference that can no longer be opened as a BlockReference is skipped,
                        // and no counter changes for it.
                        if (tr.GetObject(c.Id, OpenMode.ForWrite, false) is not BlockReference br)
                            continue;

                        // References outside the plan keep the number parsed from their Number
                        // attribute.
                        var effectiveNumber = c.ExistingNumber;
                        if (planned.Contains(c.Id))
                        {
                            while (used.Contains(nextNumber))
                                nextNumber++;
                            effectiveNumber = nextNumber;
                            used.Add(effectiveNumber);
                            result.NumberedBlocks++;
                        }

                        // Identity is applied to every candidate, renumbered or not: layer, Number
                        // text and type stamp.
                        ApplyCreatedL2BlockIdentity(tr, br, c.TypeKey, effectiveNumber);
                        result.NormalizedIdentityBlocks++;

                        FixedL2InverterMetadata.Write(br, true, c.TypeKey, c.BlockName, c.Hardware);
                        // When the global document event handler is null, registration is skipped
                        // and the metadata is still written.
                        App.gDocumentEventHandler?.AddInverter(tr, br.Id);

                        if (c.AlreadyL2)
                            result.AlreadyL2Blocks++;
                        // A reference counts as recognized only when it has a model name and a
                        // positive AC rating. Its AC is then added to the total and its model is
                        // tallied.
                        if (c.Hardware != null && !string.IsNullOrWhiteSpace(c.Hardware.ModelName) && c.Hardware.AcKw > 0)
                        {
                            result.RecognizedHardwareBlocks++;
                            result.TotalAcKw += c.Hardware.AcKw;
                            if (!result.HardwareModelCounts.ContainsKey(c.Hardware.ModelName))
                                result.HardwareModelCounts[c.Hardware.ModelName] = 0;
                            result.HardwareModelCounts[c.Hardware.ModelName]++;
                            // Scores from 1 to 79 count as configured fallbacks. The
                            // configured-settings path uses 60, while a typed or list-picked name
                            // that matches no fuzzy entry gets 100 and is not counted.
                            if (c.Hardware.MatchScore > 0 && c.Hardware.MatchScore < 80)
                                result.ConfiguredHardwareFallbackBlocks++;
                        }
                        else
                        {
                            result.UnrecognizedHardwareBlocks++;
                        }
                        result.AdoptedBlocks++;
                    }

                    // This is the single commit point for all identity, metadata and registration
                    // writes.
                    tr.Commit();
                }
            }

            try
            {
                // This runs after the commit, so the handler works against the committed drawing.
                // Any exception is ignored so that a finished adoption is still reported.
                App.gDocumentEventHandler?.GetAllInverters(mDoc);
            }
            catch
            {
                // ignored
            }

            // RegisteredL2Blocks reports the size of the global L2 collector list, and 0 when that
            // list is null.
            result.RegisteredL2Blocks = App.gL2CollectorList?.Count ?? 0;
            return result;
        }

        /// <summary>
        /// Dry-run preview of adoptable fixed L2 inverter blocks.
        /// </summary>
        public static FixedL2AdoptionResult PreviewFixedL2Candidates(Database db)
        {
            // The preview mirrors the adoption scan but opens nothing for write, shows no dialog
            // and changes no settings.
            var result = new FixedL2AdoptionResult();
            if (db == null)
                return result;

            // Being static, the preview cannot read the drawing properties. A name configured only
            // there is not treated as an exact inverter name here, although the classifier may
            // still match it.
            var configuredInverterNames = GetConfiguredCentralInverterNamesForPreview();
            var configuredCombinerNames = GetConfiguredCombinerNamesForPreview();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not BlockReference br)
                        continue;

                    result.ScannedBlocks++;
                    var blockName = GetEffectiveBlockName(tr, br);
                    if (!IsCentralInverterCandidate(blockName, configuredInverterNames, configuredCombinerNames))
                        continue;

                    var hardware = ResolveCandidateHardware(blockName)
                                   ?? ResolveConfiguredL2Hardware(blockName);

                    if (ShouldSkipForActiveProfile(db, br.Layer))
                        continue;

                    var candidate = ReadCandidate(tr, br, blockName);
                    result.CandidateBlocks++;
                    result.MatchedBlockNames.Add(blockName);
                    // Unlike adoption, the preview counts already-L2 references as registered. It
                    // counts NumberedBlocks as references that already carry a number, not as ones
                    // that would be renumbered.
                    if (candidate.AlreadyL2)
                    {
                        result.AlreadyL2Blocks++;
                        result.RegisteredL2Blocks++;
                    }
                    if (candidate.ExistingNumber > 0)
                        result.NumberedBlocks++;

                    // Hardware here is the pre-dialog resolution. The recognized and fallback
                    // counts can therefore differ from what adoption reports after the user's
                    // choices.
                    if (hardware != null && !string.IsNullOrWhiteSpace(hardware.ModelName) && hardware.AcKw > 0)
                    {
                        result.RecognizedHardwareBlocks++;
                        result.TotalAcKw += hardware.AcKw;
                        if (!result.HardwareModelCounts.ContainsKey(hardware.ModelName))
                            result.HardwareModelCounts[hardware.ModelName] = 0;
                        result.HardwareModelCounts[hardware.ModelName]++;
                        if (hardware.MatchScore > 0 && hardware.MatchScore < 80)
                            result.ConfiguredHardwareFallbackBlocks++;
                    }
                    else
                    {
                        result.UnrecognizedHardwareBlocks++;
                    }
                }

                // Nothing was opened for write, so committing only ends the transaction.
                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Extends the settings-based names with the drawing's InverterBlock property. If reading
        /// that property throws, only the settings names are used.
        /// </summary>
        private HashSet<string> GetConfiguredCentralInverterNames()
        {
            var names = GetConfiguredCentralInverterNamesForPreview();

            try
            {
                AddName(names, mDrawingProperties?.Default?.InverterBlock);
            }
            catch
            {
                // ignored
            }

            return names;
        }

        private HashSet<string> GetConfiguredCombinerNames()
        {
            return GetConfiguredCombinerNamesForPreview();
        }

        /// <summary>
        /// Always contains "INVERTER", plus the InverterBlock setting when it is not blank. Entries
        /// are compared ignoring case.
        /// </summary>
        private static HashSet<string> GetConfiguredCentralInverterNamesForPreview()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddName(names, "INVERTER");
            AddName(names, Properties.Settings.Default.InverterBlock);
            return names;
        }

        /// <summary>
        /// The CombinerBlock setting and "COMBINER" form the exact-name exclusion list used by
        /// IsCentralInverterCandidate.
        /// </summary>
        private static HashSet<string> GetConfiguredCombinerNamesForPreview()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddName(names, Properties.Settings.Default.CombinerBlock);
            AddName(names, "COMBINER");
            return names;
        }

        /// <summary>
        /// Blank names are ignored and the rest are trimmed, so " Inverter " and "INVERTER"
        /// collapse into one entry in the case-insensitive set.
        /// </summary>
        private static void AddName(HashSet<string> names, string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name.Trim());
            }
        }

        /// <summary>
        /// The checks run in a fixed order. Blank names fail, then exact combiner names fail. Names
        /// whose normalized form contains COMBINER, JBOX or JUNCTION fail, even when they are
        /// configured as inverter names. Exact configured inverter names then pass, and anything
        /// else goes to the name classifier. For example, "Main Junction Box" normalizes to
        /// "MAINJUNCTIONBOX" and is rejected before the inverter list is consulted.
        /// </summary>
        private static bool IsCentralInverterCandidate(string blockName, HashSet<string> centralNames, HashSet<string> excludedNames)
        {
            if (string.IsNullOrWhiteSpace(blockName))
                return false;

            // Trimming is needed because both name sets hold trimmed entries.
            var effectiveName = blockName.Trim();
            if (excludedNames.Contains(effectiveName))
                return false;

            var normalized = NormalizeName(effectiveName);
            if (normalized.Contains("COMBINER") || normalized.Contains("JBOX") || normalized.Contains("JUNCTION"))
                return false;

            if (centralNames.Contains(effectiveName))
                return true;

            return LooksLikeFixedL2BlockName(effectiveName);
        }

        /// <summary>
        /// Generic block-name test used for scans. Intentionally does not expose
        /// vendor-specific model names.
        /// </summary>
        internal static bool LooksLikeFixedL2BlockName(string blockName)
        {
            return FixedL2BlockNameClassifier.LooksLikeFixedL2BlockName(blockName);
        }

        /// <summary>
        /// Any exception from the metadata lookup is treated as no match, which lets the configured
        /// fallback take its turn.
        /// </summary>
        private static FixedL2InverterHardware ResolveCandidateHardware(string blockName)
        {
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
        /// Tries the configured names in priority order and returns the first one that resolves to
        /// a positive AC rating, always with score 60. An exception for one name just moves on to
        /// the next.
        /// </summary>
        private static FixedL2InverterHardware ResolveConfiguredL2Hardware(string sourceBlockName)
        {
            foreach (var configuredName in GetConfiguredL2HardwareNames())
            {
                if (string.IsNullOrWhiteSpace(configuredName))
                    continue;

                try
                {
                    var hardware = ResolveHardwareFromCatalogName(sourceBlockName, configuredName, 60);
                    if (hardware != null)
                        return hardware;
                }
                catch
                {
                    // ignored
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false when the user cancels or when any row's final choice fails to resolve, and
        /// in both cases no candidate is written. On success, every candidate whose name matches a
        /// row, ignoring case, takes that row's hardware. This replaces the earlier automatic
        /// resolution.
        /// </summary>
        private bool ConfirmCandidateHardwareSelections(List<Candidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return true;

            var rows = BuildHardwareSelectionRows(candidates);
            if (rows.Count == 0)
                return true;

            using (var dlg = new FixedL2HardwareSelectionDialog(rows))
            {
                // Without a readable AutoCAD main window handle, the dialog is shown without an
                // owner.
                var result = TryGetAutoCadWindow() is { } owner
                    ? dlg.ShowDialog(owner)
                    : dlg.ShowDialog();
                // Any result other than OK counts as cancelled, including closing the window.
                if (result != System.Windows.Forms.DialogResult.OK)
                    return false;
            }

            // The dialog has already validated these choices. They are resolved again here to
            // build the hardware objects that get assigned.
            foreach (var row in rows)
            {
                var hardware = ResolveHardwareFromCatalogName(row.SourceBlockName, row.SelectedInverterName, row.SelectedMatchScore);
                if (hardware == null)
                    return false;

                // The name comparison ignores case, matching how the rows were grouped.
                foreach (var candidate in candidates.Where(c => string.Equals(c.BlockName, row.SourceBlockName, StringComparison.OrdinalIgnoreCase)))
                    candidate.Hardware = hardware;
            }

            // Settings are saved only after every row has resolved, and before any drawing write.
            PersistSelectedL2Hardware(rows);

            return true;
        }

        /// <summary>
        /// Builds one row per distinct block name, ignoring case, in name order. The preselected
        /// model comes from the first candidate in the group that already has hardware with a model
        /// name. Failing that, it comes from the first fuzzy match, and then from the first
        /// configured L2 name with score 60. If none of these apply, the row starts blank and the
        /// dialog requires a choice.
        /// </summary>
        private static List<HardwareSelectionRow> BuildHardwareSelectionRows(List<Candidate> candidates)
        {
            var rows = new List<HardwareSelectionRow>();
            foreach (var group in candidates.GroupBy(c => c.BlockName ?? "", StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var sourceName = group.Key;
                List<HardwareFuzzyMatch> matches;
                try
                {
                    // A failing fuzzy lookup leaves the row with no suggestions instead of
                    // stopping the command.
                    matches = DBUtils.FindInverterNamesFuzzy(sourceName, 8);
                }
                catch
                {
                    matches = new List<HardwareFuzzyMatch>();
                }

                // The template's score carries over, so a name-based match keeps its own score and
                // a configured fallback keeps 60.
                var template = group.Select(c => c.Hardware).FirstOrDefault(h => h != null && !string.IsNullOrWhiteSpace(h.ModelName));
                var configuredFallback = FirstConfiguredL2HardwareName();
                var selectedName = template?.ModelName;
                var selectedScore = template?.MatchScore ?? 0;
                if (string.IsNullOrWhiteSpace(selectedName) && matches.Count > 0)
                {
                    selectedName = matches[0].Candidate;
                    selectedScore = matches[0].Score;
                }
                if (string.IsNullOrWhiteSpace(selectedName) && !string.IsNullOrWhiteSpace(configuredFallback))
                {
                    selectedName = configuredFallback;
                    selectedScore = 60;
                }

                // Count shows how many references share this name. A missing selection is stored
                // as an empty string rather than null.
                rows.Add(new HardwareSelectionRow
                {
                    SourceBlockName = sourceName,
                    Count = group.Count(),
                    Matches = matches,
                    SelectedInverterName = selectedName ?? "",
                    SelectedMatchScore = selectedScore,
                });
            }

            return rows;
        }

        /// <summary>
        /// Uses the same priority as ResolveConfiguredL2Hardware, but returns the first non-blank
        /// name, trimmed, without checking that it resolves. Returns an empty string when none is
        /// set.
        /// </summary>
        private static string FirstConfiguredL2HardwareName()
        {
            foreach (var configuredName in GetConfiguredL2HardwareNames())
            {
                if (!string.IsNullOrWhiteSpace(configuredName))
                    return configuredName.Trim();
            }

            return "";
        }

        /// <summary>
        /// Looks the model up in the detailed inverter database first, and uses its model name and
        /// maximum AC power when that power is positive. Otherwise it tries the inverter catalog,
        /// taking its display name and rated kVA. Returns null when neither source gives a positive
        /// rating, and this is what makes a dialog choice invalid. The result always has IsFixedL2
        /// set and keeps the caller's score unchanged.
        /// </summary>
        private static FixedL2InverterHardware ResolveHardwareFromCatalogName(string sourceBlockName, string inverterName, int matchScore)
        {
            if (string.IsNullOrWhiteSpace(inverterName))
                return null;

            var modelName = inverterName.Trim();
            double acKw = 0;

            try
            {
                var detailed = InverterTypeConfigFactory.FromDatabase('A', modelName);
                if (detailed != null && detailed.MaxAcPowerKw > 0)
                {
                    modelName = detailed.ModelName;
                    acKw = detailed.MaxAcPowerKw;
                }
            }
            catch
            {
                // ignored - fall back to catalog.
            }

            // The catalog is searched with the trimmed input name, because modelName is only
            // replaced when the database lookup succeeded.
            if (acKw <= 0)
            {
                try
                {
                    var spec = InverterCatalog.FindByName(modelName);
                    if (spec != null && spec.RatedAcKva > 0)
                    {
                        modelName = spec.DisplayName;
                        // The rated kVA is used directly as the AC figure, with no conversion.
                        acKw = spec.RatedAcKva;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            if (acKw <= 0)
                return null;

            return new FixedL2InverterHardware
            {
                IsFixedL2 = true,
                SourceBlockName = sourceBlockName,
                ModelName = modelName,
                AcKw = acKw,
                MatchScore = matchScore,
            };
        }

        /// <summary>
        /// Writes settings only when all rows chose the same model, ignoring case and blanks; two
        /// different models leave settings untouched. It then stores the MPPT tracker count and the
        /// strings per tracker. Database values are preferred unless the catalog describes more
        /// total inputs.
        /// </summary>
        private static void PersistSelectedL2Hardware(List<HardwareSelectionRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return;

            var selectedNames = rows
                .Select(r => r.SelectedInverterName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selectedNames.Count != 1)
                return;

            var selectedName = selectedNames[0].Trim();
            try
            {
                Properties.Settings.Default.L2InverterSelection = selectedName;

                var info = InverterTypeConfigFactory.FromDatabase('A', selectedName);
                var spec = InverterCatalog.FindByName(selectedName);
                // Total inputs are trackers times strings per tracker, or 0 when either factor is
                // missing. For example, 6 trackers with 2 strings each give 12.
                var catalogInputs = spec?.MaxMpptInputs > 0 && spec.StringsPerMpptInput > 0
                    ? spec.MaxMpptInputs * spec.StringsPerMpptInput
                    : 0;
                var currentInfoInputs = info?.NumMpptTrackers > 0 && info.DcInputsPerMppt > 0
                    ? info.NumMpptTrackers * info.DcInputsPerMppt
                    : 0;
                var infoLooksUsable = info != null
                    && info.NumMpptTrackers > 0
                    && info.DcInputsPerMppt > 0
                    && currentInfoInputs >= catalogInputs;

                // Each database field is written on its own when it is positive and the database
                // total is at least the catalog total. With a catalog total of 12 and database
                // values 4×3 = 12, the database wins the tie.
                if (info != null && info.NumMpptTrackers > 0 && currentInfoInputs >= catalogInputs)
                    Properties.Settings.Default.L2NumMppt = info.NumMpptTrackers;
                if (info != null && info.DcInputsPerMppt > 0 && currentInfoInputs >= catalogInputs)
                    Properties.Settings.Default.L2StringsPerMppt = info.DcInputsPerMppt;

                // The catalog overrides only when its total is strictly larger. For example,
                // catalog 6×2 = 12 against database 4×2 = 8 writes 6 and 2. With database values
                // of 4 trackers and 0 inputs per tracker and an empty catalog, only L2NumMppt is
                // written.
                if ((!infoLooksUsable || currentInfoInputs < catalogInputs)
                    && spec != null
                    && spec.MaxMpptInputs > 0
                    && spec.StringsPerMpptInput > 0
                    && catalogInputs > currentInfoInputs)
                {
                    Properties.Settings.Default.L2NumMppt = spec.MaxMpptInputs;
                    Properties.Settings.Default.L2StringsPerMppt = spec.StringsPerMpptInput;
                }

                // Settings are saved once here. An exception earlier in the block skips this save.
                Properties.Settings.Default.Save();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Wraps the AutoCAD main window handle so it can own the dialog. Returns null when the
        /// handle is zero or cannot be read.
        /// </summary>
        private static System.Windows.Forms.IWin32Window TryGetAutoCadWindow()
        {
            try
            {
                var handle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
                return handle == IntPtr.Zero ? null : new WindowHandle(handle);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Priority order is the L2 inverter setting, then the active frame preset's inverter type,
        /// then the general inverter setting. Each read is isolated, so one failure does not hide
        /// the others. Entries can be null or blank, and callers skip those.
        /// </summary>
        private static IEnumerable<string> GetConfiguredL2HardwareNames()
        {
            var names = new List<string>();

            try
            {
                names.Add(Properties.Settings.Default.L2InverterSelection);
            }
            catch
            {
                // ignored
            }

            try
            {
                names.Add(new FramePresetStore().GetActive()?.InverterTypeName);
            }
            catch
            {
                // ignored
            }

            try
            {
                names.Add(Properties.Settings.Default.InverterSelection);
            }
            catch
            {
                // ignored
            }

            return names;
        }

        /// <summary>
        /// One dialog row per distinct block name. The dialog edits SelectedInverterName and
        /// SelectedMatchScore in place, and the caller reads them after OK.
        /// </summary>
        private sealed class HardwareSelectionRow
        {
            public string SourceBlockName { get; set; }
            public int Count { get; set; }
            public List<HardwareFuzzyMatch> Matches { get; set; }
            public string SelectedInverterName { get; set; }
            public int SelectedMatchScore { get; set; }

            /// <summary>
            /// The block list box displays rows through this method, for example "INVERTER (3)
            /// -&gt;  choose hardware" before a model is picked.
            /// </summary>
            public override string ToString()
            {
                var source = string.IsNullOrWhiteSpace(SourceBlockName) ? "(unnamed block)" : SourceBlockName;
                var selected = string.IsNullOrWhiteSpace(SelectedInverterName) ? "choose hardware" : SelectedInverterName;
                return $"{source} ({Count})  ->  {selected}";
            }
        }

        /// <summary>
        /// Modal picker with three lists. The left list holds the rows, the editable combo holds
        /// the full inverter name list with autocomplete, and the lower list shows the selected
        /// row's fuzzy matches. Edits write straight into the row objects, and the Adopt button
        /// keeps the form open until every row resolves.
        /// </summary>
        private sealed class FixedL2HardwareSelectionDialog : System.Windows.Forms.Form
        {
            private readonly List<HardwareSelectionRow> _rows;
            private readonly List<string> _allInverterNames;
            private readonly System.Windows.Forms.ListBox _blockList = new();
            private readonly System.Windows.Forms.ComboBox _inverterCombo = new();
            private readonly System.Windows.Forms.ListBox _matchList = new();
            private readonly System.Windows.Forms.Label _sourceLabel = new();
            private readonly System.Windows.Forms.Label _statusLabel = new();

            public FixedL2HardwareSelectionDialog(List<HardwareSelectionRow> rows)
            {
                // A null row list becomes empty, and a failed name lookup leaves the combo
                // accepting free text only.
                _rows = rows ?? new List<HardwareSelectionRow>();
                try
                {
                    _allInverterNames = DBUtils.GetAllInverterNames();
                }
                catch
                {
                    _allInverterNames = new List<string>();
                }
                // The controls must exist before LoadRows selects the first row, because that
                // selection runs DisplaySelectedRow.
                BuildUi();
                LoadRows();
            }

            private void BuildUi()
            {
                Text = "Select L2 Inverter Hardware";
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new System.Drawing.Size(760, 430);

                var title = new System.Windows.Forms.Label
                {
                    Text = "Match fixed L2 inverter blocks to SQL hardware",
                    AutoSize = false,
                    Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 11f, System.Drawing.FontStyle.Bold),
                    Location = new System.Drawing.Point(14, 12),
                    Size = new System.Drawing.Size(720, 24),
                };
                Controls.Add(title);

                var subtitle = new System.Windows.Forms.Label
                {
                    Text = "Choose the actual inverter model for each detected block name before LEAF writes L2 metadata.",
                    AutoSize = false,
                    Location = new System.Drawing.Point(14, 38),
                    Size = new System.Drawing.Size(720, 18),
                };
                Controls.Add(subtitle);

                _blockList.Location = new System.Drawing.Point(14, 72);
                _blockList.Size = new System.Drawing.Size(320, 285);
                // Changing the selected row reloads the label, the combo text and the suggestions
                // from that row.
                _blockList.SelectedIndexChanged += (_, _) => DisplaySelectedRow();
                Controls.Add(_blockList);

                _sourceLabel.Location = new System.Drawing.Point(350, 72);
                _sourceLabel.Size = new System.Drawing.Size(390, 36);
                _sourceLabel.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 9f, System.Drawing.FontStyle.Bold);
                Controls.Add(_sourceLabel);

                var comboLabel = new System.Windows.Forms.Label
                {
                    Text = "Selected SQL inverter",
                    Location = new System.Drawing.Point(350, 120),
                    Size = new System.Drawing.Size(180, 18),
                };
                Controls.Add(comboLabel);

                _inverterCombo.Location = new System.Drawing.Point(350, 141);
                _inverterCombo.Size = new System.Drawing.Size(390, 21);
                // DropDown style allows names that are not in the list. Validation later rejects
                // any name without an AC rating.
                _inverterCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
                _inverterCombo.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
                _inverterCombo.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
                _inverterCombo.Items.AddRange(_allInverterNames.Cast<object>().ToArray());
                // Both picking from the list and leaving the combo after typing copy the text into
                // the current row.
                _inverterCombo.SelectedIndexChanged += (_, _) => SaveCurrentSelection();
                _inverterCombo.Leave += (_, _) => SaveCurrentSelection();
                Controls.Add(_inverterCombo);

                var matchesLabel = new System.Windows.Forms.Label
                {
                    Text = "Fuzzy matches from block name",
                    Location = new System.Drawing.Point(350, 178),
                    Size = new System.Drawing.Size(220, 18),
                };
                Controls.Add(matchesLabel);

                _matchList.Location = new System.Drawing.Point(350, 199);
                _matchList.Size = new System.Drawing.Size(390, 118);
                // Double-click and the Use Match button do the same thing.
                _matchList.DoubleClick += (_, _) => UseSelectedMatch();
                Controls.Add(_matchList);

                var useButton = new System.Windows.Forms.Button
                {
                    Text = "Use Match",
                    Location = new System.Drawing.Point(350, 326),
                    Size = new System.Drawing.Size(90, 26),
                };
                useButton.Click += (_, _) => UseSelectedMatch();
                Controls.Add(useButton);

                _statusLabel.Location = new System.Drawing.Point(350, 358);
                _statusLabel.Size = new System.Drawing.Size(390, 30);
                _statusLabel.ForeColor = System.Drawing.Color.DimGray;
                Controls.Add(_statusLabel);

                var ok = new System.Windows.Forms.Button
                {
                    Text = "Adopt",
                    DialogResult = System.Windows.Forms.DialogResult.OK,
                    Location = new System.Drawing.Point(584, 392),
                    Size = new System.Drawing.Size(75, 26),
                };
                // The button's DialogResult would close the form on its own, so setting None after
                // a failed validation keeps it open. Saving first captures text typed into the
                // combo while it still has focus.
                ok.Click += (_, _) =>
                {
                    SaveCurrentSelection();
                    if (!ValidateSelections())
                        DialogResult = System.Windows.Forms.DialogResult.None;
                };
                Controls.Add(ok);

                var cancel = new System.Windows.Forms.Button
                {
                    Text = "Cancel",
                    DialogResult = System.Windows.Forms.DialogResult.Cancel,
                    Location = new System.Drawing.Point(665, 392),
                    Size = new System.Drawing.Size(75, 26),
                };
                Controls.Add(cancel);

                // Enter maps to Adopt and Escape maps to Cancel.
                AcceptButton = ok;
                CancelButton = cancel;
            }

            /// <summary>
            /// Selecting index 0 triggers the display of the first row.
            /// </summary>
            private void LoadRows()
            {
                _blockList.Items.Clear();
                foreach (var row in _rows)
                    _blockList.Items.Add(row);
                if (_blockList.Items.Count > 0)
                    _blockList.SelectedIndex = 0;
            }

            /// <summary>
            /// Null when nothing is selected, and the handlers then do nothing.
            /// </summary>
            private HardwareSelectionRow CurrentRow => _blockList.SelectedItem as HardwareSelectionRow;

            private void DisplaySelectedRow()
            {
                var row = CurrentRow;
                if (row == null)
                    return;

                _sourceLabel.Text = $"{row.SourceBlockName}\r\n{row.Count} block reference(s)";
                // Shows the row's stored choice, which is blank when nothing was preselected.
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
            /// Copies the trimmed combo text into the current row and scores it. The score is the
            /// fuzzy match's score when the text equals a suggestion ignoring case, and 100
            /// otherwise. For example, choosing a suggestion listed with score 72 stores 72, so
            /// that reference later counts as a configured fallback.
            /// </summary>
            private void SaveCurrentSelection()
            {
                var row = CurrentRow;
                if (row == null)
                    return;

                row.SelectedInverterName = (_inverterCombo.Text ?? "").Trim();
                var match = row.Matches?.FirstOrDefault(m =>
                    string.Equals(m.Candidate, row.SelectedInverterName, StringComparison.OrdinalIgnoreCase));
                row.SelectedMatchScore = match?.Score ?? 100;

                // Reassigning the item makes the list box redraw it with its new ToString text.
                var index = _blockList.SelectedIndex;
                if (index >= 0)
                    _blockList.Items[index] = row;
            }

            /// <summary>
            /// Does nothing when no suggestion is selected.
            /// </summary>
            private void UseSelectedMatch()
            {
                if (_matchList.SelectedItem is not MatchListItem item)
                    return;
                _inverterCombo.Text = item.Match.Candidate;
                SaveCurrentSelection();
            }

            /// <summary>
            /// Checks every row, not only the one on screen, and stops at the first row that is
            /// blank or has no resolvable AC rating. It shows a warning for that row.
            /// </summary>
            private bool ValidateSelections()
            {
                foreach (var row in _rows)
                {
                    if (string.IsNullOrWhiteSpace(row.SelectedInverterName))
                    {
                        System.Windows.Forms.MessageBox.Show(this,
                            "Choose an inverter model for every detected block name.",
                            "L2 Inverter Hardware",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        return false;
                    }

                    if (ResolveHardwareFromCatalogName(row.SourceBlockName, row.SelectedInverterName, row.SelectedMatchScore) == null)
                    {
                        System.Windows.Forms.MessageBox.Show(this,
                            "Could not read AC specs for '" + row.SelectedInverterName + "'. Pick a model from the SQL inverter list.",
                            "L2 Inverter Hardware",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        return false;
                    }
                }

                return true;
            }

            private sealed class MatchListItem
            {
                public MatchListItem(HardwareFuzzyMatch match)
                {
                    Match = match;
                }

                public HardwareFuzzyMatch Match { get; }

                /// <summary>
                /// Shows the candidate name, its score in parentheses and, when present, a dash and
                /// the reason. For example, score 85 with no reason gives the name followed by "
                /// (85)".
                /// </summary>
                public override string ToString()
                {
                    if (Match == null)
                        return "";
                    var reason = string.IsNullOrWhiteSpace(Match.Reason) ? "" : " - " + Match.Reason;
                    return $"{Match.Candidate} ({Match.Score}){reason}";
                }
            }
        }

        /// <summary>
        /// Minimal IWin32Window so that a raw window handle can own the WinForms dialog.
        /// </summary>
        private sealed class WindowHandle : System.Windows.Forms.IWin32Window
        {
            public WindowHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Skips a reference only when all three hold: the drawing has an active profile, the layer
        /// is not part of it, and the layer carries another profile's prefix. Layers that belong to
        /// no profile are kept. For example, with active prefix P1 and another profile P2, layer
        /// "P2_INV" is skipped while "INV" is kept.
        /// </summary>
        private static bool ShouldSkipForActiveProfile(Database db, string layerName)
        {
            if (db == null || !DesignProfileManager.HasActiveProfile(db))
                return false;

            if (DesignProfileManager.IsLayerInActiveProfile(db, layerName))
                return false;

            return IsLayerInAnyInactiveProfile(db, layerName);
        }

        /// <summary>
        /// Matches the layer against each non-active profile's prefix plus an underscore, ignoring
        /// case. Profiles with blank prefixes are skipped, and any exception means no match.
        /// </summary>
        private static bool IsLayerInAnyInactiveProfile(Database db, string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
                return false;

            try
            {
                var mgr = DesignProfileManager.For(db);
                var activePrefix = mgr.ActivePrefix ?? "";
                foreach (var profile in mgr.Profiles)
                {
                    var prefix = profile?.Prefix;
                    if (string.IsNullOrWhiteSpace(prefix))
                        continue;
                    if (string.Equals(prefix, activePrefix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The underscore stops a prefix from matching a longer one, so prefix "P2"
                    // does not match layer "P20_INV".
                    if (layerName.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Uppercases the name and keeps only letters, digits, underscores and hyphens, so "Central
        /// Inverter 2" becomes "CENTRALINVERTER2". Null becomes an empty string.
        /// </summary>
        private static string NormalizeName(string name)
        {
            return new string((name ?? "").ToUpperInvariant().Where(ch =>
                char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray());
        }

        /// <summary>
        /// Collects the position, the inverter flag, the existing number and the type key. TypeKey
        /// starts as 'A' and is replaced by a leading letter of the Number attribute. It is
        /// replaced again by the first character of the third LEAF XData value when that is
        /// present, so XData wins over the attribute.
        /// </summary>
        private static Candidate ReadCandidate(Transaction tr, BlockReference br, string blockName)
        {
            var candidate = new Candidate
            {
                Id = br.Id,
                BlockName = blockName,
                Position = br.Position,
                IsInverter = ReadCandidateIsInverter(tr, br),
            };

            var numberText = ReadNumberAttribute(tr, br);
            candidate.ExistingNumber = ParseDeviceNumber(numberText, out var parsedTypeKey);
            if (parsedTypeKey != '\0')
                candidate.TypeKey = parsedTypeKey;

            // LEAF XData is read by position: value 0 holds the application name, value 1 is a
            // string (code 1000) that marks "L2" ignoring case, and value 2 is a string whose
            // first character is the type key.
            var rb = br.GetXDataForApplication("LEAF");
            if (rb != null)
            {
                var values = rb.AsArray();
                if (values.Length >= 2 && values[1].TypeCode == 1000
                    && string.Equals(values[1].Value?.ToString(), "L2", StringComparison.OrdinalIgnoreCase))
                {
                    candidate.AlreadyL2 = true;
                }

                if (values.Length >= 3 && values[2].TypeCode == 1000)
                {
                    var type = values[2].Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(type))
                        candidate.TypeKey = char.ToUpperInvariant(type[0]);
                }
            }

            return candidate;
        }

        /// <summary>
        /// Returns the first definite answer from IsInverterLabel. It looks at every attribute
        /// tagged Label, then every attribute tagged LEAF_TYPE, then every plain text in the block
        /// definition. When all of these give null, the reference is treated as an inverter.
        /// </summary>
        private static bool ReadCandidateIsInverter(Transaction tr, BlockReference br)
        {
            foreach (var tag in new[] { "Label", "LEAF_TYPE" })
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not AttributeReference att)
                        continue;
                    if (!string.Equals(att.Tag, tag, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var isInverter = FixedL2AdoptionNumbering.IsInverterLabel(att.TextString);
                    if (isInverter != null)
                        return isInverter.Value;
                }
            }

            var layoutBlockId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            if (tr.GetObject(layoutBlockId, OpenMode.ForRead, false) is BlockTableRecord layoutBlock)
            {
                foreach (ObjectId id in layoutBlock)
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not DBText text)
                        continue;
                    var isInverter = FixedL2AdoptionNumbering.IsInverterLabel(text.TextString);
                    if (isInverter != null)
                        return isInverter.Value;
                }
            }

            return true;
        }

        /// <summary>
        /// Dynamic block references report their dynamic definition, so anonymous per-instance
        /// definitions map back to the named block. An unreadable record gives an empty name, which
        /// the candidate test rejects.
        /// </summary>
        private static string GetEffectiveBlockName(Transaction tr, BlockReference br)
        {
            var btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
            return btr?.Name ?? "";
        }

        /// <summary>
        /// Returns the text of the first attribute tagged Number, ignoring case, or null when there
        /// is none.
        /// </summary>
        private static string ReadNumberAttribute(Transaction tr, BlockReference br)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not AttributeReference att)
                    continue;
                if (string.Equals(att.Tag, "Number", StringComparison.OrdinalIgnoreCase))
                    return att.TextString;
            }

            return null;
        }

        /// <summary>
        /// Takes a leading letter as the type key and joins every digit in the text into one
        /// number. "b12" gives B and 12, "A-0007" gives A and 7, "A1-2" gives A and 12, and "12"
        /// gives 12 with no key. Text with no digits, or with digits beyond the int range, gives 0.
        /// </summary>
        private static int ParseDeviceNumber(string text, out char typeKey)
        {
            typeKey = '\0';
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var t = text.Trim();
            if (char.IsLetter(t[0]))
                typeKey = char.ToUpperInvariant(t[0]);

            var digits = new string(t.Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                return number;

            return 0;
        }

        /// <summary>
        /// Writes the reference's visible identity in three parts. It moves the reference to the
        /// Inverter layer when GetLayer returns one, and sets the Number attribute to type plus
        /// number, so 'B' and 4 give "B4". It writes the stamp "INV-B" into the definition's
        /// placeholder text, or into a hidden LEAF_TYPE attribute on the reference when the
        /// definition has no placeholder.
        /// </summary>
        private static void ApplyCreatedL2BlockIdentity(Transaction tr, BlockReference br, char typeKey, int number)
        {
            if (br == null)
                return;

            var type = char.ToUpperInvariant(typeKey).ToString();
            var numberText = type + number.ToString(CultureInfo.InvariantCulture);
            var stampText = $"INV-{type}";

            try
            {
                // Layer failures are swallowed so the rest of the identity is still written.
                var layerId = GetLayer(br.Database, "Inverter", 1);
                if (layerId != ObjectId.Null)
                    br.LayerId = layerId;
            }
            catch
            {
                // ignored - keep the block on its current layer.
            }

            UpsertNumberAttribute(tr, br, numberText);
            // Stamping the definition changes every reference that shares it, so the last adopted
            // reference of a definition decides its stamp.
            if (!TryUpdateBlockDefinitionStamp(tr, br, stampText))
            {
                UpsertReferenceTypeAttribute(tr, br, stampText, visible: false);
            }
        }

        /// <summary>
        /// Rewrites the first plain text in the definition that looks like a generated stamp and
        /// returns true. Returns false when the definition cannot be opened or has no such text.
        /// Because the stamp it writes is itself a placeholder form, later runs can rewrite it
        /// again.
        /// </summary>
        private static bool TryUpdateBlockDefinitionStamp(Transaction tr, BlockReference br, string stampText)
        {
            var btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            if (tr.GetObject(btrId, OpenMode.ForRead, false) is not BlockTableRecord btr)
                return false;

            foreach (ObjectId id in btr)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not DBText text)
                    continue;
                if (!IsGeneratedEquipmentStampPlaceholder(text.TextString))
                    continue;

                // The text was opened for read during the search and is upgraded only once it
                // matches.
                if (!text.IsWriteEnabled)
                    text.UpgradeOpen();
                text.TextString = stampText;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a bare "INV" or "CB", ignoring case, or a five-character stamp that starts with
        /// INV- or CB- and ends in a letter. For example, "INV-A" and "inv-c" match, while "INV-1"
        /// and "INVERTER" do not.
        /// </summary>
        private static bool IsGeneratedEquipmentStampPlaceholder(string text)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0)
                return false;

            if (string.Equals(t, "INV", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "CB", StringComparison.OrdinalIgnoreCase))
                return true;

            return t.Length == 5
                   && (t.StartsWith("INV-", StringComparison.OrdinalIgnoreCase)
                       || t.StartsWith("CB-", StringComparison.OrdinalIgnoreCase))
                   && char.IsLetter(t[4]);
        }

        /// <summary>
        /// Updates the first attribute tagged LEAF_TYPE; otherwise it appends a new one, sized and
        /// placed from the reference's extents. A new attribute must be both appended to the
        /// reference and registered with the transaction to be saved with the drawing.
        /// </summary>
        private static void UpsertReferenceTypeAttribute(Transaction tr, BlockReference br, string stampText, bool visible)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                // Every attribute is opened for write during the scan, not just the matching one.
                if (tr.GetObject(id, OpenMode.ForWrite, false) is not AttributeReference att)
                    continue;
                if (!string.Equals(att.Tag, "LEAF_TYPE", StringComparison.OrdinalIgnoreCase))
                    continue;

                att.TextString = stampText;
                att.Invisible = !visible;
                return;
            }

            // SetDatabaseDefaults fills in the database's current defaults before the explicit
            // values below override them.
            var leafType = new AttributeReference();
            leafType.SetDatabaseDefaults();
            leafType.Tag = "LEAF_TYPE";
            leafType.TextString = stampText;
            leafType.Height = EstimateIdentityTextHeight(br);
            leafType.Position = EstimateIdentityTextPosition(br, leafType.Height);
            leafType.Invisible = !visible;
            leafType.Justify = AttachmentPoint.MiddleCenter;
            leafType.AlignmentPoint = leafType.Position;
            br.AttributeCollection.AppendAttribute(leafType);
            tr.AddNewlyCreatedDBObject(leafType, true);
        }

        /// <summary>
        /// Uses one twelfth of the larger extent side, clamped to 2.5..25. A 120 by 60 block gives
        /// 10, a 600-wide block gives 25, and a 12-unit block gives 2.5. Any failure to read
        /// extents also gives 2.5.
        /// </summary>
        private static double EstimateIdentityTextHeight(BlockReference br)
        {
            // Derive a legible text height from the visible geometry.
            try
            {
                var ext = br.GeometricExtents;
                var width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                var height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                var reference = Math.Max(width, height) / 12.0;
                if (reference > 0)
                    return Math.Max(2.5, Math.Min(25.0, reference));
            }
            catch
            {
                // ignored - fall through to a conservative readable default.
            }

            return 2.5;
        }

        /// <summary>
        /// Centers the text horizontally and places it 1.5 text heights above the top of the
        /// extents, keeping the reference's Z. Extents from 0 to 120 in X, a top of 60 and a height
        /// of 10 give (60, 75). Falls back to the insertion point when extents cannot be read.
        /// </summary>
        private static Point3d EstimateIdentityTextPosition(BlockReference br, double textHeight)
        {
            // Place the caption just above the device's top edge, centered horizontally.
            try
            {
                var ext = br.GeometricExtents;
                var x = (ext.MinPoint.X + ext.MaxPoint.X) / 2.0;
                var y = ext.MaxPoint.Y + textHeight * 1.5;
                return new Point3d(x, y, br.Position.Z);
            }
            catch
            {
                return br.Position;
            }
        }

        /// <summary>
        /// Updates the first attribute tagged Number and makes it visible. Otherwise it builds one,
        /// copying the definition's Number attribute definition when there is one, or sizing and
        /// placing it from the extents. Either way the new attribute is appended to the reference
        /// and registered with the transaction.
        /// </summary>
        private static void UpsertNumberAttribute(Transaction tr, BlockReference br, string numberText)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                if (tr.GetObject(id, OpenMode.ForWrite, false) is not AttributeReference att)
                    continue;
                if (!string.Equals(att.Tag, "Number", StringComparison.OrdinalIgnoreCase))
                    continue;

                att.TextString = numberText;
                att.Invisible = false;
                return;
            }

            var layoutBlockId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var layoutBlock = tr.GetObject(layoutBlockId, OpenMode.ForRead, false) as BlockTableRecord;

            AttributeDefinition definition = null;
            foreach (ObjectId id in layoutBlock)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not AttributeDefinition att)
                    continue;
                if (!string.Equals(att.Tag, "Number", StringComparison.OrdinalIgnoreCase))
                    continue;
                definition = att;
                break;
            }

            var number = new AttributeReference();
            number.SetDatabaseDefaults();
            if (definition != null)
            {
                // Copying from the definition keeps its style, height and placement, transformed
                // by the reference's position, scale and rotation.
                number.SetAttributeFromBlock(definition, br.BlockTransform);
            }
            else
            {
                number.Tag = "Number";
                number.Height = EstimateIdentityTextHeight(br);
                number.Position = EstimateIdentityTextPosition(br, number.Height);
                number.Justify = AttachmentPoint.MiddleCenter;
                number.AlignmentPoint = number.Position;
            }

            number.TextString = numberText;
            number.Invisible = false;
            br.AttributeCollection.AppendAttribute(number);
            tr.AddNewlyCreatedDBObject(number, true);
        }

        /// <summary>
        /// Switches to megawatts at 1000 kW, so 1500 gives "1.50 MWac" and 850.4 gives "850 kWac".
        /// Invariant culture keeps the decimal point regardless of the user's locale.
        /// </summary>
        private static string FormatAc(double acKw)
        {
            if (acKw >= 1000)
                return (acKw / 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " MWac";
            return acKw.ToString("F0", CultureInfo.InvariantCulture) + " kWac";
        }

        /// <summary>
        /// Per-reference working state. ReadCandidate fills it, the scan and then the dialog assign
        /// its hardware, and the numbering and write loop read it.
        /// </summary>
        private sealed class Candidate
        {
            public ObjectId Id;
            public string BlockName;
            public Point3d Position;
            public int ExistingNumber;
            public bool AlreadyL2;
            public bool IsInverter;
            public FixedL2InverterHardware Hardware;
            /// <summary>
            /// This type key applies when neither the Number attribute nor the LEAF XData supplies
            /// a letter.
            /// </summary>
            public char TypeKey = 'A';
        }
    }
}
