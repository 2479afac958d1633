using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>The string data a polyline's LEAF cable XData holds; null for anything else.</summary>
        public CableData GetCableData(string polylineHandle, ResultBuffer xdata)
        {
            var cx = new CableXData(xdata);
            if (!cx.mValid || string.IsNullOrEmpty(polylineHandle)) return null;
            var data = new CableData(cx.mWhich, cx.mCircuit, polylineHandle, cx.mFromHandle ?? "", cx.mToHandle ?? "",
                cx.mCircuitTextHandle ?? "", cx.mNumPanels);
            data.mPanelHandles = cx.mPanelHandles ?? new List<string>();
            return data;
        }

        /// <summary>
        /// The cable of the given kind (App.gCableDictionary) that the handle names: its polyline,
        /// its start or end block, or its circuit tag. Null when none.
        /// </summary>
        public Cable FindCableByHandle(string which, string handle)
        {
            if (string.IsNullOrEmpty(handle) || App.gCableDictionary == null
                || !App.gCableDictionary.TryGetValue(which ?? "", out List<Cable> cables) || cables == null)
                return null;
            return cables.FirstOrDefault(c => c != null && (string.Equals(c.mHandle, handle, StringComparison.OrdinalIgnoreCase)
                || (c.mCableData != null && (string.Equals(c.mCableData.mFromHandle, handle, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.mCableData.mToHandle, handle, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.mCableData.mCircuitTextHandle, handle, StringComparison.OrdinalIgnoreCase)))));
        }

        /// <summary>
        /// Exchanges the circuits of two strings: each takes the other's circuit text, tag data,
        /// tag colour and string colour (polyline and start/end blocks), and the circuit in its
        /// polyline XData and in the given CableData. The panels stay where they are. False (and
        /// nothing changed) when either string's polyline or tag no longer exists.
        /// </summary>
        public bool SwapStrings(Transaction tr, CableData first, CableData second)
        {
            if (tr == null || first == null || second == null) return false;
            StringEntities a = OpenString(tr, first), b = OpenString(tr, second);
            if (a == null || b == null) return false;
            a.UpgradeOpen();
            b.UpgradeOpen();

            string contentsA = a.mTagText.Contents;
            ResultBuffer tagDataA = a.mTagText.GetXDataForApplication(AppConstants.ProgramCode);
            var tagColorA = a.mTagText.Color;
            int colorA = a.mPolyline.ColorIndex;
            string circuitA = first.mCircuit;

            a.mTagText.Contents = b.mTagText.Contents;
            a.mTagText.Color = b.mTagText.Color;
            using (ResultBuffer tagDataB = b.mTagText.GetXDataForApplication(AppConstants.ProgramCode))
                if (tagDataB != null) a.mTagText.XData = tagDataB;
            a.ColorIndex(b.mPolyline.ColorIndex);
            SetCircuit(a.mPolyline, second.mCircuit);
            first.mCircuit = second.mCircuit;

            b.mTagText.Contents = contentsA;
            b.mTagText.Color = tagColorA;
            if (tagDataA != null) b.mTagText.XData = tagDataA;
            b.ColorIndex(colorA);
            SetCircuit(b.mPolyline, circuitA);
            second.mCircuit = circuitA;
            tagDataA?.Dispose();
            return true;
        }

        private StringEntities OpenString(Transaction tr, CableData data)
        {
            if (tr == null || string.IsNullOrEmpty(data?.mPolylineHandle)) return null;
            Database db = mDb;
            ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(db, data.mPolylineHandle);
            if (id.IsNull || id.IsErased || !(tr.GetObject(id, OpenMode.ForRead, false) is Polyline polyline)) return null;
            var entities = new StringEntities(db, tr, polyline);
            return entities.mEntitiesFound ? entities : null;
        }

        private static void SetCircuit(Polyline polyline, string circuit)
        {
            var cx = new CableXData(polyline.GetXDataForApplication(AppConstants.ProgramCode));
            if (!cx.mValid) return;
            cx.mCircuit = circuit;
            polyline.XData = cx.BuildResultBufferPanels();
        }
    }
}
