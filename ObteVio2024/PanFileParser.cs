/*
 * Turns the text of a PAN module file into a PVModule, plus lists of recognised tags and warnings.
 * Parse first rejects oversized input, input with an overlong line, and blank input.
 * ScanKeyValuePairs then flattens every 'key = value' line into one case-insensitive map. A
 * validation pass over the numeric tags aborts the whole parse when a value that would be used is
 * out of range. Only after that pass and a total cell-count limit are values copied onto the
 * module, with temperature coefficients converted to percent and dimensions to millimetres.
 * ParseFile adds path checks, a byte-size bound and an encoding fallback before handing the text
 * to Parse.
 */
namespace ObteVio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public static class PanFileParser
    {
        /// <summary>
        /// Input size limits. Parse compares MaxFileBytes against the character count of the
        /// string, while ParseFile compares it against the file length in bytes.
        /// </summary>
        private const int MaxFileBytes = 2 * 1024 * 1024;
        private const int MaxLineCharacters = 64 * 1024;
        /// <summary>
        /// Plausibility ranges applied by TryGetDouble and TryGetInt. A present value outside its
        /// range makes Parse stop with a warning rather than import it. Dimensions are in metres,
        /// as written in the file; the temperature-coefficient range is in %/°C after conversion.
        /// </summary>
        private const double MinVoltageV = 1, MaxVoltageV = 1000;
        private const double MinCurrentA = 0.1, MaxCurrentA = 50;
        private const double MinPowerW = 1, MaxPowerW = 2000;
        private const double MinDimensionM = 0.1, MaxDimensionM = 10;
        private const int MinCellCount = 1, MaxCellCount = 2000;
        /// <summary>
        /// Upper bound on NCelS times NCelP. Each factor is already capped at MaxCellCount, so the
        /// product is at most 4,000,000 and cannot overflow int.
        /// </summary>
        private const int MaxTotalCells = 20000;
        private const double MinTempCoefficientPct = -2, MaxTempCoefficientPct = 2;
        /// <summary>
        /// Callers get this even when input is rejected; in that case Module carries only its
        /// default Source and Warnings explains why.
        /// </summary>
        public sealed class ParseResult
        {
            public PVModule Module { get; set; } = new PVModule { Source = "pan" };
            /// <summary>
            /// True only when Manufacturer and Model are non-blank and Pmax is positive. When this
            /// fails, Parse adds a warning but still returns the partly filled module.
            /// </summary>
            public bool HasMinimumIdentity => !string.IsNullOrWhiteSpace(Module.Manufacturer) &&
                !string.IsNullOrWhiteSpace(Module.Model) && Module.Pmax > 0;
            public List<string> RecognisedTags { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>
        /// Rejected content is reported through Warnings rather than exceptions. Early returns
        /// leave Module unpopulated, so a caller should check Warnings and HasMinimumIdentity
        /// before using the result.
        /// </summary>
        public static ParseResult Parse(string content)
        {
            var result = new ParseResult();
            if (content?.Length > MaxFileBytes)
            {
                result.Warnings.Add("PAN content exceeds 2 MiB limit");
                return result;
            }
            // Counts characters since the last CR or LF, so a line of exactly 65,536 characters is
            // still accepted. This loop runs before the blank check, so null is treated as an
            // empty string here.
            int lineLength = 0;
            foreach (char ch in content ?? string.Empty)
            {
                lineLength = ch == '\n' || ch == '\r' ? 0 : lineLength + 1;
                if (lineLength > MaxLineCharacters)
                {
                    result.Warnings.Add("PAN line exceeds 65536 characters");
                    return result;
                }
            }
            if (string.IsNullOrWhiteSpace(content))
            {
                result.Warnings.Add("PAN content is empty");
                return result;
            }

            // The validation loop below only decides whether to abort; it writes nothing to
            // Module. A present but unusable value either adds a warning and is ignored, or sets
            // malformed. Malformed ends the parse only after every key has been checked, so all
            // warnings are collected.
            var tags = ScanKeyValuePairs(content);
            bool malformed = false;
            foreach (var key in new[] {
                "PNom", "Voc", "Isc", "Vmp", "Imp", "muISC", "muVocSpec", "muPmpReq",
                "NCelS", "NCelP", "TNoct", "NOCT", "BifacialityFactor", "Height",
                "Width", "Depth", "Weight" })
            {
                if (!tags.TryGetValue(key, out string raw) || string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Cell counts must be plain integers. Every other key accepts any floating-point
                // literal, including ones too large for double, which TryParseNumber maps to
                // infinity.
                bool integerTag = key == "NCelS" || key == "NCelP";
                bool valid = integerTag
                    ? int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                    : TryParseNumber(raw, out _);
                // NCelP only matters when NCelS is usable, so without a valid NCelS any NCelP
                // value is ignored.
                bool applies = key != "NCelP" || TryGetInt(tags, "NCelS", out _);

                // Unparseable text is only a warning, except for an applicable cell count that is
                // numeric but outside int range. For example, NCelS=3000000000 reads as 3e9 and
                // makes the file malformed.
                if (!valid)
                {
                    result.Warnings.Add($"Invalid {key}: '{Truncate(raw)}'");
                    if (applies && integerTag && TryParseNumber(raw, out double overflow) &&
                        !IsInRange(overflow, int.MinValue, int.MaxValue))
                    {
                        malformed = true;
                    }

                    continue;
                }

                // Cases skipped here are handled quietly later. A finite non-positive PNom or
                // NCelS is simply not imported. muISC and muVocSpec without a valid base value end
                // in a 'missing' warning. NOCT is ignored when TNoct is usable. Because valid is
                // true at this point, int.Parse on NCelS cannot fail.
                if (!applies ||
                    key == "PNom" && TryParseNumber(raw, out double power) && power <= 0 && !double.IsInfinity(power) ||
                    key == "NCelS" && int.Parse(raw, CultureInfo.InvariantCulture) <= 0 ||
                    key == "muISC" && !TryGetDouble(tags, "Isc", out _) ||
                    key == "muVocSpec" && !TryGetDouble(tags, "Voc", out _) ||
                    key == "NOCT" && TryGetDouble(tags, "TNoct", out _))
                {
                    continue;
                }

                // A parseable value that fails its range check marks the file malformed. Examples
                // are Voc=1500 against the 1000 V limit, or any overflow literal that became
                // infinity.
                if (integerTag ? !TryGetInt(tags, key, out _) : !TryGetDouble(tags, key, out _))
                {
                    result.Warnings.Add($"Invalid {key}: '{Truncate(raw)}'");
                    malformed = true;
                }
            }
            if (malformed)
            {
                return result;
            }
            // Both factors here passed TryGetInt, so each lies between 1 and 2000, and a missing
            // NCelP counts as 1. For example, NCelS=144 with NCelP=2 gives 288 cells, while 2000
            // by 20 gives 40000 and is rejected.
            if (TryGetInt(tags, "NCelS", out int cellsPerString))
            {
                int parallel = TryGetInt(tags, "NCelP", out int parsedParallel) ? parsedParallel : 1;
                int total = checked(cellsPerString * parallel);
                if (total > MaxTotalCells)
                {
                    result.Warnings.Add($"NCelS={cellsPerString} times NCelP={parallel} gives {total} cells, exceeding {MaxTotalCells} limit");
                    return result;
                }
            }

            // Text tags are taken as written; a blank value counts as absent.
            if (TryGetString(tags, "Manufacturer", out string manufacturer))
            {
                result.Module.Manufacturer = manufacturer;
                result.RecognisedTags.Add("Manufacturer");
            }
            if (TryGetString(tags, "Model", out string model))
            {
                result.Module.Model = model;
                result.RecognisedTags.Add("Model");
            }
            // ImportedFullName prefers the file's Comment value and otherwise repeats the
            // 'Manufacturer Model' name. Neither name is set unless both parts are present.
            if (!string.IsNullOrWhiteSpace(result.Module.Manufacturer) && !string.IsNullOrWhiteSpace(result.Module.Model))
            {
                result.Module.FullModuleName = result.Module.Manufacturer + " " + result.Module.Model;
                if (TryGetString(tags, "Comment", out string comment))
                {
                    result.Module.ImportedFullName = comment;
                }
                else
                {
                    result.Module.ImportedFullName = result.Module.FullModuleName;
                }
            }

            if (TryGetDouble(tags, "PNom", out double pmax))
            {
                result.Module.Pmax = pmax;
                result.RecognisedTags.Add("PNom");
            }
            if (TryGetDouble(tags, "Voc", out double voc))
            {
                result.Module.Voc = voc;
                result.RecognisedTags.Add("Voc");
            }
            if (TryGetDouble(tags, "Isc", out double isc))
            {
                result.Module.IscA = isc;
                result.RecognisedTags.Add("Isc");
            }
            if (TryGetDouble(tags, "Vmp", out double vmp))
            {
                result.Module.VpMax = vmp;
                result.RecognisedTags.Add("Vmp");
            }
            if (TryGetDouble(tags, "Imp", out double imp))
            {
                result.Module.IpMax = imp;
                result.RecognisedTags.Add("Imp");
            }
            // muISC is in mA/°C; dividing by 1000 and by Isc gives a relative coefficient. For
            // example, 5 mA/°C on an Isc of 10 A is 0.005 / 10 * 100 = 0.05 %/°C.
            if (TryGetDouble(tags, "muISC", out double muISCmA))
            {
                if (result.Module.IscA.HasValue && result.Module.IscA.Value > 0)
                {
                    double alpha = (muISCmA / 1000.0) / result.Module.IscA.Value * 100.0;
                    result.Module.AlphaIscPct = alpha;
                    result.RecognisedTags.Add("muISC");
                }
                else
                {
                    result.Warnings.Add("muISC present but Isc missing - cannot convert mA/°C to %/°C");
                }
            }
            // Same conversion for mV/°C against Voc: -120 mV/°C at a Voc of 45 V gives -0.12 / 45
            // * 100 ≈ -0.267 %/°C.
            if (TryGetDouble(tags, "muVocSpec", out double muVocSpec))
            {
                if (result.Module.Voc > 0)
                {
                    double beta = (muVocSpec / 1000.0) / result.Module.Voc * 100.0;
                    result.Module.BVoc = beta;
                    result.RecognisedTags.Add("muVocSpec");
                }
                else
                {
                    result.Warnings.Add("muVocSpec present but Voc missing - cannot convert mV/°C to %/°C");
                }
            }
            // muPmpReq is already in %/°C and is stored unchanged.
            if (TryGetDouble(tags, "muPmpReq", out double gamma))
            {
                result.Module.GammaPmaxPct = gamma;
                result.RecognisedTags.Add("muPmpReq");
            }
            // NCelP defaults to 1 and is listed as recognised only when it changes the count, so a
            // single-string module reports just NCelS.
            if (TryGetInt(tags, "NCelS", out int cellsS))
            {
                int cellsP = TryGetInt(tags, "NCelP", out int p) && p > 0 ? p : 1;
                result.Module.CellCount = checked(cellsS * cellsP);
                result.RecognisedTags.Add("NCelS");
                if (cellsP != 1)
                {
                    result.RecognisedTags.Add("NCelP");
                }
            }
            // NOCT is a fallback spelling; whichever tag supplies the value, it is recorded as
            // TNoct.
            if (TryGetDouble(tags, "TNoct", out double tnoct) || TryGetDouble(tags, "NOCT", out tnoct))
            {
                result.Module.TNoctC = tnoct;
                result.RecognisedTags.Add("TNoct");
            }
            // A factor of 0.7 yields 70 %. A zero or negative factor is still recognised but
            // leaves the module non-bifacial.
            if (TryGetDouble(tags, "BifacialityFactor", out double biFactor))
            {
                if (biFactor > 0)
                {
                    result.Module.Bifacial = true;
                    result.Module.BifacialityPct = biFactor * 100.0;
                }
                result.RecognisedTags.Add("BifacialityFactor");
            }
            // Dimensions in metres are rounded to whole millimetres, e.g. Width=1.134 gives 1134.
            if (TryGetDouble(tags, "Height", out double heightM))
            {
                result.Module.LengthMm = (int)Math.Round(heightM * 1000.0);
                result.RecognisedTags.Add("Height");
            }
            if (TryGetDouble(tags, "Width", out double widthM))
            {
                result.Module.WidthMm = (int)Math.Round(widthM * 1000.0);
                result.RecognisedTags.Add("Width");
            }
            if (TryGetDouble(tags, "Depth", out double depthM))
            {
                result.Module.ThicknessMm = (int)Math.Round(depthM * 1000.0);
                result.RecognisedTags.Add("Depth");
            }
            if (TryGetDouble(tags, "Weight", out double weightKg))
            {
                result.Module.WeightKg = weightKg;
                result.RecognisedTags.Add("Weight");
            }

            result.Module.Source = "pan";
            // Uses the round-trip 'o' format in UTC, so the timestamp does not depend on the
            // current culture.
            result.Module.ImportedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            if (!result.HasMinimumIdentity)
            {
                result.Warnings.Add("Missing one of Manufacturer / Model / PNom - required for module identity");
            }

            return result;
        }

        /// <summary>
        /// Unlike Parse, this throws for a blank path or a missing file. An oversized file returns
        /// a warning-only result instead.
        /// </summary>
        public static ParseResult ParseFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("path is null or empty", nameof(path));
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("PAN file not found", path);
            }
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                return OversizedFile();
            }

            string content;
            // Decoding is tried first as strict UTF-8, which throws on invalid byte sequences
            // instead of substituting. On failure the file is read again as ISO-8859-1, where
            // every byte maps to a character.
            try
            {
                content = ReadBoundedFile(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                content = ReadBoundedFile(path, Encoding.GetEncoding("ISO-8859-1"));
            }
            // Null means the length check inside ReadBoundedFile failed, e.g. because the file
            // grew after the FileInfo check.
            return content == null ? OversizedFile() : Parse(content);
        }

        private static ParseResult OversizedFile()
        {
            return new ParseResult { Warnings = { "PAN file exceeds 2 MiB limit" } };
        }

        /// <summary>
        /// Re-checks the length on the open stream, which is what bounds the read. The earlier
        /// FileInfo check only avoids opening very large files.
        /// </summary>
        private static string ReadBoundedFile(string path, Encoding encoding)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > MaxFileBytes)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream, encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Keeps warning messages short by quoting at most the first 80 characters of a bad value.
        /// </summary>
        private static string Truncate(string text)
        {
            return text.Length > 80 ? text.Substring(0, 80) : text;
        }

        /// <summary>
        /// Reduces the file to a flat map and ignores section structure. Keys are case-insensitive,
        /// the first occurrence of a key wins, and comment, section-header and 'End of' lines are
        /// skipped. A key that repeats in a later section is therefore never seen.
        /// </summary>
        private static Dictionary<string, string> ScanKeyValuePairs(string content)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0
                        || trimmed.StartsWith("#", StringComparison.Ordinal)
                        || trimmed.StartsWith(";", StringComparison.Ordinal)
                        || trimmed.StartsWith("[", StringComparison.Ordinal)
                        || trimmed.StartsWith("End of ", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A line needs a non-empty key before '='; '=Value' and lines without '=' are
                    // dropped.
                    int eqIdx = trimmed.IndexOf('=');
                    if (eqIdx <= 0)
                    {
                        continue;
                    }

                    string key = trimmed.Substring(0, eqIdx).Trim();
                    string value = trimmed.Substring(eqIdx + 1).Trim();
                    if (key.Length == 0)
                    {
                        continue;
                    }

                    // Trailing '#' comments are cut off, e.g. 'Voc = 45.3 # spec' becomes '45.3'.
                    // A value that starts with '#' is kept whole.
                    int commentIdx = value.IndexOf('#');
                    if (commentIdx > 0)
                    {
                        value = value.Substring(0, commentIdx).Trim();
                    }

                    if (!map.ContainsKey(key))
                    {
                        map[key] = value;
                    }
                }
            }

            return map;
        }

        private static bool TryGetString(Dictionary<string, string> tags, string key, out string value)
        {
            if (tags.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Succeeds only for a finite number inside the key's range. The key switch is
        /// case-sensitive, so callers pass the canonical spellings. Keys without a case here, such
        /// as Weight or TNoct, only need to be finite.
        /// </summary>
        private static bool TryGetDouble(Dictionary<string, string> tags, string key, out double value)
        {
            value = 0;
            if (!tags.TryGetValue(key, out string raw) || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                !IsInRange(value, double.MinValue, double.MaxValue))
            {
                return false;
            }
            double min = double.MinValue, max = double.MaxValue;
            switch (key)
            {
                // Non-positive power is rejected outright rather than through the range, which
                // matches the quiet skip in Parse.
                case "PNom":
                    if (value <= 0)
                    {
                        return false;
                    }
                    min = MinPowerW; max = MaxPowerW;
                    break;
                case "Voc":
                case "Vmp":
                    min = MinVoltageV; max = MaxVoltageV;
                    break;
                case "Imp":
                case "Isc":
                    min = MinCurrentA; max = MaxCurrentA;
                    break;
                case "Height":
                case "Width":
                    min = MinDimensionM; max = MaxDimensionM;
                    break;
                case "muPmpReq":
                    min = MinTempCoefficientPct; max = MaxTempCoefficientPct;
                    break;
                // The coefficient is checked after the same conversion Parse applies. For example,
                // 300 mA/°C on an Isc of 10 A is 3 %/°C and fails the ±2 limit. Without a usable
                // Isc, any finite value passes here.
                case "muISC":
                    if (TryGetDouble(tags, "Isc", out double referenceCurrent))
                    {
                        return IsInRange(value / 1000.0 / referenceCurrent * 100.0, MinTempCoefficientPct, MaxTempCoefficientPct);
                    }
                    break;
                case "muVocSpec":
                    if (TryGetDouble(tags, "Voc", out double referenceVoltage))
                    {
                        return IsInRange(value / 1000.0 / referenceVoltage * 100.0, MinTempCoefficientPct, MaxTempCoefficientPct);
                    }
                    break;
                // Depth has no physical range; it only has to fit an int once converted to
                // millimetres.
                case "Depth":
                    return IsInRange(Math.Round(value * 1000.0), int.MinValue, int.MaxValue);
                // A positive factor must stay finite after scaling to percent. A zero or negative
                // factor is accepted here and later ignored.
                case "BifacialityFactor":
                    return value <= 0 || IsInRange(value * 100.0, double.MinValue, double.MaxValue);
            }
            return IsInRange(value, min, max);
        }

        /// <summary>
        /// Rejects NaN and both infinities before the bounds test, so an infinity from
        /// TryParseNumber never counts as in range.
        /// </summary>
        private static bool IsInRange(double value, double min, double max)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;
        }

        /// <summary>
        /// Used only by Parse to sort bad input into overflow or non-numbers. TryGetDouble parses
        /// on its own and rejects the infinite result.
        /// </summary>
        private static bool TryParseNumber(string raw, out double value)
        {
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            if (!Regex.IsMatch(raw.Trim(), @"\A[+-]?(?>[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?(?>[0-9]+))?\z"))
            {
                return false;
            }
            // Preserve syntactically valid literals that overflow Double while
            // still rejecting Double's own non-numeric spellings such as NaN.
            value = double.PositiveInfinity;
            return true;
        }

        /// <summary>
        /// Cell counts must lie between 1 and 2000. For NCelP, a zero or negative count is read as
        /// 1 before the check, e.g. NCelP=0 gives 1.
        /// </summary>
        private static bool TryGetInt(Dictionary<string, string> tags, string key, out int value)
        {
            value = 0;
            if (!tags.TryGetValue(key, out string raw) || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            if (string.Equals(key, "NCelP", StringComparison.OrdinalIgnoreCase) && value <= 0)
            {
                value = 1;
            }
            return IsInRange(value, MinCellCount, MaxCellCount);
        }
    }
}
