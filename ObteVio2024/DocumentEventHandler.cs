using System;
using System.Collections.Generic;
using System.Linq;
using Test1;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

// Document events
namespace ObteVio
{
#pragma warning disable CS9113 // Parameter is unread.
#pragma warning disable CS9264 // Non-nullable property/field not assigned. Consider using 'new' or declaring the type as nullable
    public class DocumentEventHandler
    {
        private Dictionary<ObjectId, Point3d> mInverterInsertionPoints;

        // Documents seen by this handler.
        public static List<Document> mDocuments = new List<Document>();

        // Collection of entities for reactor registration and management
        public static List<Entity> mReactorEntities = new List<Entity>();
        private static readonly object mReactorEntitiesLock = new object();
        private static readonly object mDocumentsLock = new object();
        private const int DocumentActivationScanThrottleMs = 2000;
        private static readonly object mActivationScanLock = new object();
        private static readonly Dictionary<int, int> mLastActivationScanTicksByDatabase = new Dictionary<int, int>();
        private static readonly object mLastScannedDocumentLock = new object();
        private static Document mLastScannedDocument;

        public static Document LastScannedDocument
        {
            get
            {
                lock (mLastScannedDocumentLock)
                {
                    return mLastScannedDocument;
                }
            }
        }

        /// <summary>
        /// Registers the active document, hooks document activation and schedules
        /// the initial inverter scan for the next idle moment.
        /// </summary>
        public DocumentEventHandler()
        {
            mInverterInsertionPoints = new Dictionary<ObjectId, Point3d>();

            // Hook into events
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // Add document to the list
            lock (mDocumentsLock)
            {
                if (!mDocuments.Contains(doc))
                {
                    mDocuments.Add(doc);
                }
            }

            DrawingPerformanceOptimizer.ApplyIfNeeded(doc);

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += documentActivated;

            if (doc != null)
            {
                bool welcomeShownBeforeIdle = TryShowWelcomeBannerFirst(doc);

                // Use Application.Idle instead of BeginInvoke for better performance
                EventHandler onIdle = null;
                onIdle = (s, e) =>
                {
                    // The handler unsubscribes itself first, so it runs on exactly one Idle tick
                    // even if the body throws.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle;
                    try
                    {
                        var activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        // The scan runs only if the document is still alive and still active when
                        // AutoCAD goes idle. The user may have switched drawings between
                        // construction and the first idle tick.
                        if (InverterScanOnLoadPolicy.ShouldScanOnLoad(!doc.IsDisposed, activeDoc == doc)
                            && ShouldScanInvertersOnActivation(doc))
                        {
                            // GetAllInverters must run before
                            // BuildCableDictionariesAndLinkStrings, which walks the lists it
                            // fills.
                            GetAllInverters(doc);
                            BuildCableDictionariesAndLinkStrings(doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log but don't fail
                        System.Diagnostics.Debug.WriteLine($"[DocumentEventHandler] Error in Idle event: {ex.Message}");
                    }
                    // If the welcome dialog was already shown before idle, it is not shown again.
                    // Otherwise a second attempt is made here. Its result decides whether the
                    // palette may open.
                    bool welcomeShown = welcomeShownBeforeIdle || CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc);
                    
                    // Auto-show panel on first load (only once)
                    if (!_autoShowAttempted)
                    {
                        _autoShowAttempted = true;
                        if (!welcomeShown)
                        {
                            try
                            {
                                ObteVio.Palette.LeafPaletteSet.Show();
                            }
                            catch
                            {
                                // Silently ignore - panel may already be visible or not available
                            }
                        }
                    }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
            }
        }

        /// <summary>
        /// A new document has been activated in AutoCAD
        /// </summary>
        public void documentActivated(System.Object senderObj, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs eventArgs)
        {
            try
            {
                Document doc = eventArgs.Document;
                if (doc == null || doc.IsDisposed)
                    return;

                lock (mDocumentsLock)
                {
                    if (!mDocuments.Contains(doc))
                    {
                        mDocuments.Add(doc);
                    }
                }

                DrawingPerformanceOptimizer.ApplyIfNeeded(doc);

                lock (mReactorEntitiesLock)
                {
                    // All tracked reactor entities are dropped whenever any document activates.
                    // The Erased handlers already attached stay attached, but the Contains check
                    // in AddInverter will then attach entityErased again to the same block
                    // reference on the next scan.
                    mReactorEntities.Clear();
                }

                // Profile layer filtering in AddInverter reads this cache, so it is invalidated
                // before the idle scan rebuilds the inverter lists.
                DesignProfileManager.InvalidateCache(doc.Database);

                // Show the customer welcome dialog first so it stays modal against
                // the selected drawing before any panel/layout handoff gets focus.
                bool welcomeShownBeforeIdle = TryShowWelcomeBannerFirst(doc);

                // Use Application.Idle instead of BeginInvoke for better performance
                EventHandler onIdle = null;
                onIdle = (s, e) =>
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle;
                    try
                    {
                        if (doc.IsDisposed)
                            return;

                        // Get all inverters and perform operations
                        var activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        // The activation may be stale by idle time. Work is done only for the
                        // document that is still active, because the global inverter lists
                        // describe a single drawing.
                        if (activeDoc == null || activeDoc != doc)
                            return;

                        if (ShouldScanInvertersOnActivation(doc))
                        {
                            GetAllInverters(doc);
                            BuildCableDictionariesAndLinkStrings(doc);
                        }
                        
                        // Don't auto-refresh palette - only refresh when user clicks update icon
                        // The Idle event itself is sufficient for cable dictionaries

                        // Do not touch ordinary CHANNELID/HOMERUNID markers on workbook open.
                        // String-home-run commands and explicit refresh routines own the
                        // scan/update thresholds so opening a file cannot stall before first paint.
                        StringHomeRunCmd instance = new StringHomeRunCmd(false);
                        // This runs on every activation that reaches idle, even when the inverter
                        // scan is throttled.
                        instance.ActivateDocument();

                        bool welcomeShown = welcomeShownBeforeIdle || CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc);

                        // Check if welcome banner was shown - skip panel to avoid obscuring it
                        // Auto-show panel on first load (only once per session)
                        if (!_autoShowAttempted)
                        {
                            _autoShowAttempted = true;
                            if (!welcomeShown)
                            {
                                try
                                {
                                    ObteVio.Palette.LeafPaletteSet.Show();
                                }
                                catch
                                {
                                    // Silently ignore - panel may already be visible or not available
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log but don't fail
                        System.Diagnostics.Debug.WriteLine($"[DocumentEventHandler] Error in documentActivated Idle event: {ex.Message}");
                    }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
            }
            catch (Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackException(ex, "DocumentEventHandler.DocumentActivated");
            }
        }

        private static bool ShouldScanInvertersOnActivation(Document doc)
        {
            if (doc == null || doc.Database == null)
            {
                return false;
            }

            // The key is the database hash code, not the Database object. Two databases with equal
            // hashes share one throttle slot, and entries are never removed, so the dictionary
            // grows by one per distinct hash.
            int databaseHash = doc.Database.GetHashCode();
            int now = Environment.TickCount;
            lock (mActivationScanLock)
            {
                if (mLastActivationScanTicksByDatabase.TryGetValue(databaseHash, out int lastScanTicks))
                {
                    // Environment.TickCount wraps about every 24.9 days, so the subtraction is
                    // done unchecked and a negative gap is treated as stale. For example, last =
                    // 2147483000 and now = -2147483000 after a wrap gives an elapsed time of 1296
                    // ms, which still throttles.
                    int elapsedSinceLastScan = unchecked(now - lastScanTicks);
                    // A scan is skipped only when the last scan of the same database was between 0
                    // and 1999 ms ago. Any other gap, including a negative one after clock
                    // oddities, lets the scan run and resets the timestamp.
                    if (elapsedSinceLastScan >= 0 && elapsedSinceLastScan < DocumentActivationScanThrottleMs)
                    {
                        return false;
                    }
                }

                // The time is recorded before the scan actually runs. If the scan fails, another
                // activation within 2000 ms still skips it.
                mLastActivationScanTicksByDatabase[databaseHash] = now;
                return true;
            }
        }

        private static bool TryShowWelcomeBannerFirst(Document doc)
        {
            if (doc == null || doc.IsDisposed)
            {
                return false;
            }

            try
            {
                CustomerDwgStartupDialogPolicy.ApplyConfiguredStartupSuppression();
                return CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DocumentEventHandler] Error showing welcome banner: {ex.Message}");
                return false;
            }
        }

        public void cmdHandler(System.Object senderObj, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Rebuild the inverter and L2 collector lists from the blocks in model space
        /// </summary>
        public void GetAllInverters(Document doc)
        {
            // Clear only inverter-specific lists - NEVER clear reactor entities here
            // This prevents reactor entity collection from being wiped out
            App.gInverterList = new List<Inverter>();
            App.gL2CollectorList = new List<Inverter>();
            lock (mLastScannedDocumentLock)
            {
                // This is recorded before the scan, so it names the document the global lists were
                // last built from, even if the selection below finds nothing or throws.
                mLastScannedDocument = doc;
            }

            if (doc != null)
            {
                try
                {
                    Editor ed = doc.Editor;
                    Database db = doc.Database;

                    // Create selection filter for all inserted blocks in model space
                    TypedValue[] filterlist = new TypedValue[4]
                    {
                        new TypedValue((int)DxfCode.Operator, "<AND"),
                        new TypedValue((int)DxfCode.Start, "INSERT"),
                        new TypedValue((int)DxfCode.LayoutName, "MODEL"),
                        new TypedValue((int)DxfCode.Operator, "AND>")
                    };

                    SelectionFilter filter = new SelectionFilter(filterlist);
                    // SelectAll works on the given document's editor. If nothing matches, the
                    // status is not OK and the lists stay empty.
                    PromptSelectionResult res = ed.SelectAll(filter);

                    if (res.Status == PromptStatus.OK)
                    {
                        // Lock document for transaction
                        using (var docLock = doc.LockDocument())
                        {
                            IReadOnlyList<string> configuredInverterBlockNames = Inverter.GetConfiguredInverterBlockNames();
                            // AddInverter upgrades block references to write mode inside this
                            // transaction, so the document lock is required and the commit keeps
                            // those opens valid.
                            using (Transaction trans = db.TransactionManager.StartTransaction())
                            {
                                ObjectId[] objIdArray = res.Value.GetObjectIds();

                                foreach (ObjectId id in objIdArray)
                                {
                                    // Pass all object IDs - AddInverter will filter for valid inverter blocks
                                    AddInverter(trans, id, configuredInverterBlockNames);
                                }

                                trans.Commit();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Test1.Telemetry.Telemetry.TrackException(ex, "DocumentEventHandler.GetAllInverters");
                }
            }
        }

        /// <summary>
        /// Build cable dictionaries and link strings to inverters immediately
        /// This is DYNAMIC - called from DocumentActivated event
        /// </summary>
        public static void BuildCableDictionariesAndLinkStrings(Document doc)
        {
            // Only run for a live document that is the active one.
            if (doc == null || doc.IsDisposed)
                return;
            // Cable linking is skipped for any document that is not active, because the inverter
            // lists were built for the active one.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != doc)
                return;

            try
            {
                Database db = doc.Database;

                using (doc.LockDocument())
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        // Get cable dictionaries
                        AcadCommandBase.GetCableAndCircuitDictionaries(db, trans);

                        foreach (List<Inverter> inverters in new List<Inverter>[] { App.gInverterList, App.gL2CollectorList })
                        {
                            if (inverters == null)
                                continue;

                            // ToList takes a snapshot so that FindConnectedCables can change the
                            // global lists without breaking the enumeration. A failure on one
                            // inverter is swallowed, so the rest are still linked.
                            foreach (Inverter inverter in inverters.ToList())
                            {
                                if (inverter == null)
                                    continue;

                                try
                                {
                                    inverter.FindConnectedCables(db, trans, false);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        trans.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackException(ex, "DocumentEventHandler.BuildCableDictionariesAndLinkStrings");
            }
        }

        /// <summary>
        /// Add inverter to list if valid inverter block
        /// </summary>
        public Inverter AddInverter(Transaction trans, ObjectId id)
        {
            return AddInverter(trans, id, null);
        }

        public Inverter AddInverter(Transaction trans, ObjectId id, IEnumerable<string> configuredInverterBlockNames)
        {
            Inverter inverter = null;

            try
            {
                BlockReference br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;

                if (br != null)
                {
                    // Use centralized factory method to create and validate inverter
                    // This checks: block name, L1/L2 type detection, circuit layer name
                    inverter = Inverter.CreateFromBlockReference(trans, br, configuredInverterBlockNames);

                    if (inverter != null)
                    {
                        Database db = br.Database;
                        // When a design profile is active, a valid inverter on a layer outside the
                        // profile is neither listed nor watched for erasure, and the method
                        // returns null.
                        if (DesignProfileManager.HasActiveProfile(db)
                            && !DesignProfileManager.IsLayerInActiveProfile(db, br.Layer))
                        {
                            return null;
                        }

                        // Add to appropriate list based on device type
                        if (inverter.IsL2)
                        {
                            // L2 collector - check if already in list
                            bool id_exists = App.gL2CollectorList
                                .Any(existing => existing != null && existing.mHandle == inverter.mHandle);
                            if (!id_exists)
                            {
                                App.gL2CollectorList.Add(inverter);
                            }
                        }
                        else
                        {
                            // L1 inverter - check if already in list
                            bool id_exists = App.gInverterList
                                .Any(existing => existing != null && existing.mHandle == inverter.mHandle);
                            if (!id_exists)
                            {
                                App.gInverterList.Add(inverter);
                            }
                        }

                        // Register erasure reactor so deleting the inverter block cascades to its cables.
                        lock (mReactorEntitiesLock)
                        {
                            if (!mReactorEntities.Contains(br))
                            {
                                // The Erased event can only be attached to an object open for
                                // write. If the upgrade does not make it writable, the block is
                                // not tracked and its deletion will not cascade.
                                br.UpgradeOpen();
                                if (br.IsWriteEnabled)
                                {
                                    br.Erased += entityErased;
                                    // This second Contains check repeats the outer one under the
                                    // same lock, so it never changes the outcome.
                                    if (!mReactorEntities.Contains(br))
                                    {
                                        mReactorEntities.Add(br);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage($"\nException in AddInverter: {ex.Message}");
            }

            // When a profile or exception path is hit after creation, the returned inverter may
            // already be in a list without a reactor attached.
            return inverter;
        }

        public void entityModified(System.Object senderObj, System.EventArgs evtArgs)
        {
        }

        /// <summary>
        /// Entity we're watching for the erasure of has been erased
        /// </summary>
        public void entityErased(System.Object senderObj, Autodesk.AutoCAD.DatabaseServices.ObjectErasedEventArgs evtArgs)
        {
            try
            {
                BlockReference br = senderObj as BlockReference;
                if (br == null)
                    return;

                // Only handle if the object was actually erased
                if (evtArgs.Erased)
                {
                    // Remove from tracking list
                    lock (mReactorEntitiesLock)
                    {
                        mReactorEntities.Remove(br);
                    }
                }
                else
                {
                    return; // Not an erase event
                }

                // Get the database from the block reference
                Database Db = br.Database;
                if (Db == null || Db.IsDisposed)
                    return;

                // Find the document that owns this database
                Document doc = null;
                // The owning document is found by database identity, because an erased object
                // carries only its Database.
                foreach (Document document in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (ReferenceEquals(document.Database, Db))
                    {
                        doc = document;
                        break;
                    }
                }

                if (doc == null || doc.IsDisposed)
                {
                    return;
                }

                // Get editor for messages (only if needed for error reporting)
                Editor ed = doc.Editor;
                Color tagcolor = AcadCommandBase.GetColorFromDescription(new DrawingProperties().Default.TagColor);

                // Only handle erasures in the active document
                Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                bool isActiveDoc = (doc == activeDoc);
                // Cascades run only in the active document, so erasures in background drawings
                // leave their cables untouched and the inverter stays listed.
                if (!isActiveDoc)
                {
                    return;
                }

                // Get handle of erased entity
                Handle h = br.Handle;
                // Handles are compared in upper case to match the form stored in mHandle.
                string handleStr = h.ToString().ToUpper();

                // Check if this is an L2 collector
                Inverter l2CollectorToRemove = null;
                // L2 collectors are checked first. A handle found there returns early and never
                // reaches the L1 branch.
                foreach (Inverter collector in App.gL2CollectorList)
                {
                    if (collector.mHandle == handleStr)
                    {
                        l2CollectorToRemove = collector;
                        break;
                    }
                }

                if (l2CollectorToRemove != null)
                {
                    // Handle L2 collector deletion
                    using (var docLock = doc.LockDocument())
                    {
                        // An open-close transaction is used because this runs inside an Erased
                        // notification, possibly while another transaction is active.
                        using (Transaction trans = Db.TransactionManager.StartOpenCloseTransaction())
                        {
                            try
                            {
                                // Find connected feeder cables
                                l2CollectorToRemove.FindConnectedFeederCables(Db, trans);

                                // Delete feeder cables
                                foreach (Cable cable in l2CollectorToRemove.mFeederCables)
                                {
                                    Entity ent = trans.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Entity;
                                    if (ent != null)
                                    {
                                        ent.Erase();
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage("\nException in entityErased (L2): " + ex.Message);
                            }

                            // The transaction is committed even after an exception, so any feeder
                            // cables erased before the failure stay erased.
                            trans.Commit();
                        }
                    }

                    // Remove from list
                    App.gL2CollectorList.Remove(l2CollectorToRemove);
                    return;
                }

                // Check if this is an L1 inverter
                Inverter inverterToRemove = null;
                foreach (Inverter inverter in App.gInverterList)
                {
                    if (inverter.mHandle == handleStr)
                    {
                        inverterToRemove = inverter;
                        break;
                    }
                }

                // If inverter found in list, clean up associated cables
                if (inverterToRemove != null)
                {
                    using (var docLock = doc.LockDocument())
                    {
                        using (Transaction trans = Db.TransactionManager.StartOpenCloseTransaction())
                        {
                            try
                            {
                                // Find and delete connected cables
                                inverterToRemove.FindConnectedCables(Db, trans);

                                // Delete Home Run cables
                                foreach (Cable cable in inverterToRemove.mHomeRuns)
                                {
                                    Entity ent = trans.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Entity;
                                    if (ent != null)
                                    {
                                        ent.Erase();
                                    }
                                }

                                // Delete or update String cables - use StringEntities helper for consistency
                                foreach (Cable cable in inverterToRemove.mStrings)
                                {
                                    Polyline ply = trans.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                                    if (ply != null)
                                    {
                                        StringEntities stringEnt = new StringEntities(Db, trans, ply);
                                        if (stringEnt.mEntitiesFound)
                                        {
                                            // Upgrade to OpenMode.ForWrite before modifying
                                            stringEnt.UpgradeOpen();

                                            // Reset circuit to "-"
                                            CableXData panelXData = new CableXData(ply.GetXDataForApplication("LEAF"));
                                            // A circuit of "-" together with inverter and string
                                            // numbers of 0 marks the string as unassigned. The
                                            // polyline XData, the tag XData, the tag text and the
                                            // in-memory CableData are all set so they agree.
                                            panelXData.mCircuit = "-";
                                            ply.XData = panelXData.BuildResultBufferPanels();

                                            // Set color to cable/circuit color
                                            stringEnt.ColorIndex(254);

                                            // Update tag text
                                            stringEnt.mTagText.Color = tagcolor;
                                            stringEnt.mTagText.Contents = "-";
                                            TagXData tagData = new TagXData(stringEnt.mTagText.GetXDataForApplication("LEAF"));
                                            tagData.mInverterNumber = 0;
                                            tagData.mStringNumber = 0;
                                            stringEnt.mTagText.XData = tagData.BuildResultBuffer();

                                            // Update CableData circuit to match
                                            cable.mCableData.mCircuit = "-";
                                        }
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage("\nException in entityErased: " + ex.Message);
                            }

                            // This commit also runs after a partial failure, keeping whatever
                            // cables were already erased or reset.
                            trans.Commit();
                        }
                    }

                    // Remove from list
                    App.gInverterList.Remove(inverterToRemove);
                }
            }
            catch
            {
                // Silently ignore errors in event handler to prevent crashes
            }
        }

        /// <summary>
        /// Entity has been opened for modification
        /// </summary>
        public void entityOpenedForModify(System.Object senderObj, System.EventArgs evtArgs)
        {
        }
        private static bool _autoShowAttempted = false;
    }
#pragma warning restore CS9264 // Non-nullable property/field not assigned. Consider using 'new' or declaring the type as nullable
#pragma warning restore CS9113 // Parameter is unread.
}
