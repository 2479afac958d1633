/*
 * Builds a DesignSnapshot for guardrail checks from three sources: saved module and string
 * settings, the drawing properties stored with the document, and the plugin's global inverter,
 * cable and tag collections. If scan policy requires it, it first locks the active document and
 * populates inverters and cable dictionaries. Then it derives a design temperature, falls back to
 * global inverter settings, looks up an optimizer and flattens every distinct inverter's strings
 * into per-MPPT summaries. Failures in single steps are absorbed; a failure outside them sets
 * CollectionIncomplete and the partly filled snapshot is returned anyway.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// Collects DesignSnapshot from the drawing's current state.
    /// </summary>
    public static class DesignSnapshotCollector
    {
        /// <summary>
        /// Populate a snapshot from live drawing state.
        /// </summary>
        public static DesignSnapshot Collect()
        {
            DesignSnapshot snapshot = new DesignSnapshot();

            try
            {
                Properties.Settings settings = Properties.Settings.Default;

                snapshot.ModuleVoc = settings.Voc;
                snapshot.ModuleBVocPct = settings.BVoc;
                snapshot.ModulePmax = settings.Pmp;
                snapshot.ModuleVmp = settings.Vmp;
                snapshot.ModuleName = settings.ModuleSelection;
                // The settings keep no Isc of their own: it is the isc of the String Sizer answer saved
                // with the values above, and stays 0 when no answer can be read.
                try { snapshot.ModuleIsc = Newtonsoft.Json.JsonConvert.DeserializeObject<FunctionResults>(settings.LastStringSizerResponse ?? "")?.isc ?? 0; } catch { }
                snapshot.PanelsInSequence = settings.NumPanelsInSequence;
                snapshot.NumMppt = settings.NumMppt;
                snapshot.DcInputsPerMppt = settings.StringsPerMppt;

                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The document must be live and the scan policy must allow population before the
                // lock is taken.
                if (doc != null && !doc.IsDisposed &&
                    InverterScanOnLoadPolicy.ShouldPopulate(
                        doc,
                        DocumentEventHandler.LastScannedDocument))
                {
                    using (doc.LockDocument())
                    {
                        // Whether cable dictionaries are needed is decided before any inverters
                        // are populated, so the choice reflects the state found on entry.
                        bool needsDictionaries = InverterScanOnLoadPolicy.ShouldBuildCableDictionaries(
                            doc,
                            DocumentEventHandler.LastScannedDocument);

                        // The populate condition is tested again once the lock is held, and
                        // inverters are fetched only if it still holds.
                        if (InverterScanOnLoadPolicy.ShouldPopulate(
                            doc,
                            DocumentEventHandler.LastScannedDocument))
                        {
                            App.TryGetDocumentEvents()?.GetAllInverters(doc);
                        }

                        if (needsDictionaries)
                        {
                            // Dictionaries are built after inverter population, inside the same
                            // lock, so string linking sees the inverters just loaded.
                            DocumentEventHandler.BuildCableDictionariesAndLinkStrings(doc);
                        }
                    }
                }

                snapshot.CableDictionaryNull = App.gCableDictionary == null;
                // The inverter list counts as missing only when both the inverter list and the L2
                // collector list are null.
                snapshot.InverterListNull = App.gInverterList == null && App.gL2CollectorList == null;
                snapshot.TagDictionaryNull = App.gTagDictionary == null;
                // An inverter held in both lists is counted once, so the count matches the
                // summaries built later.
                snapshot.InverterCount = GetDistinctInverters(App.gInverterList, App.gL2CollectorList).Count;
                snapshot.HasDesignInDrawing = !snapshot.InverterListNull && snapshot.InverterCount > 0;

                DrawingPropertiesJson loaded = null;
                try
                {
                    var dp = new DrawingProperties();
                    DrawingPropertiesJson dpj = dp.Default;
                    if (dpj != null)
                    {
                        loaded = dpj;
                        // Types from the drawing properties are copied key by key; an exception
                        // here leaves loaded null, so the temperature step falls back to defaults.
                        if (dpj.InverterTypes != null)
                        {
                            foreach (var kvp in dpj.InverterTypes)
                                snapshot.InverterTypes[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch { }

                // Design temperature: use the saved project coordinates when set,
                // otherwise the project ZIP code. If neither resolves, or the lookup
                // fails, fall back to the default minimum temperature.
                try
                {
                    double? derivedMinTempC = null;
                    if (loaded != null)
                    {
                        // Coordinates of exactly 0,0 mean unset, so the lookup runs when either
                        // one is nonzero.
                        if (loaded.ProjectLatitude != 0 || loaded.ProjectLongitude != 0)
                            derivedMinTempC = Engineering.DesignTemperatureLookup.GetMinTempC(
                                loaded.ProjectLatitude,
                                loaded.ProjectLongitude);

                        // The ZIP code is tried only when the coordinates were unset or gave no
                        // value.
                        if (!derivedMinTempC.HasValue &&
                            !string.IsNullOrEmpty(loaded.ProjectZipCode))
                        {
                            derivedMinTempC = Engineering.DesignTemperatureLookup.GetMinTempC(
                                loaded.ProjectZipCode);
                        }
                    }

                    if (derivedMinTempC.HasValue)
                    {
                        snapshot.DesignMinTempC = derivedMinTempC.Value;
                    }
                    else
                    {
                        snapshot.DesignMinTempC = Engineering.DesignTemperatureLookup.GetDefaultMinTempC();
                        // SyntheticFields records that DesignMinTempC holds a default rather than
                        // a project-derived value.
                        snapshot.SyntheticFields.Add("DesignMinTempC");
                    }

                    // The maximum temperature always comes from the default, never from project
                    // location.
                    snapshot.DesignMaxTempC = Engineering.DesignTemperatureLookup.GetDefaultMaxTempC();
                }
                catch
                {
                    // If a lookup throws, only the minimum falls back to its default, and the
                    // maximum keeps whatever the snapshot held before.
                    snapshot.DesignMinTempC = Engineering.DesignTemperatureLookup.GetDefaultMinTempC();
                    snapshot.SyntheticFields.Add("DesignMinTempC");
                }

                // The global-settings config is stored under key 'A' only when the drawing
                // supplied no inverter types.
                if (snapshot.InverterTypes.Count == 0)
                {
                    InverterTypeConfig config = InverterTypeConfigFactory.FromGlobalSettings();
                    if (config != null)
                    {
                        snapshot.InverterTypes['A'] = config;
                    }
                }

                // Optimizer: attempt DB lookup if a SolarEdge inverter type is present.
                foreach (KeyValuePair<char, InverterTypeConfig> kvp in snapshot.InverterTypes)
                {
                    // Only the first type with IsSolarEdge set triggers an optimizer lookup; other
                    // types are skipped.
                    if (kvp.Value == null || !kvp.Value.IsSolarEdge)
                    {
                        continue;
                    }

                    string optimizerModel = settings.OptimizerModel;
                    if (string.IsNullOrEmpty(optimizerModel))
                    {
                        // An empty optimizer model stops the search at once, since later
                        // IsSolarEdge types would read the same setting.
                        break;
                    }

                    try
                    {
                        snapshot.Optimizer = DBUtils.GetOptimizerFromDB(optimizerModel);
                    }
                    catch
                    {
                    }

                    // The loop ends after one lookup attempt, whether it succeeded or threw, and a
                    // failed lookup leaves Optimizer unset.
                    break;
                }

                if (!snapshot.InverterListNull)
                {
                    // Summaries are built only when at least one of the two inverter lists exists.
                    BuildInverterSummaries(snapshot);
                }
            }
            catch
            {
                // Fields filled before the failure are kept, so callers must check
                // CollectionIncomplete before trusting the rest.
                snapshot.CollectionIncomplete = true;
            }

            return snapshot;
        }

        private static void BuildInverterSummaries(DesignSnapshot snapshot)
        {
            bool useCombinerBox = false;
            try
            {
                // If the setting cannot be read, combiner-box handling stays off.
                useCombinerBox = Properties.Settings.Default.UseCombinerBox;
            }
            catch
            {
            }

            BuildInverterSummaries(snapshot, App.gInverterList, App.gL2CollectorList, useCombinerBox);
        }

        private static List<Inverter> GetDistinctInverters(
            IEnumerable<Inverter> l1Inverters,
            IEnumerable<Inverter> l2Inverters)
        {
            // Inverters are deduplicated first by object reference, then by handle ignoring case,
            // and L1 entries come before L2, so the L1 copy wins. For example, an L2 inverter with
            // handle "1a2" is dropped when an L1 inverter has "1A2".
            List<Inverter> inverters = new List<Inverter>();
            HashSet<Inverter> seenObjects = new HashSet<Inverter>();
            HashSet<string> seenHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            IEnumerable<Inverter>[] sources = new IEnumerable<Inverter>[]
            {
                l1Inverters,
                l2Inverters
            };

            foreach (IEnumerable<Inverter> source in sources)
            {
                if (source == null)
                {
                    continue;
                }

                foreach (Inverter inverter in source)
                {
                    if (inverter == null || !seenObjects.Add(inverter))
                    {
                        continue;
                    }

                    // An inverter with an empty handle is kept whenever its object is new, because
                    // there is nothing to compare.
                    if (!string.IsNullOrEmpty(inverter.mHandle) && !seenHandles.Add(inverter.mHandle))
                    {
                        continue;
                    }

                    inverters.Add(inverter);
                }
            }

            return inverters;
        }

        /// <summary>
        /// Build inverter summaries from the plugin's distinct inverter/L2 maps.
        /// Exposed so tests can exercise the exact shipping mapping on plain
        /// inverter stubs.
        /// </summary>
        public static void BuildInverterSummaries(
            DesignSnapshot snapshot,
            IEnumerable<Inverter> l1Inverters,
            IEnumerable<Inverter> l2Inverters,
            bool useCombinerBox)
        {
            try
            {
                List<Inverter> inverters = GetDistinctInverters(l1Inverters, l2Inverters);
                // These three fields are set again here so that direct callers, which skip
                // Collect, still get consistent values.
                snapshot.InverterListNull = l1Inverters == null && l2Inverters == null;
                snapshot.InverterCount = inverters.Count;
                snapshot.HasDesignInDrawing = inverters.Count > 0;

                foreach (Inverter inverter in inverters)
                {
                    bool isSolarEdge = false;
                    InverterTypeConfig config;
                    // An inverter whose TypeKey has no config, or a null config, is treated as not
                    // IsSolarEdge.
                    if (snapshot.InverterTypes != null &&
                        snapshot.InverterTypes.TryGetValue(inverter.TypeKey, out config) &&
                        config != null)
                    {
                        isSolarEdge = config.IsSolarEdge;
                    }

                    // A summary is marked as a combiner box only when the setting is on, the
                    // inverter is not L2 and its type is not IsSolarEdge.
                    InverterSummary summary = new InverterSummary
                    {
                        InverterNumber = inverter.mNumber,
                        TypeKey = inverter.TypeKey,
                        IsSolarEdge = isSolarEdge,
                        IsCombinerBox = useCombinerBox && !inverter.IsL2 && !isSolarEdge
                    };

                    if (inverter.mStrings != null)
                    {
                        foreach (Cable cable in inverter.mStrings)
                        {
                            // Cables without cable data are skipped, so they appear neither in the
                            // per-MPPT lists nor in snapshot.Strings.
                            if (cable.mCableData == null)
                            {
                                continue;
                            }

                            char mpptLetter = 'a';
                            string circuit = cable.mCableData.mCircuit;
                            if (!string.IsNullOrEmpty(circuit))
                            {
                                // The MPPT letter is the circuit's last character when it is a
                                // lowercase letter, otherwise 'a'; "3.2c" gives 'c', while "3.2"
                                // or an empty circuit gives 'a'.
                                char lastChar = circuit[circuit.Length - 1];
                                if (lastChar >= 'a' && lastChar <= 'z')
                                {
                                    mpptLetter = lastChar;
                                }
                            }

                            int panelCount = 0;
                            if (!string.IsNullOrEmpty(cable.mCableData.mNumPanels))
                            {
                                // A panel count that does not parse is stored as 0, so "12" gives
                                // 12 and "twelve" gives 0, and the string is still counted.
                                int.TryParse(cable.mCableData.mNumPanels, out panelCount);
                            }

                            if (!summary.StringsByMppt.ContainsKey(mpptLetter))
                            {
                                summary.StringsByMppt[mpptLetter] = new List<int>();
                            }
                            // Panel counts are kept in cable order within each MPPT letter, one
                            // entry per string.
                            summary.StringsByMppt[mpptLetter].Add(panelCount);

                            snapshot.Strings.Add(new StringInfo
                            {
                                PanelCount = panelCount,
                                InverterNumber = inverter.mNumber,
                                MpptLetter = mpptLetter,
                                InverterTypeKey = inverter.TypeKey,
                                Circuit = circuit
                            });
                        }
                    }

                    snapshot.InverterSummaries.Add(summary);
                }
            }
            catch
            {
                // Summaries already added before a failure stay in the snapshot, and
                // CollectionIncomplete is set.
                snapshot.CollectionIncomplete = true;
            }
        }
    }
}
