using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace ObteVio
{
    public partial class StringHomeRunCmd
    {
        /// <summary>
        /// The string data payload (LeafStringData.StringData as JSON): the given strings, or
        /// every string in the drawing when none are given, grouped by the panel group whose
        /// outline holds the string's start block. Each string carries its polyline handle and its
        /// start and end blocks with their positions. Strings outside every outline share one
        /// group with an empty handle. The cloud inverter placement request is built on it.
        /// </summary>
        public string GetStringData(List<Cable> strings = null)
        {
            if (strings == null) strings = GetStrings(true);
            var data = new LeafStringData.StringData();
            var groupsByHandle = new Dictionary<string, LeafStringData.Group>(StringComparer.OrdinalIgnoreCase);
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // GetStringPanelGroupData looks the start block up in these outlines.
                mGroupPolylinePanelGroupDataDictionary = new Dictionary<Polyline, PanelGroupData>();
                foreach (PanelGroupData pgd in new BranchCmd(false).GetPanelGroupData(tr))
                {
                    foreach (Polyline outline in pgd.GetPolylineOutlines(tr))
                    {
                        if (!mGroupPolylinePanelGroupDataDictionary.ContainsKey(outline))
                            mGroupPolylinePanelGroupDataDictionary.Add(outline, pgd);
                    }
                }

                foreach (Cable cable in strings)
                {
                    if (cable?.mCableData == null) continue;
                    PanelGroupData pg = GetStringPanelGroupData(tr, cable.mCableData.mFromHandle);
                    string groupHandle = pg?.handle ?? "";
                    if (!groupsByHandle.TryGetValue(groupHandle, out LeafStringData.Group group))
                    {
                        group = new LeafStringData.Group(groupHandle, pg?.name ?? "");
                        groupsByHandle.Add(groupHandle, group);
                        data.groups.Add(group);
                    }

                    var entry = new LeafStringData.String(cable.mHandle);
                    Point2d? start = GetStringEndpoint(tr, cable.mCableData.mFromHandle);
                    if (start.HasValue) entry.startPoint = new LeafStringData.Point(cable.mCableData.mFromHandle, start.Value);
                    Point2d? end = GetStringEndpoint(tr, cable.mCableData.mToHandle);
                    if (end.HasValue) entry.endPoint = new LeafStringData.Point(cable.mCableData.mToHandle, end.Value);
                    group.strings.Add(entry);
                }
                tr.Commit();
            }
            return JsonConvert.SerializeObject(data);
        }
    }
}
