using System;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// NEC 690.7(A) cold-Voc gate for one string length: the module Voc lifted to the site's
    /// lowest temperature, times the modules in series, must not exceed the inverter's maximum DC
    /// voltage. (Written for the build: ProjectElectricalWorkbook uses it and no file defines it.)
    /// </summary>
    public static class NecVocGate
    {
        public sealed class Settings
        {
            public string ModuleName { get; set; }
            public double VocStc { get; set; }
            public double TempCoeffVocPercentPerC { get; set; }
            public double TempMinC { get; set; }
            public string InverterName { get; set; }
            public double MaxDcVoltage { get; set; }
        }

        public sealed class Result
        {
            /// <summary>False when the settings are missing or incomplete; the gate then neither
            /// passes nor fails a design (<see cref="Passes"/> stays true).</summary>
            public bool Checked { get; set; }
            public bool Passes { get; set; } = true;
            public double VocCold { get; set; }
            public double StringVoc { get; set; }
            /// <summary>Most modules in series that stay within the limit; 0 when not computable.</summary>
            public int SafeN { get; set; }
            public string Citation { get; set; }
            /// <summary>Set only when the check fails and a safe length exists.</summary>
            public string Hint { get; set; }
        }

        /// <summary>Voc at tempMinC: VocStc · (1 + β/100 · (tempMinC − 25)).</summary>
        public static double ComputeVocCold(double vocStc, double betaPercentPerC, double tempMinC)
            => vocStc * (1.0 + betaPercentPerC / 100.0 * (tempMinC - 25.0));

        public static Result Check(int modulesInSeries, Settings settings)
        {
            var ci = CultureInfo.InvariantCulture;
            if (settings == null)
                return new Result { Citation = "NEC 690.7(A): not checked - no module or inverter settings." };
            if (settings.VocStc <= 0 || settings.MaxDcVoltage <= 0 || modulesInSeries <= 0)
                return new Result
                {
                    Citation = string.Format(ci, "NEC 690.7(A): not checked - incomplete settings (Voc {0} V, inverter max {1} V, {2} modules).",
                        settings.VocStc, settings.MaxDcVoltage, modulesInSeries)
                };

            double vocCold = ComputeVocCold(settings.VocStc, settings.TempCoeffVocPercentPerC, settings.TempMinC);
            double stringVoc = modulesInSeries * vocCold;
            var r = new Result
            {
                Checked = true,
                VocCold = vocCold,
                StringVoc = stringVoc,
                Passes = stringVoc <= settings.MaxDcVoltage,
                SafeN = vocCold > 0 ? (int)Math.Floor(settings.MaxDcVoltage / vocCold) : 0,
            };
            r.Citation = string.Format(ci, "NEC 690.7(A): {0} x {1:F2} V at {2:F1} °C = {3:F1} V {4} {5:F0} V max ({6} on {7}).",
                modulesInSeries, vocCold, settings.TempMinC, stringVoc, r.Passes ? "<=" : ">", settings.MaxDcVoltage,
                settings.ModuleName ?? "module", settings.InverterName ?? "inverter");
            if (!r.Passes && r.SafeN > 0)
                r.Hint = string.Format(ci, "Use at most {0} modules per string.", r.SafeN);
            return r;
        }
    }
}
