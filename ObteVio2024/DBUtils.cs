/*
 * Reads and writes the PV module, inverter and optimizer catalogs held in three SQLite databases,
 * and works out the per-string current and voltage used to size homerun cables. Each query runs on
 * a connection that is opened and disposed inside the method that issues it, so calls share no
 * state. Modules and inverters are found by comparing a space-joined name built in SQL with the
 * display name built in C#, so a lookup key must have that same shape; optimizers are keyed by
 * model alone. The add-or-update methods count matches first, insert on zero and otherwise update;
 * the module and inverter versions write nothing when more than one row matches. Module rows are
 * read so that tables without the newer columns still load, while optimizer rows are read with
 * direct conversions of each column.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace ObteVio
{
    public static class DBUtils
    {
        /// <summary>
        /// Per-string continuous current and string voltage for a homerun cable schedule. With an optimizer:
        /// moduleCount * Pmax / OutputVoltage * 1.25; otherwise derived from the module's resolved electricals.
        /// </summary>
        public static void CalculateHomerunElectricalInputs(PVModule module, OptimizerData optimizer, int moduleCount,
            out double continuousCurrentA, out double systemVoltageV)
        {
            string iscSource;
            // On failure the outputs are set to zero again, so callers of this overload get 0 A
            // and 0 V instead of a flag, and the Isc source diagnostic is dropped.
            if (!TryCalculateHomerunElectricalInputs(module, optimizer, moduleCount,
                    out continuousCurrentA, out systemVoltageV, out iscSource))
            {
                continuousCurrentA = 0;
                systemVoltageV = 0;
            }
        }

        /// <summary>Same as above with Isc source diagnostics for the homerun lead sizing panel.</summary>
        public static bool TryCalculateHomerunElectricalInputs(PVModule module, OptimizerData optimizer, int moduleCount,
            out double continuousCurrentA, out double systemVoltageV, out string iscSource)
        {
            // The optimizer path needs an optimizer with a positive output voltage; a zero or
            // negative voltage falls through to the module-based path, which also keeps the
            // division below from using zero.
            if (optimizer != null && optimizer.OutputVoltage > 0)
            {
                systemVoltageV = optimizer.OutputVoltage;
                double stringPowerW = moduleCount * module.Pmax;
                // Current is string power over the optimizer's output voltage, scaled by 1.25.
                // Example: 10 modules of 400 W give 4000 W; at 400 V that is 10 A, and times 1.25
                // it is 12.5 A.
                continuousCurrentA = stringPowerW / optimizer.OutputVoltage * 1.25;
                iscSource = "optimizer";
                return true;
            }

            // Without a usable optimizer, the module's Vmp, Isc and Imp go to the shared resolver,
            // with the other two arguments passed as null; a null module passes null for all
            // three.
            var moduleElectricals = CableSizingModuleElectricals.Resolve(
                module?.VpMax, module?.IscA, null, module?.IpMax, null);
            iscSource = moduleElectricals.IscSource;
            // An Isc source of "unknown" means no current could be resolved, so both outputs are
            // zeroed and false is returned, with iscSource left as "unknown" for the caller.
            if (iscSource == "unknown")
            {
                continuousCurrentA = 0;
                systemVoltageV = 0;
                return false;
            }

            var basis = CableSizingModuleElectricals.SizingBasis(
                moduleElectricals.VmpV, moduleElectricals.IscSource, moduleCount);
            // The panel count is moduleCount, or the basis count when moduleCount is not
            // positive; the voltage uses the basis Vmp and the current the resolved Isc.
            var dcTotals = CableSizingModuleElectricals.StringCircuit(
                CableSizingModuleElectricals.EffectivePanelCount(moduleCount, basis.PanelsPerString),
                basis.VmpV, moduleElectricals.IscA);
            // The outputs come from the string-circuit totals: CircuitIsc becomes the continuous
            // current and CircuitVoc the system voltage, and the voltage input to that call was
            // the basis Vmp.
            continuousCurrentA = dcTotals.CircuitIsc;
            systemVoltageV = dcTotals.CircuitVoc;
            return true;
        }

        /// <summary>
        /// Binds the fourteen optional v2 columns that the insert and the update in
        /// AddOrUpdateModule share, so both statements get the same parameter names for those
        /// placeholders.
        /// </summary>
        private static void BindV2Parameters(SQLiteCommand cmd, PVModule m)
        {
            // A null value becomes DBNull.Value, so a missing datasheet figure is stored as SQL
            // NULL rather than zero, and ReadDouble turns that NULL back into null.
            cmd.Parameters.AddWithValue("@alpha_isc_pct", (object)m.AlphaIscPct ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gamma_pmax_pct", (object)m.GammaPmaxPct ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@isc_a", (object)m.IscA ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cell_count", (object)m.CellCount ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@t_noct_c", (object)m.TNoctC ?? DBNull.Value);
            // Bifacial is never written as NULL: only an explicit true stores 1, and false and
            // null both store 0, so an unknown flag reads back as false.
            cmd.Parameters.AddWithValue("@bifacial", m.Bifacial == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@bifaciality_pct", (object)m.BifacialityPct ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@length_mm", (object)m.LengthMm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@width_mm", (object)m.WidthMm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@thickness_mm", (object)m.ThicknessMm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@weight_kg", (object)m.WeightKg ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@full_module_name", (object)m.ImportedFullName ?? DBNull.Value);
            // A module with no source is stored as "manual", the same default
            // HydrateModuleFromReader uses when it reads a NULL source.
            cmd.Parameters.AddWithValue("@source", m.Source ?? "manual");
            cmd.Parameters.AddWithValue("@imported_at", (object)m.ImportedAt ?? DBNull.Value);
        }

        public static bool AddOrUpdateModule(PVModule module)
        {
            return AddOrUpdateModule(module, App.panelDbConnectionString);
        }

        /// <summary>
        /// Upserts by the Manufacturer-plus-Model display name. No match inserts, one match updates
        /// that row, and more than one returns false with nothing written; otherwise the result is
        /// true when the statement changed at least one row.
        /// </summary>
        public static bool AddOrUpdateModule(PVModule module, string connectionString)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                // Check if module already exists
                var checkCmd = new SQLiteCommand(
                    @"SELECT COUNT(*)
                                                  FROM pv_modules
                                                  WHERE (Manufacturer || ' ' || Model) = @search
                                                  COLLATE NOCASE", conn);
                // FullModuleName is the key and must be the manufacturer and model joined by one
                // space, the shape GetAllModuleNames and HydrateModuleFromReader build. NOCASE
                // ignores ASCII case, so "Acme X1" finds "ACME x1".
                checkCmd.Parameters.AddWithValue("@search", module.FullModuleName);
                // SQLite returns COUNT(*) as a 64-bit integer, so the boxed result has to be
                // unboxed as long; unboxing it as int would throw.
                var count = (long)checkCmd.ExecuteScalar();

                if (count == 0)
                {
                    // Insert new record, including the datasheet URL and the additive v2 columns.
                    var cmd = new SQLiteCommand(
                        @"
                                        INSERT INTO pv_modules (
                                            Manufacturer, Model, Pmax, Voc, Ipmax, Vpmax, Bvoc, DatasheetUrl,
                                            alpha_isc_pct, gamma_pmax_pct, isc_a, cell_count, t_noct_c,
                                            bifacial, bifaciality_pct,
                                            length_mm, width_mm, thickness_mm, weight_kg,
                                            full_module_name, source, imported_at)
                                        VALUES(
                                            @manufacturer, @model, @pmax, @voc, @ipMax, @vpMax, @Bvoc, @datasheetUrl,
                                            @alpha_isc_pct, @gamma_pmax_pct, @isc_a, @cell_count, @t_noct_c,
                                            @bifacial, @bifaciality_pct,
                                            @length_mm, @width_mm, @thickness_mm, @weight_kg,
                                            @full_module_name, @source, @imported_at)", conn);

                    cmd.Parameters.AddWithValue("@manufacturer", module.Manufacturer);
                    cmd.Parameters.AddWithValue("@model", module.Model);
                    cmd.Parameters.AddWithValue("@pmax", module.Pmax);
                    cmd.Parameters.AddWithValue("@voc", module.Voc);
                    cmd.Parameters.AddWithValue("@ipMax", module.IpMax);
                    cmd.Parameters.AddWithValue("@vpMax", module.VpMax);
                    cmd.Parameters.AddWithValue("@Bvoc", module.BVoc);
                    // A missing datasheet URL is written as an empty string, not NULL, so it reads
                    // back as "" rather than null.
                    cmd.Parameters.AddWithValue("@datasheetUrl", module.DatasheetUrl ?? "");
                    BindV2Parameters(cmd, module);

                    return cmd.ExecuteNonQuery() > 0;
                }
                else if (count == 1)
                {
                    // Update existing record
                    var getRowIdCmd = new SQLiteCommand(
                        @"SELECT rowid
                                                  FROM pv_modules
                                                  WHERE (Manufacturer || ' ' || Model) = @search
                                                  COLLATE NOCASE", conn);
                    getRowIdCmd.Parameters.AddWithValue("@search", module.FullModuleName);
                    using (var reader = getRowIdCmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            reader.GetInt32(0);
                        }
                    }

                    // The row is matched on @search, which is bound from FullModuleName, while the
                    // new values come from Manufacturer and Model; when the two disagree, the
                    // matched row takes on the new manufacturer and model.
                    var cmd = new SQLiteCommand(
                        @"UPDATE pv_modules
                                                            SET Manufacturer = @manufacturer,
                                                                Model = @model,
                                                                Pmax = @pmax,
                                                                Voc = @voc,
                                                                Ipmax = @ipMax,
                                                                Vpmax = @vpMax,
                                                                Bvoc = @Bvoc,
                                                                DatasheetUrl = @datasheetUrl,
                                                                alpha_isc_pct   = @alpha_isc_pct,
                                                                gamma_pmax_pct  = @gamma_pmax_pct,
                                                                isc_a           = @isc_a,
                                                                cell_count      = @cell_count,
                                                                t_noct_c        = @t_noct_c,
                                                                bifacial        = @bifacial,
                                                                bifaciality_pct = @bifaciality_pct,
                                                                length_mm       = @length_mm,
                                                                width_mm        = @width_mm,
                                                                thickness_mm    = @thickness_mm,
                                                                weight_kg       = @weight_kg,
                                                                full_module_name = @full_module_name,
                                                                source          = @source,
                                                                imported_at     = @imported_at
                                                            WHERE (Manufacturer || ' ' || Model) = @search
                                                            COLLATE NOCASE", conn);

                    cmd.Parameters.AddWithValue("@manufacturer", module.Manufacturer);
                    cmd.Parameters.AddWithValue("@model", module.Model);
                    cmd.Parameters.AddWithValue("@pmax", module.Pmax);
                    cmd.Parameters.AddWithValue("@voc", module.Voc);
                    cmd.Parameters.AddWithValue("@ipMax", module.IpMax);
                    cmd.Parameters.AddWithValue("@vpMax", module.VpMax);
                    cmd.Parameters.AddWithValue("@Bvoc", module.BVoc);
                    cmd.Parameters.AddWithValue("@datasheetUrl", module.DatasheetUrl ?? "");
                    BindV2Parameters(cmd, module);
                    cmd.Parameters.AddWithValue("@search", module.FullModuleName);

                    return cmd.ExecuteNonQuery() > 0;
                }

                // Reached only when two or more rows share the display name. The caller gets false
                // here just as for a write that changed no rows, so the two cases cannot be told
                // apart from the return value.
                return false; // Multiple duplicates found, abort
            }
        }

        /// <summary>
        /// Builds the module pick list from the primary panel database only, joining Manufacturer
        /// and Model with one space, the same key that GetModuleFromDB and AddOrUpdateModule match
        /// on.
        /// </summary>
        public static List<string> GetAllModuleNames()
        {
            var names = new List<string>();

            using (var conn = new SQLiteConnection(App.panelDbConnectionString))
            {
                conn.Open();

                var cmd = new SQLiteCommand(
                    @"SELECT Manufacturer, Model 
                                                  FROM pv_modules", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL Manufacturer or Model becomes an empty string, because
                        // DBNull.ToString returns "", which leaves a leading or trailing space in
                        // the name.
                        var fullName = reader["Manufacturer"]?.ToString() + " " + reader["Model"]?.ToString();
                        names.Add(fullName);
                    }
                }
            }

            // Sorted in C# after reading, with the default string comparer, rather than by an
            // ORDER BY in the query.
            names.Sort();
            return names;
        }

        public static List<PVModule> GetAllModules()
        {
            return GetAllModules(App.panelDbConnectionString);
        }

        /// <summary>
        /// Loads every module row from the database the connection string names, so any panel
        /// database with a pv_modules table can be read the same way.
        /// </summary>
        public static List<PVModule> GetAllModules(string connectionString)
        {
            var modules = new List<PVModule>();

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                var cmd = new SQLiteCommand(
                    @"SELECT *
                                                  FROM pv_modules", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    // Column names are collected once, before the first Read, because they are
                    // fixed for the whole result set; each row then checks membership instead of
                    // probing the reader.
                    var colSet = GetReaderColumnSet(reader);

                    while (reader.Read())
                    {
                        modules.Add(HydrateModuleFromReader(reader, colSet));
                    }
                }
            }

            return modules;
        }

        /// <summary>Build a column-name hashset once per result reader so per-row reads are O(1).</summary>
        private static HashSet<string> GetReaderColumnSet(SQLiteDataReader reader)
        {
            // The set ignores case, so a column named "Bifacial" counts as present when the code
            // asks for "bifacial".
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++) columns.Add(reader.GetName(i));
            return columns;
        }

        /// <summary>
        /// Populate a <see cref="PVModule"/> from the current <see cref="SQLiteDataReader"/> row.
        /// Handles both the legacy v1 schema and the v2 schema — v2 columns are read only when present.
        /// </summary>
        private static PVModule HydrateModuleFromReader(SQLiteDataReader reader, HashSet<string> presentCols)
        {
            // The core columns are read without checking presentCols. A NULL or unparseable number
            // falls back to 0.
            var module = new PVModule
            {
                Manufacturer = reader["Manufacturer"]?.ToString(),
                Model = reader["Model"]?.ToString(),
                Pmax = ReadDouble(reader, "Pmax") ?? 0,
                Voc = ReadDouble(reader, "Voc") ?? 0,
                IpMax = ReadDouble(reader, "Ipmax") ?? 0,
                VpMax = ReadDouble(reader, "Vpmax") ?? 0,
                BVoc = ReadDouble(reader, "BVoc") ?? 0,
            };
            // BVoc is read a second time so that a NULL can be told apart from a stored 0, and the
            // gap is recorded in MissingFields; the other core fields fall back to 0 with no such
            // marker.
            if (ReadDouble(reader, "BVoc") == null) module.MissingFields.Add("BVoc");

            // The display name is rebuilt from the two columns rather than read from
            // full_module_name, so for rows with both parts set it equals the key that
            // GetModuleFromDB matches on.
            module.FullModuleName = module.Manufacturer + " " + module.Model;

            // v2 optional columns — present only after the additive migration ran.
            if (presentCols.Contains("DatasheetUrl")) module.DatasheetUrl = ReadString(reader, "DatasheetUrl");
            if (presentCols.Contains("alpha_isc_pct")) module.AlphaIscPct = ReadDouble(reader, "alpha_isc_pct");
            if (presentCols.Contains("gamma_pmax_pct")) module.GammaPmaxPct = ReadDouble(reader, "gamma_pmax_pct");
            if (presentCols.Contains("isc_a")) module.IscA = ReadDouble(reader, "isc_a");
            if (presentCols.Contains("cell_count")) module.CellCount = ReadInt(reader, "cell_count");
            if (presentCols.Contains("t_noct_c")) module.TNoctC = ReadDouble(reader, "t_noct_c");
            // Bifacial is stored as an integer: NULL reads as false and any nonzero value as true.
            // When the column is absent, the property keeps the value PVModule gives it.
            if (presentCols.Contains("bifacial")) module.Bifacial = (ReadInt(reader, "bifacial") ?? 0) != 0;
            if (presentCols.Contains("bifaciality_pct")) module.BifacialityPct = ReadDouble(reader, "bifaciality_pct");
            if (presentCols.Contains("length_mm")) module.LengthMm = ReadInt(reader, "length_mm");
            if (presentCols.Contains("width_mm")) module.WidthMm = ReadInt(reader, "width_mm");
            if (presentCols.Contains("thickness_mm")) module.ThicknessMm = ReadInt(reader, "thickness_mm");
            if (presentCols.Contains("weight_kg")) module.WeightKg = ReadDouble(reader, "weight_kg");
            // The imported full name goes to ImportedFullName, which is kept apart from
            // FullModuleName and plays no part in lookups.
            if (presentCols.Contains("full_module_name")) module.ImportedFullName = ReadString(reader, "full_module_name");
            // A NULL source reads as "manual", the same value BindV2Parameters writes for a null
            // source.
            if (presentCols.Contains("source")) module.Source = ReadString(reader, "source") ?? "manual";
            if (presentCols.Contains("imported_at")) module.ImportedAt = ReadString(reader, "imported_at");

            return module;
        }

        /// <summary>
        /// Reads a column as a nullable double whatever its stored form: the value is turned into
        /// an invariant-culture string and parsed back. Example: TEXT "0.35" gives 0.35, while
        /// "n/a" and NULL both give null.
        /// </summary>
        private static double? ReadDouble(SQLiteDataReader r, string col)
        {
            var v = r[col];
            if (v == null || v == DBNull.Value) return null;
            // The invariant culture is used for both formatting and parsing, so the decimal point
            // is read the same way under cultures that write decimals with a comma.
            if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return null;
        }

        /// <summary>
        /// Reads a column as a nullable int and returns null for NULL.
        /// </summary>
        private static int? ReadInt(SQLiteDataReader r, string col)
        {
            var v = r[col];
            if (v == null || v == DBNull.Value) return null;
            // NumberStyles.Integer accepts no fraction, so text such as "72.5" gives null rather
            // than 72.
            if (int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            return null;
        }

        /// <summary>
        /// Returns null for NULL and otherwise the value's text, so numbers come back as strings.
        /// </summary>
        private static string ReadString(SQLiteDataReader r, string col)
        {
            var v = r[col];
            if (v == null || v == DBNull.Value) return null;
            return v.ToString();
        }

        /// <summary>
        /// Builds the inverter pick list; each name comes from FormatInverterDisplayName, so it has
        /// one of the two shapes that GetInverterFromDB and AddOrUpdateInverter search for.
        /// </summary>
        public static List<string> GetAllInverterNames()
        {
            var names = new List<string>();

            using (var conn = new SQLiteConnection(App.inverterDbConnectionString))
            {
                conn.Open();

                var cmd = new SQLiteCommand(
                    @"SELECT CompanyName , SeriesName , ModelName 
                                                   FROM Inverters", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string fullName = FormatInverterDisplayName(
                            reader["CompanyName"]?.ToString(),
                            reader["SeriesName"]?.ToString(),
                            reader["ModelName"]?.ToString());

                        names.Add(fullName);
                    }
                }
            }

            names.Sort();
            return names;
        }

        /// <summary>
        /// Ranks the cached inverter names from HardwareListCache by how close they are to
        /// sourceName, passing limit through to the matcher; the database is not queried again.
        /// </summary>
        public static List<HardwareFuzzyMatch> FindInverterNamesFuzzy(string sourceName, int limit = 8)
        {
            return HardwareFuzzyMatcher.FindBestMatches(sourceName, HardwareListCache.GetInverterNames(), limit);
        }

        /// <summary>
        /// Builds the single-space display name used wherever an inverter is listed or looked up.
        /// Null parts become empty, blank parts are dropped, and the series is left out when the
        /// model already starts with the series and a hyphen.
        /// </summary>
        internal static string FormatInverterDisplayName(string companyName, string seriesName, string modelName)
        {
            companyName = companyName ?? "";
            seriesName = seriesName ?? "";
            modelName = modelName ?? "";

            // Some catalog rows store ModelName as the full model ("SE10000H-US-Z4" with
            // SeriesName "SE10000H-US"). Avoid rendering "HD-Wave  SE10000H-US - SE10000H-US-Z4".
            if (!string.IsNullOrWhiteSpace(seriesName) &&
                !string.IsNullOrWhiteSpace(modelName) &&
                modelName.StartsWith(seriesName + "-", StringComparison.OrdinalIgnoreCase))
            {
                // Example: company "Co", series "S10" and model "S10-US" give "Co S10-US". The SQL
                // lookups accept this shape through their second branch, which requires ModelName
                // LIKE SeriesName followed by a hyphen.
                return string.Join(" ", new[] { companyName, modelName }.Where(part => !string.IsNullOrWhiteSpace(part)));
            }

            // Otherwise every non-blank part is joined: "Co", "S10" and "M5" give "Co S10 M5", and
            // a blank series gives "Co M5" with no doubled space.
            return string.Join(" ", new[] { companyName, seriesName, modelName }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// Upserts an inverter keyed by its display name. As with modules, no match inserts, one
        /// match updates and more than one returns false; every spec field is written as the text
        /// it holds.
        /// </summary>
        public static bool AddOrUpdateInverter(StringSizeForm.InverterData inv)
        {
            using (var conn = new SQLiteConnection(App.inverterDbConnectionString))
            {
                conn.Open();

                // A row matches either on company, series and model joined by spaces, or on
                // company and model alone when the model starts with the series and a hyphen,
                // which mirrors the two shapes FormatInverterDisplayName produces.
                var checkCmd = new SQLiteCommand(
                    @"SELECT COUNT(*) 
                                                  FROM Inverters 
                                                  WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                     OR ((CompanyName || ' ' || ModelName) = @search
                                                         AND ModelName LIKE (SeriesName || '-%'))
                                                  COLLATE NOCASE", conn);
                checkCmd.Parameters.AddWithValue("@search", inv.fullInverterName);
                var count = (long)checkCmd.ExecuteScalar();

                if (count == 0)
                {
                    var cmd = new SQLiteCommand(
                        @"
                        INSERT INTO Inverters (CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage, MinDCVoltageFeed, MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower, NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)
                        VALUES(@company, @series, @model, @maxDCPower, @maxDCVoltage, @minDCVoltage, @mpptRange, @numMppt, @DCInputs, @maxACPower, @nomACVoltage, @macACCurrent, @PDFDownload, @inverterPicture, @solarEdge)", conn);

                    cmd.Parameters.AddWithValue("@company", inv.companyName);
                    cmd.Parameters.AddWithValue("@series", inv.seriesName);
                    cmd.Parameters.AddWithValue("@model", inv.modelName);
                    cmd.Parameters.AddWithValue("@maxDCPower", inv.maxDCPower);
                    cmd.Parameters.AddWithValue("@maxDCVoltage", inv.maxDCVoltage);
                    cmd.Parameters.AddWithValue("@minDCVoltage", inv.minDCVoltageFeed);
                    // The MPPT range is stored as one text field. Example: 200 and 480 are stored
                    // as "200 ~ 480", which GetInverterFromDB splits back into "200" and "480".
                    cmd.Parameters.AddWithValue("@mpptRange", inv.mpptVoltageRangeMin + " ~ " + inv.mpptVoltageRangeMax);
                    cmd.Parameters.AddWithValue("@numMppt", inv.numMpptTrackers);
                    cmd.Parameters.AddWithValue("@DCInputs", inv.DCInputers);
                    cmd.Parameters.AddWithValue("@maxACPower", inv.maxACPower);
                    cmd.Parameters.AddWithValue("@nomACVoltage", inv.nominalACVoltage);
                    cmd.Parameters.AddWithValue("@macACCurrent", inv.maxACCurrent);
                    cmd.Parameters.AddWithValue("@PDFDownload", inv.pdfDownload);
                    cmd.Parameters.AddWithValue("@inverterPicture", inv.inverterPicture);
                    // The SolarEdge column holds an integer flag, and GetInverterFromDB treats
                    // only the text "1" as true.
                    cmd.Parameters.AddWithValue("@solarEdge", inv.solarEdgeOptimized ? 1 : 0);

                    return cmd.ExecuteNonQuery() > 0;
                }
                else if (count == 1)
                {
                    var getRowIdCmd = new SQLiteCommand(
                        @"SELECT rowid 
                                                    FROM Inverters 
                                                    WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                       OR ((CompanyName || ' ' || ModelName) = @search
                                                           AND ModelName LIKE (SeriesName || '-%'))
                                                    COLLATE NOCASE", conn);
                    getRowIdCmd.Parameters.AddWithValue("@search", inv.fullInverterName);
                    using (var reader = getRowIdCmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            reader.GetInt32(0);
                        }
                    }

                    // The update uses the same two-branch match as the count, so it reaches the
                    // one row that was counted; company, series and model are overwritten along
                    // with the specs.
                    var cmd = new SQLiteCommand(
                        @"UPDATE Inverters
                                                            SET CompanyName = @company,
                                                                SeriesName = @series,
                                                                ModelName = @model,
                                                                MaximumDCPower = @maxDCPower,
                                                                MaxDCVoltage = @maxDCVoltage,
                                                                MinDCVoltageFeed = @minDCVoltage,
                                                                MPPTVoltageRange = @mpptRange,
                                                                NumMPPTTrackers = @numMppt,
                                                                DCInputs = @DCInputs,
                                                                MaxACPower = @maxACPower,
                                                                NominalACVoltage = @nomACVoltage,
                                                                MaxACCurrent = @macACCurrent,
                                                                PDFDownload = @PDFDownload,
                                                                InverterPicture = @inverterPicture,
                                                                SolarEdge = @solarEdge
                                                            WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                               OR ((CompanyName || ' ' || ModelName) = @search
                                                                   AND ModelName LIKE (SeriesName || '-%'))
                                                            COLLATE NOCASE", conn);

                    cmd.Parameters.AddWithValue("@company", inv.companyName);
                    cmd.Parameters.AddWithValue("@series", inv.seriesName);
                    cmd.Parameters.AddWithValue("@model", inv.modelName);
                    cmd.Parameters.AddWithValue("@maxDCPower", inv.maxDCPower);
                    cmd.Parameters.AddWithValue("@maxDCVoltage", inv.maxDCVoltage);
                    cmd.Parameters.AddWithValue("@minDCVoltage", inv.minDCVoltageFeed);
                    cmd.Parameters.AddWithValue("@mpptRange", inv.mpptVoltageRangeMin + " ~ " + inv.mpptVoltageRangeMax);
                    cmd.Parameters.AddWithValue("@numMppt", inv.numMpptTrackers);
                    cmd.Parameters.AddWithValue("@DCInputs", inv.DCInputers);
                    cmd.Parameters.AddWithValue("@maxACPower", inv.maxACPower);
                    cmd.Parameters.AddWithValue("@nomACVoltage", inv.nominalACVoltage);
                    cmd.Parameters.AddWithValue("@macACCurrent", inv.maxACCurrent);
                    cmd.Parameters.AddWithValue("@PDFDownload", inv.pdfDownload);
                    cmd.Parameters.AddWithValue("@inverterPicture", inv.inverterPicture);
                    cmd.Parameters.AddWithValue("@solarEdge", inv.solarEdgeOptimized ? 1 : 0);
                    cmd.Parameters.AddWithValue("@search", inv.fullInverterName);

                    return cmd.ExecuteNonQuery() > 0;
                }

                // Two or more rows matched, so nothing is written and false is returned.
                return false;
            }
        }

        public static PVModule GetModuleFromDB(string fullModuleName)
        {
            return GetModuleFromDB(fullModuleName, App.panelDbConnectionString);
        }

        /// <summary>
        /// Looks the module up in the primary library, then in the legacy library if one is set up,
        /// and reports in source which one answered: "library", "legacy library", or null when
        /// neither has it.
        /// </summary>
        public static PVModule GetModuleFromAnyLibrary(string fullModuleName, out string source)
        {
            var module = GetModuleFromDB(fullModuleName, App.panelDbConnectionString);
            if (module != null)
            {
                source = "library";
                return module;
            }

            // A null or empty legacy connection string skips the second lookup.
            if (!string.IsNullOrEmpty(App.legacyPanelDbConnectionString))
            {
                module = GetModuleFromDB(fullModuleName, App.legacyPanelDbConnectionString);
                if (module != null)
                {
                    source = "legacy library";
                    return module;
                }
            }

            source = null;
            return null;
        }

        /// <summary>
        /// Returns the row whose Manufacturer and Model, joined by a space, equal fullModuleName
        /// ignoring case, or null when none does; if several rows match, only the first one read is
        /// used.
        /// </summary>
        public static PVModule GetModuleFromDB(string fullModuleName, string connectionString)
        {
            PVModule module = null;

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                var cmd = new SQLiteCommand(
                    @"SELECT *
                                                  FROM pv_modules
                                                  WHERE (Manufacturer || ' ' || Model) = @search
                                                  COLLATE NOCASE", conn);
                cmd.Parameters.AddWithValue("@search", fullModuleName);

                using (var reader = cmd.ExecuteReader())
                {
                    // The column set is taken before Read so that HydrateModuleFromReader can skip
                    // the v2 columns an older table lacks, which matters when this method reads
                    // the legacy library.
                    var colSet = GetReaderColumnSet(reader);
                    if (reader.Read()) module = HydrateModuleFromReader(reader, colSet);
                }
            }

            return module;
        }

        /// <summary>
        /// Loads one inverter by display name into the form's InverterData, keeping every spec as
        /// text; returns null when no row matches.
        /// </summary>
        public static StringSizeForm.InverterData GetInverterFromDB(string fullInverterName)
        {
            StringSizeForm.InverterData inv = null;

            using (var conn = new SQLiteConnection(App.inverterDbConnectionString))
            {
                conn.Open();

                var cmd = new SQLiteCommand(
                     @"SELECT * 
                                                  FROM Inverters 
                                                  WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                     OR ((CompanyName || ' ' || ModelName) = @search
                                                         AND ModelName LIKE (SeriesName || '-%'))
                                                  COLLATE NOCASE", conn);
                cmd.Parameters.AddWithValue("@search", fullInverterName);

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        inv = new StringSizeForm.InverterData();
                        inv.companyName = reader["CompanyName"]?.ToString();
                        inv.seriesName = reader["SeriesName"]?.ToString();
                        inv.modelName = reader["ModelName"]?.ToString();

                        inv.maxDCPower = reader["MaximumDCPower"]?.ToString();
                        inv.maxDCVoltage = reader["MaxDCVoltage"]?.ToString();
                        inv.minDCVoltageFeed = reader["MinDCVoltageFeed"]?.ToString();

                        // Both bounds start as empty strings, so a missing or malformed range
                        // leaves them blank rather than null.
                        inv.mpptVoltageRangeMin = "";
                        inv.mpptVoltageRangeMax = "";

                        var fullMpptStr = reader["MPPTVoltageRange"]?.ToString();
                        if (!string.IsNullOrEmpty(fullMpptStr))
                        {
                            // Splits on a hyphen or a tilde and takes the first two parts.
                            // Example: "200 ~ 480" gives "200" and "480", while a value with no
                            // separator gives one part and the bounds stay empty.
                            var splitVals = fullMpptStr.Split(new[] { '-', '~' });
                            if (splitVals.Length >= 2)
                            {
                                inv.mpptVoltageRangeMin = splitVals[0].Trim();
                                inv.mpptVoltageRangeMax = splitVals[1].Trim();
                            }
                        }

                        inv.numMpptTrackers = reader["NumMPPTTrackers"]?.ToString();
                        inv.DCInputers = reader["DCInputs"]?.ToString();
                        inv.maxACPower = reader["MaxACPower"]?.ToString();
                        inv.nominalACVoltage = reader["NominalACVoltage"]?.ToString();
                        inv.maxACCurrent = reader["MaxACCurrent"]?.ToString();

                        inv.pdfDownload = reader["PDFDownload"]?.ToString();
                        inv.inverterPicture = reader["InverterPicture"]?.ToString();

                        // Only the text "1" counts as optimized; NULL, 0 and any other value give
                        // false.
                        inv.solarEdgeOptimized = (reader["SolarEdge"]?.ToString() == "1");

                        // The name is rebuilt with FormatInverterDisplayName instead of being
                        // copied from the search text, so it takes the standard shape even when
                        // the row was found through the other match branch.
                        inv.fullInverterName = FormatInverterDisplayName(inv.companyName, inv.seriesName, inv.modelName);
                    }
                }
            }

            return inv;
        }

        // -------------------------
        //  OPTIMIZER CATALOG
        // -------------------------

        public static List<OptimizerData> GetAllOptimizers()
        {
            // Returns every optimizer, ordered by family and then model, with each row read
            // through ReadOptimizer.
            var list = new List<OptimizerData>();
            using (var conn = new SQLiteConnection(App.optimizerDbConnectionString))
            {
                conn.Open();
                var cmd = new SQLiteCommand("SELECT * FROM Optimizers ORDER BY Family, Model", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(ReadOptimizer(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Lists optimizer names in the same family-then-model order as GetAllOptimizers, each with
        /// the prefix that GetOptimizerFromDB removes again.
        /// </summary>
        public static List<string> GetAllOptimizerNames()
        {
            var names = new List<string>();
            using (var conn = new SQLiteConnection(App.optimizerDbConnectionString))
            {
                conn.Open();
                var cmd = new SQLiteCommand("SELECT Model FROM Optimizers ORDER BY Family, Model", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        names.Add("SolarEdge " + reader["Model"]);
                }
            }
            return names;
        }

        /// <summary>
        /// Returns the candidate optimizers for a family, smallest MaxInputPower first. Family "P"
        /// also brings in the "C" rows, so the P list holds both families; any other value matches
        /// its own family only.
        /// </summary>
        public static List<OptimizerData> GetOptimizersForFamily(string family)
        {
            var list = new List<OptimizerData>();
            using (var conn = new SQLiteConnection(App.optimizerDbConnectionString))
            {
                conn.Open();
                var sql = family == "P"
                    ? "SELECT * FROM Optimizers WHERE Family IN ('P','C') ORDER BY MaxInputPower"
                    : "SELECT * FROM Optimizers WHERE Family = @family ORDER BY MaxInputPower";
                var cmd = new SQLiteCommand(sql, conn);
                // Only the non-P query has a placeholder, so the parameter is bound in that case
                // alone.
                if (family != "P")
                    cmd.Parameters.AddWithValue("@family", family);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(ReadOptimizer(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Finds one optimizer by model, ignoring case in SQL. A name carrying the display prefix
        /// from GetAllOptimizerNames is accepted because the prefix is removed first; the result is
        /// null when no model matches.
        /// </summary>
        public static OptimizerData GetOptimizerFromDB(string model)
        {
            if (model.StartsWith("SolarEdge "))
                model = model.Substring("SolarEdge ".Length);

            using (var conn = new SQLiteConnection(App.optimizerDbConnectionString))
            {
                conn.Open();
                var cmd = new SQLiteCommand("SELECT * FROM Optimizers WHERE Model = @model COLLATE NOCASE", conn);
                cmd.Parameters.AddWithValue("@model", model);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                        return ReadOptimizer(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the first candidate, in ascending MaxInputPower order, whose MaxInputIsc is at
        /// least the module Isc and whose MaxInputPower covers modulePmax times
        /// ModulesPerOptimizer. The Isc check is made per module and is not multiplied; the result
        /// is null when nothing fits.
        /// </summary>
        public static OptimizerData AutoSelectOptimizer(string family, double moduleIsc, double modulePmax,
            bool preferDomesticContent = false)
        {
            // Candidates sorted by MaxInputPower ascending = natural fit order (small first)
            var candidates = GetOptimizersForFamily(family);

            // The domestic-content preference applies only to family P, whose candidate list
            // already holds the C rows; the first C optimizer that fits is returned even if a
            // smaller P one would also fit.
            if (preferDomesticContent && family == "P")
            {
                // Try C family first (domestic content)
                foreach (var opt in candidates)
                {
                    if (opt.Family != "C") continue;
                    double stringPower = modulePmax * opt.ModulesPerOptimizer;
                    if (moduleIsc <= opt.MaxInputIsc && stringPower <= opt.MaxInputPower)
                        return opt;
                }
            }

            // Standard fit: find smallest optimizer whose limits accommodate this module group
            foreach (var opt in candidates)
            {
                // Example: a 420 W module on an optimizer with ModulesPerOptimizer 2 needs a
                // MaxInputPower of at least 840 W, and with a moduleIsc of 11 A a MaxInputIsc of
                // at least 11 A. Because the list is ascending, the first match is the smallest
                // fit, which can be a C row when the family is P.
                double stringPower = modulePmax * opt.ModulesPerOptimizer;
                if (moduleIsc <= opt.MaxInputIsc && stringPower <= opt.MaxInputPower)
                    return opt;
            }

            return null; // module group too large for any single optimizer
        }

        /// <summary>
        /// Upserts an optimizer by model. Unlike the module and inverter versions, any count above
        /// zero leads to an update, which writes to every row with that model.
        /// </summary>
        public static bool AddOrUpdateOptimizer(OptimizerData opt)
        {
            using (var conn = new SQLiteConnection(App.optimizerDbConnectionString))
            {
                conn.Open();
                // Existence is checked on the model alone, ignoring case; family is not part of
                // the key.
                var checkCmd = new SQLiteCommand("SELECT COUNT(*) FROM Optimizers WHERE Model = @model COLLATE NOCASE", conn);
                checkCmd.Parameters.AddWithValue("@model", opt.Model);
                var count = (long)checkCmd.ExecuteScalar();

                SQLiteCommand cmd;
                // Both statements share the one parameter set bound below, so each statement's
                // placeholder names must be among them; the update leaves Model as it is and uses
                // @model only in its WHERE clause.
                if (count == 0)
                {
                    cmd = new SQLiteCommand(
                        @"
                        INSERT INTO Optimizers (Family, Model, MaxInputPower, MaxInputIsc,
                            ModulesPerOptimizer, OutputVoltage, MinOptimizersPerString,
                            MaxOptimizersPerString, MaxContinuousPowerPerString,
                            MaxConnectedPowerPerString, MaxStringLengthDelta, CompatibleInverterSeries,
                            DatasheetUrl)
                        VALUES (@family, @model, @power, @isc, @mpo, @voltage, @min, @max,
                            @continuous, @connected, @delta, @compat, @url)", conn);
                }
                else
                {
                    cmd = new SQLiteCommand(
                        @"
                        UPDATE Optimizers SET Family=@family, MaxInputPower=@power, MaxInputIsc=@isc,
                            ModulesPerOptimizer=@mpo, OutputVoltage=@voltage, MinOptimizersPerString=@min,
                            MaxOptimizersPerString=@max, MaxContinuousPowerPerString=@continuous,
                            MaxConnectedPowerPerString=@connected, MaxStringLengthDelta=@delta,
                            CompatibleInverterSeries=@compat, DatasheetUrl=@url
                        WHERE Model=@model COLLATE NOCASE", conn);
                }

                cmd.Parameters.AddWithValue("@family", opt.Family);
                cmd.Parameters.AddWithValue("@model", opt.Model);
                cmd.Parameters.AddWithValue("@power", opt.MaxInputPower);
                cmd.Parameters.AddWithValue("@isc", opt.MaxInputIsc);
                cmd.Parameters.AddWithValue("@mpo", opt.ModulesPerOptimizer);
                cmd.Parameters.AddWithValue("@voltage", opt.OutputVoltage);
                cmd.Parameters.AddWithValue("@min", opt.MinOptimizersPerString);
                cmd.Parameters.AddWithValue("@max", opt.MaxOptimizersPerString);
                cmd.Parameters.AddWithValue("@continuous", opt.MaxContinuousPowerPerString);
                cmd.Parameters.AddWithValue("@connected", opt.MaxConnectedPowerPerString);
                cmd.Parameters.AddWithValue("@delta", opt.MaxStringLengthDelta);
                // Null compatibility and datasheet text are stored as empty strings, so they read
                // back as "" rather than null.
                cmd.Parameters.AddWithValue("@compat", opt.CompatibleInverterSeries ?? "");
                cmd.Parameters.AddWithValue("@url", opt.DatasheetUrl ?? "");

                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Maps the current row to OptimizerData with direct conversions; Convert throws on a NULL
        /// in any numeric column, so those columns need values for a row to load.
        /// </summary>
        private static OptimizerData ReadOptimizer(System.Data.SQLite.SQLiteDataReader reader)
        {
            var opt = new OptimizerData
            {
                Family = reader["Family"].ToString(),
                Model = reader["Model"].ToString(),
                MaxInputPower = Convert.ToDouble(reader["MaxInputPower"]),
                MaxInputIsc = Convert.ToDouble(reader["MaxInputIsc"]),
                ModulesPerOptimizer = Convert.ToInt32(reader["ModulesPerOptimizer"]),
                OutputVoltage = Convert.ToDouble(reader["OutputVoltage"]),
                MinOptimizersPerString = Convert.ToInt32(reader["MinOptimizersPerString"]),
                MaxOptimizersPerString = Convert.ToInt32(reader["MaxOptimizersPerString"]),
                MaxContinuousPowerPerString = Convert.ToDouble(reader["MaxContinuousPowerPerString"]),
                MaxConnectedPowerPerString = Convert.ToDouble(reader["MaxConnectedPowerPerString"]),
                MaxStringLengthDelta = Convert.ToInt32(reader["MaxStringLengthDelta"]),
                CompatibleInverterSeries = reader["CompatibleInverterSeries"].ToString()
            };
            // DatasheetUrl is read inside a try so that any exception from reading it, such as on
            // a table without that column, is ignored and the property keeps its default.
            try { opt.DatasheetUrl = reader["DatasheetUrl"]?.ToString(); } catch { }
            // MaxInputVoltage is not read from the row; it is filled in from
            // OptimizerVoltageLookup by model after the row is read.
            opt.MaxInputVoltage = OptimizerVoltageLookup.LookupMaxInputVoltage(opt.Model);
            return opt;
        }
    }
}
