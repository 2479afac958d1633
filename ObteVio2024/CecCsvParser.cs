/*
 * Turns CSV text describing PV modules into PVModule objects, along with counts and warnings for
 * each row. Parse checks the size, splits the header and maps its columns to logical keys through
 * the alias table. It then reads each later line: "Units" rows become the unit context for every
 * row after them, bracketed metadata rows are dropped, and all other rows go to TryBuildModule.
 * TryBuildModule requires a manufacturer, a model and an in-range Pmax, and lets
 * ValidateNumericCells reject the row. It then fills the optional fields, converting absolute
 * temperature coefficients to percent and metre dimensions to millimetres. ParseFile decodes a
 * file as strict UTF-8, or as code page 1252 when that fails, and passes the text to Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ObteVio
{
    /// <summary>
    /// Pure-function RFC 4180 parser for the CEC Approved PV Modules CSV.
    /// Applies column aliases, numeric physical bounds and unit coercion.
    /// Returns a ParseResult with the accepted modules and the row-level
    /// diagnostics.
    /// </summary>
    public static class CecCsvParser
    {
        /// <summary>
        /// Size cap. Parse compares it with the string's character count, while ParseFile and
        /// ReadBoundedFile compare it with the file's byte length.
        /// </summary>
        private const int MaxFileBytes = 50 * 1024 * 1024;
        /// <summary>
        /// A data line longer than this is counted as a row and warned about, but never split. An
        /// overlong header aborts the whole parse.
        /// </summary>
        private const int MaxLineCharacters = 64 * 1024;

        /// <summary>
        /// Physical bounds checked by the inclusive IsInRange. A parsed cell outside its bound
        /// rejects the row rather than just blanking the field.
        /// </summary>
        private const double MinVoltageV = 1, MaxVoltageV = 1000;
        private const double MinCurrentA = 0.1, MaxCurrentA = 50;
        private const double MinPowerW = 1, MaxPowerW = 2000;
        private const int MinDimensionMm = 100, MaxDimensionMm = 10000;
        private const int MinCellCount = 1, MaxCellCount = 2000;
        /// <summary>
        /// Percent-per-degree bounds. They apply to gamma as read, and to beta and alpha after any
        /// conversion from absolute units to percent.
        /// </summary>
        private const double MinTempCoefficientPct = -2, MaxTempCoefficientPct = 2;
        /// <summary>
        /// Magnitude caps for coefficients given in A/K (current) or V/K (voltage), checked before
        /// the ratio to the reference value is taken.
        /// </summary>
        private const double MaxAbsoluteCurrentCoefficient = 1;
        private const double MaxAbsoluteVoltageCoefficient = 20;

        // Header alias map. Keys are the logical column names; the value array
        // is the accepted header aliases. The first match wins.
        private static readonly Dictionary<string, string[]> HeaderAliases
            = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["manufacturer"] = new[] { "Manufacturer" },
            ["model"]        = new[] { "Model Number", "Model", "Name" },
            ["pmax"]         = new[] { "STC", "Nameplate Pmax", "Pmax (W)", "Nameplate Pmax (W)" },
            ["voc"]          = new[] { "V_oc_ref", "Nameplate Voc", "Voc (V)", "Voc" },
            ["isc"]          = new[] { "I_sc_ref", "Nameplate Isc", "Isc (A)", "Isc" },
            ["vmp"]          = new[] { "V_mp_ref", "Nameplate Vpmax", "Vmp (V)", "Vmp", "Vpmax" },
            ["imp"]          = new[] { "I_mp_ref", "Nameplate Ipmax", "Imp (A)", "Imp", "Ipmax" },
            ["beta_voc"]     = new[] { "beta_oc", "βVoc (%/°C)", "BVoc (%/C)", "Beta Voc", "Voc Temp Coeff" },
            ["alpha_isc"]    = new[] { "alpha_sc", "αIsc (%/°C)", "AIsc (%/C)", "Alpha Isc", "Isc Temp Coeff" },
            ["gamma_pmax"]   = new[] { "gamma_pmp", "γPmpp (%/°C)", "GPmpp (%/C)", "Gamma Pmax", "Pmax Temp Coeff" },
            ["cell_count"]   = new[] { "N_s", "Number of Cells", "Cells in Series", "Cell Count" },
            ["t_noct"]       = new[] { "T_NOCT", "Average NOCT", "NOCT (C)", "NOCT" },
            ["length_mm"]    = new[] { "Length (mm)", "Length" },
            ["width_mm"]     = new[] { "Width (mm)", "Width" },
            ["thickness_mm"] = new[] { "Thickness (mm)", "Thickness" },
            ["bifacial"]     = new[] { "Bifacial" },
            ["technology"]   = new[] { "Technology" },
            ["description"]  = new[] { "Description" },
        };

        /// <summary>
        /// Result of one parse. TotalRows counts overlong, malformed and built-or-rejected rows,
        /// but not blank, units or metadata rows, so SkippedRows is every counted row that did not
        /// yield a module.
        /// </summary>
        public sealed class ParseResult
        {
            public List<PVModule> Modules { get; } = new List<PVModule>();
            public int TotalRows { get; set; }
            public int AcceptedRows => Modules.Count;
            public int SkippedRows => TotalRows - AcceptedRows;
            /// <summary>
            /// Raw header text of each column matched to a logical key, in alias-table order rather
            /// than column order.
            /// </summary>
            public List<string> RecognisedHeaders { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>
        /// Parse the entire CEC CSV body. Invalid rows are counted and
        /// produce human-readable warnings.
        /// </summary>
        public static ParseResult Parse(string content)
        {
            var result = new ParseResult();
            // A null content passes this check and is then reported by the empty check below.
            if (content != null && content.Length > MaxFileBytes)
            {
                result.Warnings.Add("CEC CSV content exceeds 50 MiB limit");
                return result;
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                result.Warnings.Add("CEC CSV content is empty");
                return result;
            }

            using (var reader = new StringReader(content))
            {
                // The first physical line is always taken as the header. Blank or metadata lines
                // before it are not skipped.
                string headerLine = reader.ReadLine();
                if (headerLine != null && headerLine.Length > MaxLineCharacters)
                {
                    result.Warnings.Add("CEC CSV header line exceeds 65536 characters");
                    return result;
                }
                if (string.IsNullOrWhiteSpace(headerLine))
                {
                    result.Warnings.Add("CEC CSV has no header row");
                    return result;
                }
                List<string> headerCells;
                try
                {
                    // SplitCsvLine throws FormatException only for an unterminated quote. That
                    // turns into a warning, and nothing is returned.
                    headerCells = SplitCsvLine(headerLine);
                }
                catch (FormatException ex)
                {
                    result.Warnings.Add($"CEC CSV header row is malformed - {ex.Message}");
                    return result;
                }
                Dictionary<string, int> colIndex = BuildColumnIndex(headerCells, result);
                // Without these three keys no row could be built, so the body is not read at all
                // and TotalRows stays 0.
                if (!colIndex.ContainsKey("manufacturer") || !colIndex.ContainsKey("model") || !colIndex.ContainsKey("pmax"))
                {
                    result.Warnings.Add("CEC CSV header missing one of Manufacturer / Model / Pmax columns - cannot import");
                    return result;
                }

                // Stays null until a units row appears. From then on it applies to all later rows,
                // until another units row replaces it.
                List<string> unitCells = null;
                string line;
                // Starts at 1 for the header and is incremented before each read, so warnings name
                // the 1-based physical line, blank lines included.
                int lineNumber = 1;
                // A single round-trip timestamp, taken once, is shared by every module from this
                // parse.
                string importedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    if (line.Length > MaxLineCharacters)
                    {
                        result.TotalRows++;
                        result.Warnings.Add($"row {lineNumber}: line exceeds 65536 characters");
                        continue;
                    }
                    // Blank lines are neither counted nor warned about.
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    List<string> cells;
                    try
                    {
                        cells = SplitCsvLine(line);
                    }
                    catch (FormatException ex)
                    {
                        result.TotalRows++;
                        result.Warnings.Add($"row {lineNumber}: malformed CSV - {ex.Message}");
                        continue;
                    }

                    // Units rows are checked before metadata rows, and neither kind adds to
                    // TotalRows.
                    if (IsUnitsRow(cells))
                    {
                        unitCells = cells;
                        continue;
                    }
                    if (IsMetadataRow(cells)) continue;

                    // The row is counted before building, so a rejected row raises SkippedRows.
                    result.TotalRows++;
                    var rowWarnings = new List<string>();
                    // Row-level warnings are gathered in a separate list so each can be prefixed
                    // with the line number. Warnings from a row that is later rejected are kept
                    // too.
                    var module = TryBuildModule(cells, colIndex, headerCells, unitCells, importedAt, rowWarnings, out string skipReason);
                    foreach (string warning in rowWarnings)
                        result.Warnings.Add($"row {lineNumber}: {warning}");
                    if (module == null)
                    {
                        // skipReason is set on every path where TryBuildModule returns null.
                        result.Warnings.Add($"row {lineNumber}: skipped - {skipReason}");
                        continue;
                    }
                    result.Modules.Add(module);
                }
            }
            return result;
        }

        /// <summary>
        /// File-based wrapper. Decodes the file as UTF-8 and falls back to
        /// Windows-1252 when the bytes are not valid UTF-8.
        /// </summary>
        public static ParseResult ParseFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("path is null or empty", nameof(path));
            if (!File.Exists(path))
                throw new FileNotFoundException("CEC CSV not found", path);
            // Checks the size before reading, so an oversized file is never decoded.
            if (new FileInfo(path).Length > MaxFileBytes)
                return OversizedFile();

            string text;
            try
            {
                // The decoder is built to throw on invalid bytes, so a non-UTF-8 file raises
                // DecoderFallbackException instead of silently turning into replacement
                // characters.
                text = ReadBoundedFile(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                // The fallback reads the whole file a second time from disk.
                text = ReadBoundedFile(path, Encoding.GetEncoding(1252));
            }
            // Null means the stream length passed the cap at read time, even though the FileInfo
            // check had passed.
            if (text == null)
                return OversizedFile();

            return Parse(text);
        }

        private static ParseResult OversizedFile()
        {
            // Warnings is get-only, so the collection initializer adds to the existing list.
            return new ParseResult { Warnings = { "CEC CSV file exceeds 50 MiB limit" } };
        }

        private static string ReadBoundedFile(string path, Encoding encoding)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Re-checks the length on the opened stream, because the file can change after the
                // FileInfo check in ParseFile.
                if (stream.Length > MaxFileBytes)
                    return null;
                using (var reader = new StreamReader(stream, encoding))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds the text for warnings and skip reasons. For example, key "Voc (V) (voc)" with raw
        /// "abc" gives "Invalid Voc (V) (voc): 'abc'". Raw values over 80 characters are cut to 80,
        /// and a null raw shows as ''.
        /// </summary>
        private static string InvalidField(string key, string raw)
        {
            return "Invalid " + key + ": '" +
                   (raw == null || raw.Length <= 80 ? raw : raw.Substring(0, 80)) + "'";
        }

        // ------------------------------------------------------------------
        // Header resolution
        // ------------------------------------------------------------------

        private static Dictionary<string, int> BuildColumnIndex(List<string> headerCells, ParseResult result)
        {
            // For each logical key the aliases are tried in order, and the first alias found
            // anywhere in the header wins. If both "Model Number" and "Name" exist, "Model Number"
            // is used whatever their column order. IndexOf picks the leftmost of any duplicate
            // headers.
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> normalised = headerCells.Select(NormaliseHeader).ToList();
            foreach (KeyValuePair<string, string[]> decl in HeaderAliases)
            {
                foreach (string alias in decl.Value)
                {
                    string target = NormaliseHeader(alias);
                    int idx = normalised.IndexOf(target);
                    if (idx >= 0)
                    {
                        map[decl.Key] = idx;
                        result.RecognisedHeaders.Add(headerCells[idx]);
                        break;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Trims, lower-cases with the invariant culture and collapses each whitespace run to one
        /// space. For example, "  Model\t  Number " becomes "model number". Null and empty give an
        /// empty string.
        /// </summary>
        private static string NormaliseHeader(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            bool lastWasWhitespace = false;
            string trimmed = s.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsWhiteSpace(c))
                {
                    if (!lastWasWhitespace) sb.Append(' ');
                    lastWasWhitespace = true;
                }
                else
                {
                    sb.Append(char.ToLowerInvariant(c));
                    lastWasWhitespace = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Matches a first cell of "Units" in any case, surrounding spaces ignored.
        /// </summary>
        private static bool IsUnitsRow(List<string> cells)
        {
            return cells.Count > 0
                && string.Equals(cells[0]?.Trim(), "Units", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches a first cell wrapped in square brackets, such as "[Notes]". A null or blank
        /// first cell never matches.
        /// </summary>
        private static bool IsMetadataRow(List<string> cells)
        {
            if (cells.Count == 0) return false;
            string c = cells[0]?.Trim();
            return !string.IsNullOrEmpty(c)
                && c.StartsWith("[", StringComparison.Ordinal)
                && c.EndsWith("]", StringComparison.Ordinal);
        }

        /// <summary>
        /// Tells which alias won for a key, by comparing the chosen column's header with headerName
        /// after normalising both. An unmapped key normalises to an empty string, so for any
        /// non-empty headerName the result is false.
        /// </summary>
        private static bool IsMappedFromHeader(
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            string logicalKey,
            string headerName)
        {
            return string.Equals(
                NormaliseHeader(GetMappedHeader(colIndex, headerCells, logicalKey)),
                NormaliseHeader(headerName),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the raw header text for a key, or null. A null concatenated into a warning shows
        /// as nothing.
        /// </summary>
        private static string GetMappedHeader(
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            string logicalKey)
        {
            if (headerCells == null) return null;
            if (!colIndex.TryGetValue(logicalKey, out int idx)) return null;
            if (idx < 0 || idx >= headerCells.Count) return null;
            return headerCells[idx];
        }

        /// <summary>
        /// Reads the units row at the same column index as the key's header. Null when there is no
        /// units row yet, or when that row is shorter.
        /// </summary>
        private static string GetMappedUnit(
            Dictionary<string, int> colIndex,
            List<string> unitCells,
            string logicalKey)
        {
            if (unitCells == null) return null;
            if (!colIndex.TryGetValue(logicalKey, out int idx)) return null;
            if (idx < 0 || idx >= unitCells.Count) return null;
            return unitCells[idx];
        }

        /// <summary>
        /// Used only when the model column is "Name". It strips a leading manufacturer name and
        /// then separator characters. For example, manufacturer "Acme" with name "Acme - X400"
        /// gives "X400". If nothing remains, the whole name is kept.
        /// </summary>
        private static string DeriveModelFromName(string manufacturer, string name)
        {
            string trimmedName = name?.Trim();
            string trimmedManufacturer = manufacturer?.Trim();
            if (string.IsNullOrWhiteSpace(trimmedName) || string.IsNullOrWhiteSpace(trimmedManufacturer))
                return trimmedName;
            if (!trimmedName.StartsWith(trimmedManufacturer, StringComparison.OrdinalIgnoreCase))
                return trimmedName;

            string remainder = trimmedName.Substring(trimmedManufacturer.Length).Trim();
            remainder = remainder.TrimStart('-', '_', '/', '\\', ':').Trim();
            return string.IsNullOrWhiteSpace(remainder) ? trimmedName : remainder;
        }

        // ------------------------------------------------------------------
        // Row -> PVModule
        // ------------------------------------------------------------------

        private static PVModule TryBuildModule(
            List<string> cells,
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            List<string> unitCells,
            string importedAtIso,
            List<string> warnings,
            out string skipReason)
        {
            skipReason = null;

            string manufacturer = GetCell(cells, colIndex, "manufacturer");
            string model = GetCell(cells, colIndex, "model");
            // Only the "Name" column carries the manufacturer inside the model text, so the model
            // is rewritten just in that case.
            if (IsMappedFromHeader(colIndex, headerCells, "model", "Name"))
                model = DeriveModelFromName(manufacturer, model);
            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
            {
                skipReason = "Manufacturer or Model is empty";
                return null;
            }

            // Pmax is the one numeric field the row cannot do without. A blank, unparseable or
            // out-of-range value (1 to 2000 W) rejects the row before the other numbers are
            // checked.
            if (!TryParseDouble(GetCell(cells, colIndex, "pmax"), out double pmax, MinPowerW, MaxPowerW))
            {
                skipReason = "Pmax missing, non-positive or out of range: " +
                             InvalidField(GetMappedHeader(colIndex, headerCells, "pmax") + " (pmax)", GetCell(cells, colIndex, "pmax"));
                return null;
            }

            // Rejects the row on the first out-of-range numeric cell. Unparseable cells only add
            // warnings, and the matching fields stay unset below.
            if (!ValidateNumericCells(cells, colIndex, headerCells, unitCells, warnings, out skipReason))
                return null;

            string manufacturerTrimmed = manufacturer.Trim();
            string modelTrimmed = model.Trim();

            var module = new PVModule
            {
                Manufacturer = manufacturerTrimmed,
                Model = modelTrimmed,
                Pmax = pmax,
                FullModuleName = $"{manufacturerTrimmed} {modelTrimmed}",
                Source = "cec",
                ImportedAt = importedAtIso,
            };

            string desc = GetCell(cells, colIndex, "description");
            // Uses the description cell when it is present, and otherwise the composed
            // "manufacturer model" name.
            module.ImportedFullName = string.IsNullOrWhiteSpace(desc) ? module.FullModuleName : desc.Trim();

            // These references are set only when Voc or Isc parse. They are needed to convert beta
            // and alpha from absolute units to percent.
            double? vocRef = null;
            double? iscRef = null;

            // No range is passed here because ValidateNumericCells has already rejected parsed
            // values outside the bounds.
            if (TryParseDouble(GetCell(cells, colIndex, "voc"), out double voc))
            {
                module.Voc = voc;
                vocRef = voc;
            }
            if (TryParseDouble(GetCell(cells, colIndex, "isc"), out double isc))
            {
                module.IscA = isc;
                iscRef = isc;
            }
            if (TryParseDouble(GetCell(cells, colIndex, "vmp"), out double vmp)) module.VpMax = vmp;
            if (TryParseDouble(GetCell(cells, colIndex, "imp"), out double imp)) module.IpMax = imp;

            // Returns false, leaving BVoc unset, when absolute units lack a usable Voc reference.
            if (TryParseTemperatureCoefficientPct(cells, colIndex, headerCells, unitCells, "beta_voc", vocRef, out double beta)) module.BVoc = beta;
            if (TryParseTemperatureCoefficientPct(cells, colIndex, headerCells, unitCells, "alpha_isc", iscRef, out double alpha)) module.AlphaIscPct = alpha;
            // Gamma is used as read. It is always taken as percent, with no unit conversion.
            if (TryParseDouble(GetCell(cells, colIndex, "gamma_pmax"), out double gamma)) module.GammaPmaxPct = gamma;

            if (TryParseInt(GetCell(cells, colIndex, "cell_count"), out int cells_, MinCellCount, MaxCellCount)) module.CellCount = cells_;

            // NOCT has no physical bound, and validation only requires it to be finite.
            if (TryParseDouble(GetCell(cells, colIndex, "t_noct"), out double noct)) module.TNoctC = noct;

            if (TryParseDimensionMm(cells, colIndex, headerCells, unitCells, "length_mm", out int length)) module.LengthMm = length;
            if (TryParseDimensionMm(cells, colIndex, headerCells, unitCells, "width_mm", out int width)) module.WidthMm = width;
            // Thickness is parsed as read, with no metre conversion and no range.
            if (TryParseInt(GetCell(cells, colIndex, "thickness_mm"), out int thick)) module.ThicknessMm = thick;

            if (TryParseBool(GetCell(cells, colIndex, "bifacial"), out bool bifacial)) module.Bifacial = bifacial;
            string tech = GetCell(cells, colIndex, "technology");
            // A technology text containing "bifacial" sets the flag even when the Bifacial column
            // explicitly parsed as false.
            if (!module.Bifacial && !string.IsNullOrWhiteSpace(tech)
                && tech.IndexOf("bifacial", StringComparison.OrdinalIgnoreCase) >= 0)
                module.Bifacial = true;

            return module;
        }

        /// <summary>
        /// Returns null when the key is unmapped or the row has fewer cells than the column index.
        /// Callers treat that the same as a blank cell.
        /// </summary>
        private static string GetCell(List<string> cells, Dictionary<string, int> colIndex, string logicalKey)
        {
            if (!colIndex.TryGetValue(logicalKey, out int idx)) return null;
            if (idx < 0 || idx >= cells.Count) return null;
            return cells[idx];
        }

        // Non-blank numeric cells that do not parse add a warning. The first
        // parsed cell outside its physical range fills reason and returns false.
        private static bool ValidateNumericCells(
            List<string> cells,
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            List<string> unitCells,
            List<string> warnings,
            out string reason)
        {
            reason = null;
            // Pmax is absent from this list because TryBuildModule has already checked it.
            foreach (string key in new[]
            {
                "voc", "isc", "vmp", "imp", "beta_voc", "alpha_isc", "gamma_pmax",
                "cell_count", "t_noct", "length_mm", "width_mm", "thickness_mm"
            })
            {
                string raw = GetCell(cells, colIndex, key);
                // A blank optional cell is neither a warning nor a rejection.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // An unreadable cell adds a warning and moves to the next key. The row survives,
                // and TryBuildModule later leaves that field unset.
                if (!TryParseNumber(raw, out double value))
                {
                    warnings.Add(InvalidField(GetMappedHeader(colIndex, headerCells, key) + " (" + key + ")", raw));
                    continue;
                }

                // The base check only requires a finite value. That is the whole check for t_noct,
                // and also the first gate for every other key.
                bool inRange = IsInRange(value, double.MinValue, double.MaxValue);
                switch (key)
                {
                    case "voc":
                    case "vmp":
                        inRange &= IsInRange(value, MinVoltageV, MaxVoltageV);
                        break;
                    case "isc":
                    case "imp":
                        inRange &= IsInRange(value, MinCurrentA, MaxCurrentA);
                        break;
                    case "gamma_pmax":
                        inRange &= IsInRange(value, MinTempCoefficientPct, MaxTempCoefficientPct);
                        break;
                    case "cell_count":
                        // The cell count must round to an integer from 1 to 2000. For example,
                        // "72.0" passes and "0.4" fails.
                        inRange &= TryParseInt(raw, out int _, MinCellCount, MaxCellCount);
                        break;
                    case "length_mm":
                    case "width_mm":
                        // Re-parses through the metre conversion, so the 100 to 10000 mm bound is
                        // applied after scaling.
                        inRange &= TryParseDimensionMm(cells, colIndex, headerCells, unitCells, key, out int _);
                        break;
                    case "thickness_mm":
                        // Thickness only has to fit an int. There is no physical range.
                        inRange &= TryParseInt(raw, out int _);
                        break;
                    case "beta_voc":
                    case "alpha_isc":
                        // Percent units are checked directly against the percent-per-degree
                        // bounds.
                        if (!UsesAbsoluteTempCoefficientUnits(colIndex, headerCells, unitCells, key))
                        {
                            inRange &= IsInRange(
                                value,
                                MinTempCoefficientPct,
                                MaxTempCoefficientPct);
                            break;
                        }

                        string refKey = key == "alpha_isc" ? "isc" : "voc";
                        // A zero or unreadable reference leaves the ratio
                        // undefined; the field is then left blank by
                        // TryBuildModule instead of rejecting the row.
                        if (!TryParseDouble(GetCell(cells, colIndex, refKey), out double reference)
                            || Math.Abs(reference) < double.Epsilon)
                            continue;
                        // The absolute cap is chosen by the kind of quantity: 1 for current
                        // coefficients, 20 for voltage ones.
                        double maximum = key == "alpha_isc"
                            ? MaxAbsoluteCurrentCoefficient
                            : MaxAbsoluteVoltageCoefficient;
                        // Both tests must pass. For example, beta -0.12 V/K with Voc 40 passes the
                        // cap and gives -0.3 %/K, which is inside ±2.
                        inRange &= IsInRange(value, -maximum, maximum);
                        inRange &= IsInRange(
                            value / reference * 100,
                            MinTempCoefficientPct,
                            MaxTempCoefficientPct);
                        break;
                }
                // Only the first failing key is reported. Later keys are not checked, and warnings
                // added before this point stay.
                if (!inRange)
                {
                    reason = InvalidField(GetMappedHeader(colIndex, headerCells, key) + " (" + key + ")", raw);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Converts an absolute coefficient to percent of the reference. For example, alpha 0.002
        /// A/K with Isc 10 gives 0.02 %/K. Returns false, leaving the field unset, when the
        /// reference is missing or zero, or the result is outside ±2.
        /// </summary>
        private static bool TryParseTemperatureCoefficientPct(
            List<string> cells,
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            List<string> unitCells,
            string logicalKey,
            double? baseValue,
            out double value)
        {
            value = 0;
            if (!TryParseDouble(GetCell(cells, colIndex, logicalKey), out double raw))
                return false;

            if (UsesAbsoluteTempCoefficientUnits(colIndex, headerCells, unitCells, logicalKey))
            {
                if (!baseValue.HasValue || Math.Abs(baseValue.Value) < double.Epsilon)
                    return false;
                raw = raw / baseValue.Value * 100.0;
            }

            value = raw;
            return IsInRange(value, MinTempCoefficientPct, MaxTempCoefficientPct);
        }

        /// <summary>
        /// A unit cell of "A/K" or "V/K" (case and spaces ignored) marks absolute units. A header
        /// of alpha_sc or beta_oc does so as well, even without a units row or when the unit cell
        /// says something else.
        /// </summary>
        private static bool UsesAbsoluteTempCoefficientUnits(
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            List<string> unitCells,
            string logicalKey)
        {
            string unit = NormaliseHeader(GetMappedUnit(colIndex, unitCells, logicalKey)).Replace(" ", string.Empty);
            if (unit == "a/k" || unit == "v/k") return true;

            string header = NormaliseHeader(GetMappedHeader(colIndex, headerCells, logicalKey));
            return header == "alpha_sc" || header == "beta_oc";
        }

        /// <summary>
        /// Scales metres to millimetres when required, then checks 100 to 10000 mm and rounds. For
        /// example, 1.722 m becomes 1722.
        /// </summary>
        private static bool TryParseDimensionMm(
            List<string> cells,
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            List<string> unitCells,
            string logicalKey,
            out int value)
        {
            value = 0;
            if (!TryParseDouble(GetCell(cells, colIndex, logicalKey), out double raw))
                return false;

            // The conversion happens before the range check, so a metre value like 1.7 is not
            // rejected as too small.
            if (UsesMeterDimensionUnits(colIndex, headerCells, unitCells, logicalKey))
                raw *= 1000.0;

            if (!IsInRange(raw, MinDimensionMm, MaxDimensionMm))
                return false;

            value = (int)Math.Round(raw);
            return true;
        }

        /// <summary>
        /// Treats the value as metres when its unit cell is "m". It also does so when the header
        /// has the bundled shape and the column is the bare "Length" or "Width", rather than the
        /// "(mm)" forms.
        /// </summary>
        private static bool UsesMeterDimensionUnits(
            Dictionary<string, int> colIndex,
            List<string> headerCells,
            List<string> unitCells,
            string logicalKey)
        {
            if (NormaliseHeader(GetMappedUnit(colIndex, unitCells, logicalKey)).Replace(" ", string.Empty) == "m")
                return true;

            return IsBundledCecHeaderShape(headerCells)
                && (IsMappedFromHeader(colIndex, headerCells, logicalKey, "Length")
                    || IsMappedFromHeader(colIndex, headerCells, logicalKey, "Width"));
        }

        /// <summary>
        /// Recognises the bundled layout by having all three of stc, i_sc_ref and v_oc_ref among
        /// the normalised headers. It is rebuilt on every call.
        /// </summary>
        private static bool IsBundledCecHeaderShape(List<string> headerCells)
        {
            if (headerCells == null) return false;

            var normalized = new HashSet<string>(headerCells.Select(NormaliseHeader), StringComparer.Ordinal);
            return normalized.Contains("stc")
                && normalized.Contains("i_sc_ref")
                && normalized.Contains("v_oc_ref");
        }

        /// <summary>
        /// Uses the invariant culture without thousands separators, so "1,5" fails rather than
        /// reading as 15 or 1.5. min and max default to the full double range.
        /// </summary>
        private static bool TryParseDouble(string s, out double value, double min = double.MinValue, double max = double.MaxValue)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;
            return IsInRange(value, min, max);
        }

        /// <summary>
        /// Inclusive on both ends. NaN and infinities always fail, which is how overflowing inputs
        /// are rejected.
        /// </summary>
        private static bool IsInRange(double value, double min, double max)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;
        }

        /// <summary>
        /// Separates text that is not a number at all from numeric syntax that double.TryParse
        /// still refused. The latter becomes +∞ so the finiteness check rejects the row, where a
        /// plain unreadable cell would only give a warning.
        /// </summary>
        private static bool TryParseNumber(string raw, out double value)
        {
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            if (!Regex.IsMatch(raw.Trim(), @"\A[+-]?(?>[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?(?>[0-9]+))?\z"))
                return false;
            value = double.PositiveInfinity;
            return true;
        }

        private static bool TryParseInt(string s, out int value, int min = int.MinValue, int max = int.MaxValue)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var trimmed = s.Trim();
            // An integer outside min to max fails here without trying the decimal path.
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value >= min && value <= max;
            // Tolerate "72.0" -> 72.
            if (TryParseDouble(s, out double d, min, max) && IsInRange(Math.Round(d), min, max))
            {
                value = (int)Math.Round(d);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts true/false in any case, 1/0, Y/N and Yes/No. Any other text returns false, so
        /// the caller keeps the field's default.
        /// </summary>
        private static bool TryParseBool(string s, out bool value)
        {
            value = false;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string trimmed = s.Trim();
            if (bool.TryParse(trimmed, out value)) return true;
            if (trimmed == "1" || trimmed.Equals("Y", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Yes", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            if (trimmed == "0" || trimmed.Equals("N", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("No", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // RFC 4180 splitter
        // ------------------------------------------------------------------

        /// <summary>
        /// State-machine splitter. Handles quoted fields with embedded commas
        /// and the standard "" -> " escape; throws on unterminated quotes.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var cells = new List<string>();
            // Null gives an empty list, but an empty string gives one empty cell, because the last
            // field is always added.
            if (line == null) return cells;
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        // Inside quotes, a doubled quote is an escaped quote and both characters
                        // are used. A single quote closes the field.
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            // After the closing quote, the characters up to the next comma are
                            // appended to the same cell. For example, "ab"c gives abc.
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
                else
                {
                    if (ch == ',')
                    {
                        cells.Add(current.ToString());
                        current.Clear();
                    }
                    else if (ch == '"' && current.Length == 0)
                    {
                        inQuotes = true;
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
            }
            // A quote still open at the end of the line throws, and callers turn that into a
            // malformed-row or malformed-header warning.
            if (inQuotes)
                throw new FormatException("unterminated quoted field");
            // The final field is added even when empty, so "a," gives two cells.
            cells.Add(current.ToString());
            return cells;
        }
    }
}
