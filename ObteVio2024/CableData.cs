/*
 * Describes one drawn cable by its type, circuit label, polyline handle, two end handles, circuit
 * text handle, a panel count text, panel handles and a voltage drop result object. Both
 * constructors upper-case the four handles, so the stored handles share one casing whatever was
 * passed in. Each constructor also creates an empty panel list and new results, and Copy builds on
 * the second constructor.
 */
using System.Collections.Generic;

namespace ObteVio
{
    public class CableData
    {
        public string mCableType { get; }
        /// <summary>
        /// Settable, unlike the type and the handles, which are fixed at construction.
        /// </summary>
        public string mCircuit { get; set; }

        public string mPolylineHandle { get; }
        public string mFromHandle { get; }
        public string mToHandle { get; }
        public string mCircuitTextHandle { get; }

        public VoltageDropResults vdResults { get; set; }

        public string mNumPanels { get; set; }
        public List<string> mPanelHandles { get; set; }

        /// <summary>
        /// Every handle argument must be non-null, since ToUpper is called on each; the panel count
        /// defaults to "NA".
        /// </summary>
        public CableData(string which, string circuit, string polylineHandle,
            string fromHandle, string toHandle, string circuitTextHandle)
        {
            mCableType = which;
            mCircuit = circuit;
            mPolylineHandle = polylineHandle.ToUpper();
            mFromHandle = fromHandle.ToUpper();
            mToHandle = toHandle.ToUpper();
            mCircuitTextHandle = circuitTextHandle.ToUpper();
            vdResults = new VoltageDropResults();
            mNumPanels = "NA";
            mPanelHandles = new List<string>();
        }

        /// <summary>
        /// Same as the constructor above, except that numPanels is stored as given instead of "NA".
        /// </summary>
        public CableData(string which, string circuit, string polylineHandle,
            string fromHandle, string toHandle, string circuitTextHandle, string numPanels)
        {
            mCableType = which;
            mCircuit = circuit;
            mPolylineHandle = polylineHandle.ToUpper();
            mFromHandle = fromHandle.ToUpper();
            mToHandle = toHandle.ToUpper();
            mCircuitTextHandle = circuitTextHandle.ToUpper();
            vdResults = new VoltageDropResults();
            mNumPanels = numPanels;
            mPanelHandles = new List<string>();
        }

        // Copy with its own panel handle list and fresh voltage drop results.
        public static CableData Copy(CableData otherCableData)
        {
            // Handles taken from an existing instance are already upper case, so upper-casing them
            // again leaves them unchanged; a null panel list in the source becomes an empty one.
            return new CableData(otherCableData.mCableType,
                otherCableData.mCircuit, otherCableData.mPolylineHandle,
                otherCableData.mFromHandle, otherCableData.mToHandle,
                otherCableData.mCircuitTextHandle, otherCableData.mNumPanels)
            {
                mPanelHandles = otherCableData.mPanelHandles == null
                    ? new List<string>() : new List<string>(otherCableData.mPanelHandles)
            };
        }
    }
}
