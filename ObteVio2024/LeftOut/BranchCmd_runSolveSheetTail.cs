/*
 * Holds the state and helper functions for the tail of a sheet solve. It covers a one-time outcome
 * report, cable-to-zone pairs, zone point lookups by handle, centroid averaging, inverter
 * positions, and string numbers for inverter slots. Each lookup indexes its dictionary directly,
 * so a missing key throws KeyNotFoundException. The dictionaries must therefore be filled before
 * the lookups run. Each delegate field is filled from its matching method on first use and reused
 * after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Windows = System.Windows;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class mi
        {
            public CommandOutcome addAllOutcome;

            public bool addAllOutcomeShown;

            public BranchCmd dwy;

            public System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<System.ValueTuple<double, double>>> zonePointsByHandle;

            public System.Collections.Generic.Dictionary<string, System.ValueTuple<double, double>> zoneCentroidsByHandle;

            public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, double>> inverterDetailDictionary;

            public System.Func<Cable, System.Collections.Generic.IReadOnlyList<System.ValueTuple<double, double>>> dwz;

            public System.Func<string, System.Collections.Generic.IEnumerable<System.ValueTuple<double, double>>> dxa;
            public System.Func<string, System.Collections.Generic.IEnumerable<System.ValueTuple<double, double>>> dxb;

            public System.Func<string, double> dxc;
            public System.Func<string, double> dxd;

            public System.Func<ZoneInverterSlot, System.Collections.Generic.IEnumerable<int>> dxe;

            /// <summary>
            /// addAllOutcomeShown limits the report to once per instance. A null outcome returns
            /// without setting the flag, so a later call still reports it once addAllOutcome is
            /// set.
            /// </summary>
            internal void dxf()
            {
                if (addAllOutcome == null || addAllOutcomeShown)
                {
                    return;
                }
                addAllOutcomeShown = true;
                CommandOutcomeReporter.ShowAndTrack(addAllOutcome);
            }

            /// <summary>
            /// Pairs the cable's handle with the electrical zone BranchCmd works out for it.
            /// </summary>
            internal KeyValuePair<string, string> dxg(Cable cable)
            {
                return new KeyValuePair<string, string>(cable.mHandle, dwy.GetElectricalZoneForCable(cable));
            }

            internal IReadOnlyList<System.ValueTuple<double, double>> dxh(Cable c)
            {
                return zonePointsByHandle[c.mHandle];
            }

            /// <summary>
            /// Flattens the zone points of every handle in the bucket into one list, in bucket
            /// order; duplicate handles contribute their points twice.
            /// </summary>
            internal IReadOnlyList<System.ValueTuple<double, double>> dxi(List<string> bucket)
            {
                return bucket.SelectMany(dxa ??= dxj).ToList();
            }

            internal IEnumerable<System.ValueTuple<double, double>> dxj(string handle)
            {
                return zonePointsByHandle[handle];
            }

            internal IReadOnlyList<System.ValueTuple<double, double>> dxk(List<string> bucket)
            {
                return bucket.SelectMany(dxb ??= dxl).ToList();
            }

            internal IEnumerable<System.ValueTuple<double, double>> dxl(string handle)
            {
                return zonePointsByHandle[handle];
            }

            /// <summary>
            /// Plain mean of the stored centroids, not weighted by size; e.g. centroids (0,0) and
            /// (4,2) give (2,1). An empty handles list makes Average throw
            /// InvalidOperationException.
            /// </summary>
            internal System.ValueTuple<double, double> dxm(List<string> handles)
            {
                double x = handles.Average(dxc ??= dxn);
                double y = handles.Average(dxd ??= dxo);
                return new System.ValueTuple<double, double>(x, y);
            }

            internal double dxn(string handle)
            {
                return zoneCentroidsByHandle[handle].Item1;
            }

            internal double dxo(string handle)
            {
                return zoneCentroidsByHandle[handle].Item2;
            }

            /// <summary>
            /// Filters inverter indices down to those with stored details, so that dxq can then
            /// read them. dxq also needs the inner keys x and y to be present.
            /// </summary>
            internal bool dxp(int index)
            {
                return inverterDetailDictionary.ContainsKey(index);
            }

            internal System.ValueTuple<double, double> dxq(int index)
            {
                return new System.ValueTuple<double, double>(inverterDetailDictionary[index]["x"], inverterDetailDictionary[index]["y"]);
            }

            /// <summary>
            /// Writes the message as given; no newline is added.
            /// </summary>
            internal void dxr(string message)
            {
                dwy.mWriter.WriteMessage(message);
            }

            /// <summary>
            /// Gives Strings consecutive one-based string numbers, starting just after the strings
            /// of the MPPTs before FirstMppt; e.g. FirstMppt 2, 4 strings per MPPT and Strings 3
            /// give 9, 10, 11.
            /// </summary>
            internal IEnumerable<int> dxs(ZoneInverterSlot slot)
            {
                return Enumerable.Range(slot.FirstMppt * dwy.mSettings.StringsPerMppt + 1, slot.Strings);
            }
        }
    }
}
