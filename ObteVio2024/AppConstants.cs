/*
 * Shared string constants: message-box and program titles, the XData application code,
 * unassigned-circuit text, string start and end block names, and labels for home runs, strings,
 * feeders, roof and ground.
 */
namespace ObteVio
{
    public static partial class AppConstants
    {
        public const string MsgBoxTitle = "Layout Assistant";
        /// <summary>
        /// ProgramName reuses the message-box title, so both change together.
        /// </summary>
        public const string ProgramName = MsgBoxTitle;
        /// <summary>The registered application name of the plug-in's XData.</summary>
        public const string ProgramCode = "LEAF";
        public const string UnassignedCircuitText = "-";
        public const string StartBlockName = "StringStart";
        public const string EndBlockName = "StringEnd_";
        public static readonly string HomeRunStart = "Start Homerun";
        public static readonly string HomeRunEnd = "End Homerun";
        public static readonly string String = "String";
        public static readonly string Feeder = "Feeder";
        public static readonly string Roof = "Roof";
        public static readonly string Ground = "Ground";
    }
}
