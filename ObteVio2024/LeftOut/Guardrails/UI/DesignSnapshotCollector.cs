/*
 * Builds a DesignSnapshot for the guardrail rules from the saved module settings, the active
 * drawing and the project's drawing properties. Collect reads settings first. When the
 * scan-on-load policy allows, it rescans the drawing under a document lock, which keeps the
 * App-wide inverter, collector and cable data current. It then copies the inverter types, resolves
 * design temperatures, picks an optimizer and summarises each inverter's strings. Failures in
 * optional parts are swallowed, and any other failure sets CollectionIncomplete. A snapshot is
 * returned in every case, possibly only partly filled.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Properties;

namespace ObteVio.Guardrails.UI
{
    public static class DesignSnapshotCollector
    {
        public static Core.DesignSnapshot Collect()
        {
            Core.DesignSnapshot snapshot = new Core.DesignSnapshot();
            try
            {
                Settings s = Settings.Default;
                snapshot.ModuleVoc = s.Voc;
                snapshot.ModuleBVocPct = s.BVoc;
                snapshot.ModulePmax = s.Pmp;
                snapshot.ModuleVmp = s.Vmp;
                snapshot.ModuleName = s.ModuleSelection;
                // The settings keep no Isc of their own: it is the isc of the String Sizer answer saved
                // with the values above, and stays 0 when no answer can be read.
                try { snapshot.ModuleIsc = Newtonsoft.Json.JsonConvert.DeserializeObject<FunctionResults>(s.LastStringSizerResponse ?? "")?.isc ?? 0; } catch { }
                snapshot.PanelsInSequence = s.NumPanelsInSequence;
                snapshot.NumMppt = s.NumMppt;
                snapshot.DcInputsPerMppt = s.StringsPerMppt;

                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null && !doc.IsDisposed && InverterScanOnLoadPolicy.ShouldPopulate(doc, DocumentEventHandler.LastScannedDocument))
                {
                    // The document lock is held across both the inverter scan and the cable
                    // dictionary build, and both finish before the App lists below are read.
                    using (doc.LockDocument())
                    {
                        // This decision is made before the inverter scan runs, so it reflects the
                        // state before that scan.
                        bool shouldBuildCableDictionaries =
                            InverterScanOnLoadPolicy.ShouldBuildCableDictionaries(doc, DocumentEventHandler.LastScannedDocument);

                        if (InverterScanOnLoadPolicy.ShouldPopulate(doc, DocumentEventHandler.LastScannedDocument))
                        {
                            App.TryGetDocumentEvents()?.GetAllInverters(doc);
                        }

                        if (shouldBuildCableDictionaries)
                        {
                            DocumentEventHandler.BuildCableDictionariesAndLinkStrings(doc);
                        }
                    }
                }

                snapshot.CableDictionaryNull = (App.gCableDictionary == null);
                // This is null only when both the L1 inverter list and the L2 collector list are
                // null. An empty list does not count as null.
                snapshot.InverterListNull = (App.gInverterList == null && App.gL2CollectorList == null);
                snapshot.TagDictionaryNull = (App.gTagDictionary == null);

                List<Inverter> distinctInverters = GetDistinctInverters(App.gInverterList, App.gL2CollectorList);
                snapshot.InverterCount = distinctInverters.Count;
                snapshot.HasDesignInDrawing = (!snapshot.InverterListNull && snapshot.InverterCount > 0);

                DrawingPropertiesJson projectProps = null;
                try
                {
                    // Errors reading drawing properties are swallowed. projectProps then stays
                    // null and the type map stays empty, which leads to the default temperature
                    // and the legacy type below.
                    DrawingPropertiesJson DrawingProps = new DrawingProperties().Default;
                    if (DrawingProps != null)
                    {
                        projectProps = DrawingProps;
                        if (DrawingProps.InverterTypes != null)
                        {
                            foreach (KeyValuePair<char, InverterTypeConfig> kv in DrawingProps.InverterTypes)
                            {
                                snapshot.InverterTypes[kv.Key] = kv.Value;
                            }
                        }
                    }
                }
                catch { }

                // Design temperature derivation
                try
                {
                    double? resolved = null;
                    if (projectProps != null)
                    {
                        // Prefer Lat/Lon if present
                        if (projectProps.ProjectLatitude != 0.0 || projectProps.ProjectLongitude != 0.0)
                        {
                            // A latitude and longitude of exactly 0,0 are treated as unset. For
                            // that location, only the zip lookup can give a result.
                            resolved = Engineering.DesignTemperatureLookup.GetMinTempC(
                                projectProps.ProjectLatitude,
                                projectProps.ProjectLongitude);
                        }

                        // Fall back to zip-based lookup if Lat/Lon lookup failed or wasn't set
                        if (!resolved.HasValue && !string.IsNullOrEmpty(projectProps.ProjectZipCode))
                        {
                            resolved = Engineering.DesignTemperatureLookup.GetMinTempC(projectProps.ProjectZipCode);
                        }
                    }

                    // Example: the coordinates find no match and the zip is empty. resolved stays
                    // null, so the default minimum is used and DesignMinTempC is added to
                    // SyntheticFields.
                    if (resolved.HasValue)
                    {
                        snapshot.DesignMinTempC = resolved.Value;
                    }
                    else
                    {
                        // No project location or no match — use the default
                        snapshot.DesignMinTempC = Engineering.DesignTemperatureLookup.GetDefaultMinTempC();
                        snapshot.SyntheticFields.Add("DesignMinTempC");
                    }

                    // MaxTempC always uses the default
                    snapshot.DesignMaxTempC = Engineering.DesignTemperatureLookup.GetDefaultMaxTempC();
                }
                catch
                {
                    // Any exception here shouldn't block guardrails collection.
                    // Fall back to defaults and mark synthetic.
                    snapshot.DesignMinTempC = Engineering.DesignTemperatureLookup.GetDefaultMinTempC();
                    snapshot.SyntheticFields.Add("DesignMinTempC");
                }

                if (snapshot.InverterTypes.Count == 0)
                {
                    // With no per-type configuration, one built from the global settings is stored
                    // under type key 'A'. If that factory returns null, the map stays empty.
                    InverterTypeConfig legacy = InverterTypeConfigFactory.FromGlobalSettings();
                    if (legacy != null)
                    {
                        snapshot.InverterTypes['A'] = legacy;
                    }
                }

                // Only the first SolarEdge type found triggers the optimizer lookup. The loop
                // stops there whether the model is missing, the database call fails or it
                // succeeds, and Optimizer stays unset in the first two cases.
                foreach (KeyValuePair<char, InverterTypeConfig> kv in snapshot.InverterTypes)
                {
                    if (kv.Value != null && kv.Value.IsSolarEdge)
                    {
                        string modelNumber = s.OptimizerModel;
                        if (string.IsNullOrEmpty(modelNumber)) break;
                        try { snapshot.Optimizer = DBUtils.GetOptimizerFromDB(modelNumber); }
                        catch { }
                        break;
                    }
                }

                // Summaries are built only when at least one list exists. They recompute the
                // inverter flags and count from the same App lists.
                if (!snapshot.InverterListNull)
                {
                    BuildInverterSummaries(snapshot);
                }
            }
            catch
            {
                // Any failure not caught above marks the snapshot as partial. Fields set before
                // the failure are kept.
                snapshot.CollectionIncomplete = true;
            }

            return snapshot;
        }

        private static void BuildInverterSummaries(Core.DesignSnapshot snapshot)
        {
            bool useCombiner = false;
            // If reading the setting fails, combiner boxes stay off.
            try { useCombiner = Settings.Default.UseCombinerBox; }
            catch { }

            BuildInverterSummaries(snapshot, App.gInverterList, App.gL2CollectorList, useCombiner);
        }

        /// <summary>
        /// Merges L1 inverters first, then L2 collectors. It drops nulls, repeats of the same
        /// object, and later objects whose handle matches an earlier one, ignoring case. Example:
        /// an L1 inverter with handle "2F" and a separate L2 object with handle "2f" give one
        /// entry, the L1 one. Inverters with no handle are kept as long as they are distinct
        /// objects.
        /// </summary>
        private static List<Inverter> GetDistinctInverters(
            IEnumerable<Inverter> l1Inverters,
            IEnumerable<Inverter> l2Inverters)
        {
            List<Inverter> results = new List<Inverter>();
            HashSet<Inverter> seenReferences = new HashSet<Inverter>();
            HashSet<string> seenHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (IEnumerable<Inverter> inverters in new[] { l1Inverters, l2Inverters })
            {
                if (inverters == null) continue;

                foreach (Inverter inverter in inverters)
                {
                    if (inverter == null || !seenReferences.Add(inverter)) continue;
                    if (string.IsNullOrEmpty(inverter.mHandle) || seenHandles.Add(inverter.mHandle))
                    {
                        results.Add(inverter);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Adds one InverterSummary per distinct inverter and one StringInfo per cable that has
        /// data. Each string's panel count is grouped under its MPPT letter. InverterListNull,
        /// InverterCount and HasDesignInDrawing are overwritten from the lists passed in. The
        /// summary and string lists are appended to, not cleared.
        /// </summary>
        public static void BuildInverterSummaries(
            Core.DesignSnapshot snapshot,
            IEnumerable<Inverter> l1Inverters,
            IEnumerable<Inverter> l2Inverters,
            bool useCombinerBox)
        {
            try
            {
                List<Inverter> distinctInverters = GetDistinctInverters(l1Inverters, l2Inverters);

                snapshot.InverterListNull = (l1Inverters == null && l2Inverters == null);
                snapshot.InverterCount = distinctInverters.Count;
                snapshot.HasDesignInDrawing = (distinctInverters.Count > 0);

                foreach (Inverter inv in distinctInverters)
                {
                    bool isSE = false;
                    InverterTypeConfig cfg;
                    // An inverter whose type key has no config, or has a null config, is treated
                    // as not SolarEdge.
                    if (snapshot.InverterTypes != null &&
                        snapshot.InverterTypes.TryGetValue(inv.TypeKey, out cfg) &&
                        cfg != null)
                    {
                        isSE = cfg.IsSolarEdge;
                    }

                    // A combiner box applies only when the setting is on, the inverter is L1, and
                    // it is not SolarEdge.
                    Core.InverterSummary summary = new Core.InverterSummary
                    {
                        InverterNumber = inv.mNumber,
                        TypeKey = inv.TypeKey,
                        IsSolarEdge = isSE,
                        IsCombinerBox = (useCombinerBox && !inv.IsL2 && !isSE)
                    };

                    if (inv.mStrings != null)
                    {
                        foreach (Cable cbl in inv.mStrings)
                        {
                            if (cbl.mCableData == null) continue;

                            // The MPPT letter is the circuit's last character if that is a
                            // lowercase a to z, otherwise 'a'. Example: circuit "4-3c" gives 'c',
                            // while "4-3" or "4-3C" gives 'a'.
                            char mpptLetter = 'a';
                            string circuit = cbl.mCableData.mCircuit;
                            if (!string.IsNullOrEmpty(circuit))
                            {
                                char lastChar = circuit[circuit.Length - 1];
                                if (lastChar >= 'a' && lastChar <= 'z')
                                    mpptLetter = lastChar;
                            }

                            // A missing or non-numeric panel count is recorded as 0, because
                            // TryParse leaves 0 on failure. The string still appears in both
                            // lists.
                            int panelCount = 0;
                            if (!string.IsNullOrEmpty(cbl.mCableData.mNumPanels))
                                int.TryParse(cbl.mCableData.mNumPanels, out panelCount);

                            if (!summary.StringsByMppt.ContainsKey(mpptLetter))
                                summary.StringsByMppt[mpptLetter] = new List<int>();
                            summary.StringsByMppt[mpptLetter].Add(panelCount);

                            snapshot.Strings.Add(new Core.StringInfo
                            {
                                PanelCount = panelCount,
                                InverterNumber = inv.mNumber,
                                MpptLetter = mpptLetter,
                                InverterTypeKey = inv.TypeKey,
                                Circuit = circuit
                            });
                        }
                    }

                    snapshot.InverterSummaries.Add(summary);
                }
            }
            catch
            {
                // A failure partway through the loop keeps the summaries and strings already added
                // and flags the snapshot as partial.
                snapshot.CollectionIncomplete = true;
            }
        }
    }
}
