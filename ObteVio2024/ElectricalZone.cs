using System.Collections.Generic;

namespace ObteVio {
    /// <summary>
    /// A named spatial region containing panels that share a common inverter
    /// and optimizer configuration. Used for zone-aware electrical sizing.
    /// </summary>
    public class ElectricalZone {
        public string Name { get; set; }
        public int ColorIndex { get; set; }
        public string InverterModelName { get; set; }
        /// <summary>
        /// Optional secondary inverter model for zone B. Empty when the zone is single-inverter-model.
        /// </summary>
        public string InverterModelNameB { get; set; }
        public string ModuleName { get; set; }
        public string StringSizerInputLabel { get; set; }
        public string StringSizerOutputLabel { get; set; }
        public int InverterCountA { get; set; }

        /// <summary>
        /// Inverter count for the secondary model (zone B). Zero when the zone is single-model.
        /// </summary>
        public int InverterCountB { get; set; }

        /// <summary>
        /// Combined inverter count across both models (zone A + B).
        /// </summary>
        public int InverterCount {
            // The total is always the sum of A and B, so a value written through the setter is not
            // necessarily what the getter returns.
            get { return InverterCountA + InverterCountB; }
            // The setter only seeds A when both counts are zero; otherwise the value is ignored,
            // so this property cannot be used to reset counts.
            set {
                // Legacy compatibility for older JSON payloads that did not include A/B fields.
                if (InverterCountA == 0 && InverterCountB == 0 && value > 0) InverterCountA = value;
            }
        }
        public double DcAcRatio { get; set; }
        public int ModulesForA { get; set; }
        public int ModulesForB { get; set; }
        public double DcAcRatioA { get; set; }
        public double DcAcRatioB { get; set; }
        public string OptimizerModelName { get; set; }
        public int PanelsInSequence { get; set; }
        public int PanelsInSequenceB { get; set; }
        public string StringSizerResponse { get; set; }
        public List<string> PanelHandles { get; set; }

        /// <summary>
        /// Handle of the closed boundary polyline owned by this zone.
        /// Empty until the user sketches a boundary.
        /// </summary>
        public string BoundaryHandle { get; set; }

        /// <summary>True when the worst-case cold Voc per string stays within the inverter's
        /// MaxDcVoltage; null when sizing has not yet run for this zone.</summary>
        public bool? VocColdPasses { get; set; }

        /// <summary>True when the user has explicitly accepted a Voc-cold override for
        /// this zone.</summary>
        public bool VocColdOverrideAccepted { get; set; }

        /// <summary>Suggested max panels-in-series that satisfies MaxDcVoltage at the
        /// engineer-chosen cold-temperature assumption. Zero when sizing has not run.</summary>
        public int VocColdSuggestedStringLength { get; set; }

        /// <summary>Per-module Voc value at the chosen cold-temperature assumption.
        /// Zero when sizing has not run.</summary>
        public double VocColdPerModule { get; set; }

        /// <summary>Computed string voltage at the chosen string length and
        /// assumed cold temperature. Zero when sizing has not run.</summary>
        public double VocColdStringVoltage { get; set; }

        /// <summary>MaxDcVoltage limit copied from the inverter at last sizing run.
        /// Zero when sizing has not run.</summary>
        public double VocColdMaxDcVoltage { get; set; }

        /// <summary>
        /// String members start as empty strings and the list starts empty, so the UI and the JSON
        /// code never see nulls on a new zone.
        /// </summary>
        public ElectricalZone() {
            Name = "";
            ColorIndex = 1;
            InverterModelName = "";
            InverterModelNameB = "";
            ModuleName = "";
            StringSizerInputLabel = "";
            StringSizerOutputLabel = "";
            InverterCountA = 0;
            InverterCountB = 0;
            DcAcRatio = 0.0;
            OptimizerModelName = "";
            PanelsInSequence = 0;
            PanelsInSequenceB = 0;
            StringSizerResponse = "";
            // A null value here means sizing has not run, which is different from a failed check.
            VocColdPasses = null;
            VocColdOverrideAccepted = false;
            VocColdSuggestedStringLength = 0;
            VocColdPerModule = 0.0;
            VocColdStringVoltage = 0.0;
            VocColdMaxDcVoltage = 0.0;
            PanelHandles = new List<string>();
            BoundaryHandle = "";
        }

        /// <summary>
        /// Clears all panel assignments and the boundary handle.
        /// </summary>
        public void ClearPanelAssignments() {
            // A null list can arrive from JSON, so it is replaced with a new one rather than
            // cleared.
            if (PanelHandles == null)
                PanelHandles = new List<string>();
            else
                PanelHandles.Clear();
            BoundaryHandle = "";
        }

        /// <summary>
        /// Creates a deep copy of this zone. Safe to call from the background thread.
        /// </summary>
        public ElectricalZone DeepCopy() {
            // The handle list is copied so that changes to the copy do not affect the original.
            // The other members are strings or values and are copied directly.
            return new ElectricalZone {
                Name = Name,
                ColorIndex = ColorIndex,
                InverterModelName = InverterModelName,
                InverterModelNameB = InverterModelNameB,
                ModuleName = ModuleName,
                StringSizerInputLabel = StringSizerInputLabel,
                StringSizerOutputLabel = StringSizerOutputLabel,
                InverterCountA = InverterCountA,
                InverterCountB = InverterCountB,
                DcAcRatio = DcAcRatio,
                ModulesForA = ModulesForA,
                ModulesForB = ModulesForB,
                DcAcRatioA = DcAcRatioA,
                DcAcRatioB = DcAcRatioB,
                OptimizerModelName = OptimizerModelName,
                PanelsInSequence = PanelsInSequence,
                PanelsInSequenceB = PanelsInSequenceB,
                StringSizerResponse = StringSizerResponse,
                VocColdPasses = VocColdPasses,
                VocColdOverrideAccepted = VocColdOverrideAccepted,
                VocColdSuggestedStringLength = VocColdSuggestedStringLength,
                VocColdPerModule = VocColdPerModule,
                VocColdStringVoltage = VocColdStringVoltage,
                VocColdMaxDcVoltage = VocColdMaxDcVoltage,
                PanelHandles = new List<string>(PanelHandles ?? new List<string>()),
                BoundaryHandle = BoundaryHandle
            };
        }
    }
}
