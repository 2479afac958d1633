using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ObteVio.Properties;

namespace ObteVio
{
    /// <summary>
    /// Manages multiple design profiles within a single drawing.
    /// Each profile gets layers prefixed with its letter (e.g., A_String, B_String).
    /// Only one profile is active at a time — its layers are thawed, all others frozen.
    /// Profile metadata is stored as JSON in an Xrecord in the extension dictionary of the drawing's Named Objects Dictionary.
    /// </summary>
    public class DesignProfileManager
    {
        // Per-drawing cache keyed by Database unmanaged pointer.
        // Removed via InvalidateCache() when a drawing is closed (document event handler).
        private static readonly Dictionary<System.IntPtr, DesignProfileManager> _cache
            = new Dictionary<System.IntPtr, DesignProfileManager>();
        /// <summary>
        /// The Xrecord is stored under this key in the named objects dictionary's extension
        /// dictionary. Changing the key hides profiles that are already saved in drawings.
        /// </summary>
        private const string DictionaryKey = "LEAF-DESIGN-PROFILES";

        /// <summary>
        /// Base names of layers that should be profile-scoped (prefixed when profiles are active).
        /// </summary>
        internal static readonly HashSet<string> _baseScopedLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "String", "Panel Group", "Feeder",
            "HOMERUN-TRUNK", "HOMERUN-BRANCH", "Optimizers",
            "LEAF-ZONEHEIGHT", "Inverter", "Inverters", "HOMERUN-DEBUG"
        };

        public List<DesignProfile> Profiles { get; private set; } = new List<DesignProfile>();
        public string ActivePrefix { get; set; }

        // Set when the drawing holds a profile store that LoadFromDrawing could not read, so that
        // SaveToDrawing does not replace it with this empty manager, and CreateProfile, which
        // changes layers before it saves, stops first.
        private bool _storeUnreadable;
        private const string StoreUnreadableMessage = "The design profiles stored in this drawing could not be read, so they are not overwritten.";

        /// <summary>
        /// Get or create the DesignProfileManager for a specific drawing database.
        /// Cached per database to avoid repeated reads.
        /// </summary>
        public static DesignProfileManager For(Database db)
        {
            // The key is the native database pointer, so each open drawing has exactly one manager
            // until InvalidateCache removes it.
            System.IntPtr key = db.UnmanagedObject;
            DesignProfileManager mgr;
            if (!_cache.TryGetValue(key, out mgr))
            {
                mgr = LoadFromDrawing(db);
                _cache[key] = mgr;
            }
            return mgr;
        }

        /// <summary>
        /// Remove a cached manager for a database (called when a drawing tab is removed).
        /// </summary>
        public static void InvalidateCache(Database db)
        {
            // Without this, a later database at the same native address could reuse a stale
            // manager.
            _cache.Remove(db.UnmanagedObject);
        }

        /// <summary>Returns true when the drawing has an active design profile.</summary>
        public static bool HasActiveProfile(Database db)
        {
            return !string.IsNullOrEmpty(For(db).ActivePrefix);
        }

        /// <summary>Returns the prefix letter (e.g. "A") for the active profile, or null.</summary>
        public static string GetActivePrefix(Database db)
        {
            return For(db).ActivePrefix;
        }

        /// <summary>
        /// Resolves a base layer name to its profile-prefixed name.
        /// Only profile-scoped layers are prefixed.
        /// </summary>
        public static string ResolveLayerName(Database db, string baseName)
        {
            if (string.IsNullOrEmpty(baseName))
                return baseName;
            var mgr = For(db);
            // With no active profile, names are never prefixed, so drawings without profiles keep
            // their plain layer names.
            if (string.IsNullOrEmpty(mgr.ActivePrefix))
                return baseName;
            // Example: with active prefix "B", "String" becomes "B_String" and "Roof" is returned
            // unchanged.
            if (IsProfileScopedLayer(baseName))
                return mgr.ActivePrefix + "_" + baseName;
            return baseName;
        }

        /// <summary>
        /// Returns true if the layer name corresponds to a sheet-specific design layer
        /// that should be prefixed per profile.
        /// </summary>
        internal static bool IsProfileScopedLayer(string layerName)
        {
            // The fixed list and the Settings layer names are both compared case-insensitively.
            if (_baseScopedLayers.Contains(layerName))
                return true;
            // Check if any Settings layer property matches
            var s = Settings.Default;
            if (!string.IsNullOrEmpty(s.StringLayer) && string.Equals(layerName, s.StringLayer, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(s.HomeRunLayer) && string.Equals(layerName, s.HomeRunLayer, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(s.PanelGroupLayer) && string.Equals(layerName, s.PanelGroupLayer, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>Returns true if a layer name belongs to the active profile.</summary>
        public static bool IsLayerInActiveProfile(Database db, string layerName)
        {
            var mgr = For(db);
            if (string.IsNullOrEmpty(mgr.ActivePrefix))
                return true;
            // With no active profile every layer counts as active. The match is case-insensitive,
            // so "b_String" belongs to profile "B".
            return layerName.StartsWith(mgr.ActivePrefix + "_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Finds the next available profile prefix (A, B, C, ...).</summary>
        private string NextPrefix()
        {
            // Prefixes are single letters, reused in order, so deleting profile B lets the next
            // new profile take B again.
            for (char c = 'A'; c <= 'Z'; c++)
            {
                string p = c.ToString();
                if (Profiles.All(prof => !string.Equals(prof.Prefix, p, StringComparison.OrdinalIgnoreCase)))
                    return p;
            }
            // After all 26 letters are taken the prefix becomes "P" plus count+1, e.g. "P27" with
            // 26 profiles.
            return "P" + (Profiles.Count + 1);
        }

        /// <summary>
        /// Creates a new design profile snapshot of the current settings.
        /// First profile adopts existing design layers (renames them with prefix A).
        /// </summary>
        public DesignProfile CreateProfile(Database db, string name, bool adoptExisting)
        {
            if (_storeUnreadable)
                throw new InvalidOperationException(StoreUnreadableMessage);

            // The prefix must be chosen before the profile is added, or NextPrefix would see its
            // own entry.
            string prefix = NextPrefix();

            // Capture current settings and drawing state for the new profile
            var profile = new DesignProfile
            {
                Name = name,
                Prefix = prefix,
                Settings = ProjectPreset.FromCurrentSettings(name),
                DrawingState = DrawingStateSnapshot.FromDrawingProperties(GetCurrentDrawingProps()),
                CreatedUtc = DateTime.UtcNow
            };

            // Adopt existing layers for first profile
            if (adoptExisting && Profiles.Count == 0)
            {
                // Only the first profile adopts existing layers. Later profiles start with no
                // layers of their own.
                AdoptExistingLayers(db, prefix);
            }

            // Save current active profile state before switching
            SaveActiveProfileState();

            if (!string.IsNullOrEmpty(ActivePrefix))
                SetProfileLayersFrozen(db, ActivePrefix, true);

            // The new profile is captured before SaveActiveProfileState runs, so it holds the same
            // settings and drawing state as the profile that was active.
            Profiles.Add(profile);

            // Set as active
            ActivePrefix = prefix;

            // Saving replaces the stored Xrecord and re-registers this instance in the cache.
            SaveToDrawing(db);
            return profile;
        }

        /// <summary>
        /// Switches the active profile. Saves current profile state first,
        /// freezes current profile layers, thaws target profile layers,
        /// loads the target profile settings and drawing state.
        /// </summary>
        public void SwapTo(Database db, string targetPrefix)
        {
            // Swapping to the already active profile does nothing. Without this early return, the
            // freeze and thaw would both target the same layers.
            if (string.Equals(ActivePrefix, targetPrefix, StringComparison.OrdinalIgnoreCase))
                return;

            // Failing here, before any state is saved or any layer is frozen, leaves the drawing
            // untouched.
            var target = Profiles.FirstOrDefault(p => string.Equals(p.Prefix, targetPrefix, StringComparison.OrdinalIgnoreCase));
            if (target == null)
                throw new ArgumentException("Profile '" + targetPrefix + "' not found.");

            // 1. Save current profile state
            SaveActiveProfileState();

            // 2. Freeze current profile layers
            if (!string.IsNullOrEmpty(ActivePrefix))
                SetProfileLayersFrozen(db, ActivePrefix, true);

            // 3. Thaw target profile layers
            SetProfileLayersFrozen(db, targetPrefix, false);

            // 4. Apply target profile settings
            target.Settings.ApplyToSettings();

            // 5. Apply drawing state
            target.DrawingState?.ApplyToDrawingProperties(GetCurrentDrawingProps());

            // ActivePrefix changes only after the target state is applied. SaveActiveProfileState
            // above must run while it still names the old profile, or the target would be
            // overwritten with the old state.
            ActivePrefix = targetPrefix;

            // The store is persisted before the caches are rebuilt, so a cache failure cannot lose
            // the swap.
            SaveToDrawing(db);
            // Settings and electrical zones have changed, so colour and cable lookups must be
            // rebuilt from the new state.
            RebuildSessionCaches(db);
        }

        /// <summary>
        /// Deletes a profile and erases all its layers (and their entities).
        /// If the profile is active, switches to the first remaining profile.
        /// </summary>
        public void DeleteProfile(Database db, string prefix)
        {
            var profile = Profiles.FirstOrDefault(p => string.Equals(p.Prefix, prefix, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
                return;

            // Whether the profile was active is read before it is removed from the list.
            bool wasActive = string.Equals(ActivePrefix, prefix, StringComparison.OrdinalIgnoreCase);

            // Erase all layers and their entities for this profile
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                string scopedPrefix = prefix + "_";

                // Switch away from any layer we're about to erase
                db.Clayer = db.LayerZero;

                // Any layer starting with "<prefix>_" is removed, including layers that are not in
                // the scoped list.
                foreach (ObjectId id in lt)
                {
                    var ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr.Name.StartsWith(scopedPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Entities are erased before their layer, since a layer that still has
                        // entities cannot be erased. Every block table record is scanned.
                        EraseEntitiesOnLayer(db, tr, ltr.Name);
                        ltr.UpgradeOpen();
                        ltr.Erase();
                    }
                }

                tr.Commit();
            }

            // The profile is removed from the list only after its layers are gone.
            Profiles.Remove(profile);

            if (wasActive)
            {
                // The first remaining profile in list order becomes active. The prefix is null
                // when none remain, which turns off prefixing.
                ActivePrefix = Profiles.Count > 0 ? Profiles[0].Prefix : null;
                if (!string.IsNullOrEmpty(ActivePrefix))
                {
                    // This only thaws the new active profile's layers. Other profiles keep their
                    // frozen state.
                    SetProfileLayersFrozen(db, ActivePrefix, false);
                    var newActive = Profiles.FirstOrDefault(p => string.Equals(p.Prefix, ActivePrefix, StringComparison.OrdinalIgnoreCase));
                    // Only the settings of the new active profile are applied here.
                    newActive?.Settings?.ApplyToSettings();
                }
            }

            SaveToDrawing(db);
            RebuildSessionCaches(db);
        }

        /// <summary>Returns the currently active profile, or null.</summary>
        public DesignProfile GetActiveProfile()
        {
            if (string.IsNullOrEmpty(ActivePrefix))
                return null;
            return Profiles.FirstOrDefault(p => string.Equals(p.Prefix, ActivePrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Renames a profile (display name only; prefix and layers unchanged).</summary>
        public void RenameProfile(Database db, string prefix, string newName)
        {
            var profile = Profiles.FirstOrDefault(p => string.Equals(p.Prefix, prefix, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
                throw new ArgumentException("Profile '" + prefix + "' not found.");
            // Settings.Name is kept in step, because SaveActiveProfileState rebuilds the settings
            // under the profile's Name.
            profile.Name = newName;
            if (profile.Settings != null)
                profile.Settings.Name = newName;
            SaveToDrawing(db);
        }

        /// <summary>
        /// Captures the current settings and drawing state into the active profile.
        /// Call this before switching profiles or after modifying settings.
        /// </summary>
        private void SaveActiveProfileState()
        {
            var active = GetActiveProfile();
            if (active != null)
            {
                // The settings are rebuilt from current settings under the profile's existing
                // name, replacing what was stored.
                active.Settings = ProjectPreset.FromCurrentSettings(active.Name);
                active.DrawingState = DrawingStateSnapshot.FromDrawingProperties(GetCurrentDrawingProps());
            }
        }

        /// <summary>
        /// Freezes or thaws all layers belonging to a profile prefix.
        /// Uses LayerTableRecord.IsFrozen which is a pure DB write -- no UI bridge needed.
        /// When freezing, ensures the current layer is switched to LayerZero first
        /// to avoid eESetInvalidLayer errors. When thawing, sets the first
        /// layer of the profile as current if Layer 0 is current.
        /// </summary>
        private void SetProfileLayersFrozen(Database db, string prefix, bool frozen)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Ensure current layer is not one being frozen — switch to Layer 0 first
                if (frozen)
                {
                    // The current layer cannot be frozen, so it is moved to layer 0 before any
                    // profile layer is frozen.
                    db.Clayer = db.LayerZero;
                }

                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                string scopedPrefix = prefix + "_";

                foreach (ObjectId id in lt)
                {
                    var ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr.Name.StartsWith(scopedPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        ltr.UpgradeOpen();
                        // Only the IsFrozen flag is set, so layer visibility is changed without
                        // running a command.
                        ltr.IsFrozen = frozen;

                        // When thawing, set as current layer if this is the first profile layer in the list
                        if (!frozen && db.Clayer == db.LayerZero)
                        {
                            // The first matching layer in table order becomes current, but only
                            // while layer 0 is current. After a freeze step this is always the
                            // case.
                            db.Clayer = id;
                        }
                    }
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Renames existing design layers to include the profile prefix.
        /// Called when creating the first profile on an existing drawing.
        /// </summary>
        private void AdoptExistingLayers(Database db, string prefix)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The table is opened for write because layers are renamed inside this loop.
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;

                foreach (string baseName in DesignProfile.ProfileScopedLayers)
                {
                    if (lt.Has(baseName))
                    {
                        string newName = prefix + "_" + baseName;
                        // An existing prefixed layer is not overwritten. The plain layer is then
                        // left as it is.
                        if (!lt.Has(newName))
                        {
                            // Get and rename the layer
                            ObjectId layerId = lt[baseName];
                            var layerEntry = tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                            layerEntry.Name = newName;
                        }
                    }
                }

                // Also rename layers from Settings that match base names
                var settings = Settings.Default;
                // Settings layer names get the same renaming, subject to the skips in
                // RenameLayerIfExists.
                RenameLayerIfExists(tr, lt, settings.StringLayer, prefix);
                RenameLayerIfExists(tr, lt, settings.HomeRunLayer, prefix);
                RenameLayerIfExists(tr, lt, settings.PanelGroupLayer, prefix);

                tr.Commit();
            }
        }

        /// <summary>
        /// Renames a layer to include the profile prefix if it exists and hasn't
        /// been renamed yet. Skips already-scoped base layer names and
        /// layer names containing an underscore.
        /// </summary>
        private void RenameLayerIfExists(Transaction tr, LayerTable lt, string baseName, string prefix)
        {
            if (string.IsNullOrEmpty(baseName))
                return;
            // Skip if this is already a base-scoped layer name (e.g. user didn't rename Settings)
            if (_baseScopedLayers.Contains(baseName))
                return;
            // Skip if already prefixed with any profile letter (e.g. "A_String")
            if (baseName.Contains("_"))
                return;
            // A Settings name with no matching layer is skipped.
            if (!lt.Has(baseName))
                return;
            string newName = prefix + "_" + baseName;
            // As above, an existing prefixed layer is never replaced.
            if (lt.Has(newName))
                return;
            ObjectId layerId = lt[baseName];
            var layerEntry = tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
            layerEntry.Name = newName;
        }

        /// <summary>
        /// Erases all entities on the specified layer across all block table records.
        /// </summary>
        private static void EraseEntitiesOnLayer(Database db, Transaction tr, string layerName)
        {
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

            // Model space, paper space layouts and block definitions are all scanned.
            foreach (ObjectId btrId in bt)
            {
                var ms = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId entId in ms)
                {
                    var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (ent != null && string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current drawing's DrawingPropertiesJson, or null on failure.
        /// </summary>
        private static DrawingPropertiesJson GetCurrentDrawingProps()
        {
            try
            {
                // Any failure returns null, and callers then treat the state as defaults or skip
                // applying it.
                return new DrawingProperties().Default;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds document-level session caches after a profile swap so
        /// string color lookups (CurrentFactor, FactorColor) reflect the
        /// new profile's electrical zones.
        /// </summary>
        private static void RebuildSessionCaches(Database db)
        {
            try
            {
                // Reset string color cache so GetWireColor rebuilds from
                // the new profile's electrical zone data on next access
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Reading all inverters again refreshes the document's colour data from the
                    // newly applied electrical zones.
                    var handler = new DocumentEventHandler();
                    handler.GetAllInverters(doc);
                }

                // Reset wire cost and tag caches so they load from the new profile's layer names
                App.gCableDictionary = null;
                App.gTagDictionary = null;
            }
            catch
            {
                // Non-critical — caches will rebuild on next access
            }
        }

        /// <summary>
        /// Persists the profile store to the drawing's named objects dictionary extension dictionary.
        /// Stores as an Xrecord under key "LEAF-DESIGN-PROFILES".
        /// </summary>
        public void SaveToDrawing(Database db)
        {
            if (_storeUnreadable)
                throw new InvalidOperationException(StoreUnreadableMessage);

            var store = new DesignProfileStore
            {
                Version = 1,
                ActivePrefix = ActivePrefix,
                Profiles = Profiles
            };

            // The store holds the live Profiles list, so the JSON always reflects current
            // in-memory profiles.
            string json = JsonConvert.SerializeObject(store);
            if (string.IsNullOrEmpty(json))
                return;

            // An open-close transaction lets this run outside a command transaction.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    if (nod == null)
                        return;

                    // Profiles are kept in the NOD's extension dictionary, not as a NOD entry.
                    // LoadFromDrawing reads the same place.
                    ObjectId dictId = nod.ExtensionDictionary;
                    if (dictId == ObjectId.Null)
                    {
                        nod.CreateExtensionDictionary();
                        dictId = nod.ExtensionDictionary;
                    }

                    var extDict = tr.GetObject(dictId, OpenMode.ForWrite) as DBDictionary;

                    // Remove existing entry
                    if (extDict.Contains(DictionaryKey))
                        extDict.Remove(DictionaryKey);

                    var xrec = new Xrecord();
                    var rb = new ResultBuffer();
                    // The whole store goes into one string value, and LoadFromDrawing reads only
                    // values[0] with this code.
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, json));
                    xrec.Data = rb;

                    // SetAt adds the object to the database. AddNewlyCreatedDBObject then ties it
                    // to this transaction.
                    extDict.SetAt(DictionaryKey, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
                catch
                {
                    // Failures writing the profile store are passed to the caller
                    throw;
                }

                // Commit runs only when every write above succeeded.
                tr.Commit();
            }

            // Update cache with the manager we just saved — never create a disposable copy
            _cache[db.UnmanagedObject] = this;
        }

        /// <summary>
        /// Loads the profile store from the drawing's named objects dictionary extension dictionary.
        /// Returns an empty manager if no profiles are stored (backward compatible with projects that don't have profiles).
        /// </summary>
        public static DesignProfileManager LoadFromDrawing(Database db)
        {
            // An empty manager is returned for drawings without profiles, so ActivePrefix is null
            // and no layer is prefixed.
            var store = new DesignProfileManager();

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null)
                        return store;

                    ObjectId dictId = nod.ExtensionDictionary;
                    if (dictId == ObjectId.Null)
                        return store;

                    var extDict = tr.GetObject(dictId, OpenMode.ForRead) as DBDictionary;
                    if (!extDict.Contains(DictionaryKey))
                        return store;

                    ObjectId xrecId = extDict.GetAt(DictionaryKey);
                    var xrec = tr.GetObject(xrecId, OpenMode.ForRead) as Xrecord;
                    if (xrec == null)
                        return store;

                    ResultBuffer rb = xrec.Data;
                    if (rb == null)
                        return store;

                    TypedValue[] values = rb.AsArray();
                    // Any missing piece along the path returns the empty manager, not an error.
                    if (values == null || values.Length < 1)
                        return store;

                    TypedValue data = values[0];
                    // Only a string value of code 1000 in the first slot is accepted, matching
                    // SaveToDrawing.
                    if (data.TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                        return store;

                    string json = (string)data.Value;
                    var loaded = JsonConvert.DeserializeObject<DesignProfileStore>(json);
                    if (loaded != null)
                    {
                        store.ActivePrefix = loaded.ActivePrefix;
                        // A null profile list in the JSON becomes empty, so Profiles is never null
                        // after load.
                        store.Profiles = loaded.Profiles ?? new List<DesignProfile>();
                    }
                }
                catch
                {
                    // Return empty store on any failure, marked so that a save does not
                    // overwrite the stored profiles it could not read
                    store._storeUnreadable = true;
                }
                finally
                {
                    // Commit runs on every path, including the early returns inside try.
                    tr.Commit();
                }
            }

            return store;
        }
    }
}
