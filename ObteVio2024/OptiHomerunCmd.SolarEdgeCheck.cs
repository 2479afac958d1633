// Members that only 009's copy of OptiHomerunCmd has, copied from ObteVio2024/LeftOut/OptiHomerunCmd.L2FeederRouting.cs (010's copy is the one built).
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObteVio
{
    public partial class OptiHomerunCmd
    {
        /// <summary>
        /// Whether the inverter type assigned to this inverter number in the
        /// drawing properties is a SolarEdge model.
        /// </summary>
        private bool IsInverterSolarEdge(int inverterNumber)
        {
            if (inverterNumber <= 0) return false;
            try
            {
                var props = mDrawingProperties?.Default;
                if (props?.InverterTypeAssignments == null || props.InverterTypes == null)
                    return false;
                if (!props.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeKey))
                    return false;
                return props.InverterTypes.TryGetValue(typeKey, out var config)
                    && config != null && config.IsSolarEdge;
            }
            catch
            {
                return false;
            }
        }
    }
}
