using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Fixed visual-size multipliers for designer-owned elements.
    /// </summary>
    public static class ModuleVisualScale
    {
        public const double CombinerBoxBlock = 1.0;
        public const double CentralInverterBlock = 3.0;
        public const double StringInverterBlock = 1.0;
        public const double StringPolylineWidth = 0.05;
        public const double StringTagText = 0.5;
        public const double PanelGroupLabelText = 1.0;
        public const double OptimizerBlock = 0.2;
        public const double HomerunCableWidth = 0.1;
        public const double TrackerOutlineWidth = 0.05;

        /// <summary>The AutoCAD ACI colours used by string strips.</summary>
        public static int[] DefaultStringColorFamily()
        {
            // A new array each call, so callers cannot alter the shared family.
            return new[] { 1, 2, 150, 3, 6, 4 };
        }

        /// <summary>Position of a colour in the string colour family; legacy colour 5 counts as 150.</summary>
        public static int StringColorPosition(int colorIndex)
        {
            // Returns -1 for a colour outside the family.
            return Array.IndexOf(DefaultStringColorFamily(),
                colorIndex == 5 ? 150 : colorIndex);
        }

        public const double InverterLabelTextFraction = 0.18;

        public static double Multiplier(ModuleVisualElement element)
        {
            switch (element)
            {
                case ModuleVisualElement.CombinerBoxBlock: return CombinerBoxBlock;
                case ModuleVisualElement.CentralInverterBlock: return CentralInverterBlock;
                case ModuleVisualElement.StringInverterBlock: return StringInverterBlock;
                case ModuleVisualElement.StringPolylineWidth: return StringPolylineWidth;
                case ModuleVisualElement.StringTagText: return StringTagText;
                case ModuleVisualElement.PanelGroupLabelText: return PanelGroupLabelText;
                case ModuleVisualElement.OptimizerBlock: return OptimizerBlock;
                case ModuleVisualElement.HomerunCableWidth: return HomerunCableWidth;
                case ModuleVisualElement.TrackerOutlineWidth: return TrackerOutlineWidth;
                // Any other element keeps its size unscaled.
                default: return 1.0;
            }
        }

        /// <summary>Classifies an inverter block by L2, combiner-box, or string role.</summary>
        public static ModuleVisualElement InverterBlockElement(
            bool isL2, bool useL2Collectors, bool useCombinerBox, bool isRoofInstallation)
        {
            // L2 always wins, then collectors or combiner boxes; otherwise roof installations use
            // string inverters and ground ones central inverters.
            if (isL2)
                return ModuleVisualElement.CentralInverterBlock;
            if (useL2Collectors || useCombinerBox)
                return ModuleVisualElement.CombinerBoxBlock;
            return isRoofInstallation
                ? ModuleVisualElement.StringInverterBlock
                : ModuleVisualElement.CentralInverterBlock;
        }

        /// <summary>
        /// Height of an inverter label, a fixed fraction of the block width.
        /// </summary>
        public static double InverterLabelTextHeight(double blockWidth)
        {
            // E.g. a block width of 10 gives label text 1.8 high.
            return blockWidth * InverterLabelTextFraction;
        }

        /// <summary>
        /// Closed square frame of the given block width, centred on the origin.
        /// </summary>
        public static IReadOnlyList<(double X, double Y)> InverterMaskFrame(double blockWidth)
        {
            if (double.IsNaN(blockWidth) || double.IsInfinity(blockWidth)
                || blockWidth <= 0)
                throw new ArgumentOutOfRangeException("blockWidth");
            double half = blockWidth / 2.0;
            // The first corner repeats at the end so the outline is closed.
            return new (double X, double Y)[]
            {
                (-half, -half), (half, -half), (half, half),
                (-half, half), (-half, -half)
            };
        }

        /// <summary>Returns the element size for the module scale; an invalid scale counts as 1.</summary>
        public static double Size(double moduleScaleDU, ModuleVisualElement element)
        {
            // E.g. a scale of 2 for OptimizerBlock gives 0.4; a zero or non-finite scale gives
            // 0.2.
            return NormalizeScale(moduleScaleDU) * Multiplier(element);
        }

        static double NormalizeScale(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0 ? 1.0 : value;
        }
    }
}
