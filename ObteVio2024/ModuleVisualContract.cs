/*
 * Cable type labels as exact display text, including spaces and casing, and the visual elements of
 * a module drawing, each with a fixed integer value. The labels are matched as whole strings, so
 * the constants should be used rather than text built at run time.
 */
using System;

namespace ObteVio
{
    public static class CableType
    {
        public const string String = "String";
        public const string HomeRunStart = "Start Homerun";
        public const string HomeRunEnd = "End Homerun";
        public const string Feeder = "Feeder";
    }

    public enum ModuleVisualElement
    {
        CombinerBoxBlock = 0,
        CentralInverterBlock = 1,
        StringPolylineWidth = 2,
        StringTagText = 3,
        PanelGroupLabelText = 4,
        OptimizerBlock = 5,
        HomerunCableWidth = 6,
        TrackerOutlineWidth = 7,
        StringInverterBlock = 8,
    }
}
