using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// BranchCmd members its other parts call and no part declares: panel definition from a picked
    /// entity, the module count on the panel layer, the pre-selection reset, and the string
    /// look-ups of the string commands.
    /// </summary>
    public partial class BranchCmd
    {
        /// <summary>Panel definition of a panel block or rectangle polyline for this drawing's design.</summary>
        private PanelDef CreatePanelDef(Transaction tr, ObjectId id)
        {
            if (id.IsNull || id.IsErased) return null;
            return ChoosePanelDefinition(tr, id, mInstallationDesign);
        }

        /// <summary>
        /// Counts model-space entities of the listed DXF types ("INSERT", "LWPOLYLINE",
        /// "POLYLINE_3D") on the panel layer, chosen as the panel selection chooses it: layers
        /// containing the name fragment when one is set, else the module layer, else any layer.
        /// </summary>
        private int CountModuleLikeEntitiesOnLayer(Transaction tr, string moduleLayer, string dxfTypes, string panelLayerContains)
        {
            var types = new HashSet<string>((dxfTypes ?? "").Split(',').Select(t => t.Trim()), StringComparer.OrdinalIgnoreCase);
            string pattern = PanelLayerFilter.Pattern(moduleLayer, panelLayerContains);
            BlockTableRecord ms = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead) as BlockTableRecord;
            int count = 0;
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                string type = ent is BlockReference ? "INSERT"
                    : ent is Polyline ? "LWPOLYLINE"
                    : ent is Polyline3d ? "POLYLINE_3D"
                    : null;
                if (type == null || !types.Contains(type)) continue;
                if (PanelLayerFilter.LayerMatches(ent.Layer, pattern)) count++;
            }
            return count;
        }

        /// <summary>Clears the editor's pre-selection; a failure leaves it as it was.</summary>
        private void TryClearPreselection()
        {
            try
            {
                mDoc?.Editor.SetImpliedSelection(new ObjectId[0]);
            }
            catch (System.Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.TryClearPreselection");
            }
        }

        /// <summary>
        /// The string, homerun or feeder cable an entity belongs to: a polyline from its own
        /// XData, any other entity (start or end block, circuit text) through the cable whose
        /// record names its handle. Null when it belongs to none.
        /// </summary>
        private Cable ResolveCableFromEntity(Transaction tr, Entity entity)
        {
            if (entity == null) return null;
            if (entity is Polyline polyline) return CreateCableFromPolyline(polyline);

            GetCableAndCircuitDictionaries(mDb, tr);
            string handle = entity.Handle.ToString().ToUpperInvariant();
            if (App.gCableDictionary == null) return null;
            foreach (string cableType in App.gCableDictionary.Keys.ToList())
            {
                Cable cable = FindCableByHandle(cableType, handle);
                if (cable != null) return cable;
            }
            return null;
        }

        /// <summary>
        /// True when the data is a string whose polyline is still in the drawing; otherwise says
        /// which pick ("First", "Second") is not and returns false.
        /// </summary>
        private bool IsAValidString(Transaction tr, CableData cableData, string which)
        {
            if (cableData == null || cableData.mCableType != AppConstants.String)
            {
                mWriter.WriteMessage($"\n{which} selection is not a string.");
                return false;
            }
            ObjectId id = GetObjectIdFromHandle(mDb, cableData.mPolylineHandle);
            if (id.IsNull || id.IsErased || !(tr.GetObject(id, OpenMode.ForRead) is Polyline))
            {
                mWriter.WriteMessage($"\n{which} string is no longer in the drawing.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Strings for one inverter, chosen as GetStrings chooses them. Null when the user cancels
        /// the selection. More strings than maxStrings (when positive) are cut to the first
        /// maxStrings, with a message.
        /// </summary>
        private List<Cable> GetSelectedStrings(bool includeAllStrings, int? inverterNumber, bool demo, int maxStrings)
        {
            if (!includeAllStrings && !demo && !inverterNumber.HasValue)
            {
                var options = new SelectionPromptOptions { MessageForAdding = "\nSelect strings: " };
                var filter = new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") };
                SelectionResult selection = mPrompt.GetSelection(options, filter);
                if (selection.Status == PromptResultStatus.Cancel) return null;
                if (selection.Status != PromptResultStatus.OK) return new List<Cable>();

                var picked = new List<Cable>();
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in selection.ObjectIds)
                    {
                        Cable cable = CreateCableFromPolyline(tr.GetObject(id, OpenMode.ForRead) as Polyline);
                        if (cable != null && cable.mCableData.mCableType == AppConstants.String) picked.Add(cable);
                    }
                    tr.Commit();
                }
                return Limit(picked, maxStrings);
            }
            return Limit(GetStrings(includeAllStrings, inverterNumber, demo), maxStrings);
        }

        private List<Cable> Limit(List<Cable> strings, int maxStrings)
        {
            if (maxStrings > 0 && strings.Count > maxStrings)
            {
                mWriter.WriteMessage($"\n{strings.Count} strings selected; only {maxStrings} fit. The first {maxStrings} are used.");
                return strings.Take(maxStrings).ToList();
            }
            return strings;
        }
    }
}
