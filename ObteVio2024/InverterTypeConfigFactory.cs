using System;
using System.Collections.Generic;
using static ObteVio.StringSizeForm;

namespace ObteVio
{
    /// <summary>
    /// Factory methods to build InverterTypeConfig from various source shapes:
    ///   - InverterData (from GetInverterFromDB)
    ///   - InverterTypeConfig (from legacy globals / string arrays)
    /// </summary>
    public static class InverterTypeConfigFactory
    {
        /// <summary>
        /// Hard-coded unit data for SolarEdge Synergy models.
        /// Key = model number only (e.g. "SE120KUS"). Units: {units, pairsPerUnit, G}.
        /// </summary>
        private static readonly Dictionary<string, (int Units, int PairsPerUnit, double G)>
            SynergyUnitsLookup = new Dictionary<string, (int Units, int PairsPerUnit, double G)>(StringComparer.OrdinalIgnoreCase)
        {
            { "SE43.2KUS", (3, 3, 12.75) },
            { "SE50KUS",    (3, 3, 12.75) },
            { "SE55KUS",    (2, 4, 12.75) },
            { "SE66.6KUS",  (2, 4, 12.75) },
            { "SE80KUS",    (2, 4, 12.75) },
            { "SE82.8KUS",  (2, 4, 12.75) },
            { "SE100KUS",   (3, 4, 12.75) },
            { "SE110KUS",   (3, 4, 12.75) },
            { "SE120KUS",   (3, 4, 12.75) },
            // Non-US Synergy Units (same pairs-per-unit as US variants)
            { "SE66.6K",   (2, 4, 12.75) },
            { "SE90K",     (3, 4, 12.75) },
            { "SE100K",    (3, 4, 12.75) },
            { "SE120K",    (3, 4, 12.75) },
        };

        /// <summary>
        /// Populate <see cref="InverterTypeConfig.Units"/>,
        /// <see cref="InverterTypeConfig.DcInputPairsPerUnit"/> and the max string power from the hard-coded
        /// Synergy lookup (keyed off <see cref="InverterTypeConfig.ModelName"/>). For other inverters, falls back
        /// to units=1 with pairs = TotalDcInputs.
        /// </summary>
        private static void PopulateUnitFields(InverterTypeConfig config)
        {
            if (config == null) return;

            string modelToken = ExtractModelToken(config.ModelName);

            if (config.IsSolarEdge && !string.IsNullOrEmpty(modelToken) &&
                SynergyUnitsLookup.TryGetValue(modelToken, out var synergy))
            {
                config.Units = synergy.Units;
                config.DcInputPairsPerUnit = synergy.PairsPerUnit;
                config.MaxStringPowerKw = synergy.G;
                return;
            }

            // Not a recognized Synergy model — General fallback
            config.Units = 1;
            // Non-Synergy inverters are treated as a single unit that carries all DC inputs.
            config.DcInputPairsPerUnit = config.TotalDcInputs;
        }

        /// <summary>
        /// Extract the inverter model number from a full inverter name.
        /// "Synergy SE50K" -> "SE50K", "Standard SolarEdge SE10000H-US000BNU4" -> "SE10000H-US000BNU4".
        /// Returns the full name unchanged if no whitespace found.
        /// </summary>
        public static string ExtractModelToken(string fullName)
        {
            // Null, empty or whitespace input is returned as it is, not trimmed.
            if (string.IsNullOrWhiteSpace(fullName)) return fullName;
            var trimmed = fullName.Trim();
            int lastSpace = trimmed.LastIndexOf(' ');
            // Keeps only the text after the last space, so a model number containing spaces would
            // be cut short.
            return lastSpace >= 0 ? trimmed.Substring(lastSpace + 1) : trimmed;
        }

        /// <summary>
        /// Build an InverterTypeConfig from an InverterData object (from DBUtils.GetInverterFromDB).
        /// </summary>
        public static InverterTypeConfig FromInverterData(char typeKey, InverterData data)
        {
            if (data == null) return null;
            var config = new InverterTypeConfig
            {
                TypeKey = typeKey,
                IsSolarEdge = data.solarEdgeOptimized,
                ModelName = data.fullInverterName
            };
            // Parse failures leave each field at 0 and do not throw. Parsing uses the current
            // culture, so decimal separators follow the user's locale.
            double.TryParse(data.maxDCPower, out double pdc);
            config.MaxDcPowerKw = pdc;

            double.TryParse(data.maxDCVoltage, out double vmax);
            config.MaxDcVoltage = vmax;

            double.TryParse(data.minDCVoltageFeed, out double vstart);
            config.MinDcVoltageFeed = vstart;

            double.TryParse(data.mpptVoltageRangeMin, out double vmpptMin);
            config.MpptVoltageRangeMin = vmpptMin;

            double.TryParse(data.mpptVoltageRangeMax, out double vmpptMax);
            config.MpptVoltageRangeMax = vmpptMax;

            int.TryParse(data.numMpptTrackers, out int mppts);
            config.NumMpptTrackers = mppts;

            int.TryParse(data.DCInputers, out int dcInputs);
            config.TotalDcInputs = dcInputs;

            double.TryParse(data.maxACPower, out double pac);
            config.MaxAcPowerKw = pac;

            double.TryParse(data.maxACCurrent, out double iac);
            config.MaxAcCurrent = iac;

            // Must run after TotalDcInputs is set, because the non-Synergy fallback copies it into
            // DcInputPairsPerUnit.
            PopulateUnitFields(config);
            return config;
        }

        /// <summary>
        /// Build an InverterTypeConfig from the database by full inverter name.
        /// </summary>
        public static InverterTypeConfig FromDatabase(char typeKey, string fullInverterName)
        {
            if (string.IsNullOrEmpty(fullInverterName)) return null;
            var data = DBUtils.GetInverterFromDB(fullInverterName);
            return FromInverterData(typeKey, data);
        }

        /// <summary>
        /// Build a fallback InverterTypeConfig from the legacy global Settings.
        /// Used when the user first opens the form or for type A when nothing is selected.
        /// </summary>
        public static InverterTypeConfig FromGlobalSettings()
        {
            // Parse failures give 0, which makes TotalDcInputs 0.
            int.TryParse(Properties.Settings.Default.NumMppt.ToString(), out int mppt);
            int.TryParse(Properties.Settings.Default.StringsPerMppt.ToString(), out int spm);

            var config = new InverterTypeConfig
            {
                TypeKey = 'A',
                ModelName = Properties.Settings.Default.InverterSelection,
                NumMpptTrackers = mppt,
                TotalDcInputs = mppt * spm,
                SuggestedCount = Properties.Settings.Default.SuggestedInverterCount
            };

            // Try to enrich from database
            if (!string.IsNullOrEmpty(config.ModelName))
            {
                // A database record replaces the settings-based values completely; only the
                // suggested count is carried over.
                var dbConfig = FromDatabase('A', config.ModelName);
                if (dbConfig != null)
                {
                    dbConfig.SuggestedCount = config.SuggestedCount;
                    return dbConfig;
                }
            }

            return config;
        }
    }
}
