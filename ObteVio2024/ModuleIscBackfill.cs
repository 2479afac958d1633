/*
 * Writes a fixed, compiled-in table of per-model current values into the isc_a column of the
 * pv_modules table of a SQLite database, and fingerprints that same table. Apply checks the path
 * first. Then, inside one transaction, it makes sure the column exists and runs one parameterised
 * UPDATE per bundled entry. Each UPDATE fills a row only while its isc_a is still NULL, and Apply
 * sums the affected-row counts. CanonicalSha256 never touches a database: it serialises the same
 * entries in list order and hashes them, giving a stable fingerprint of exactly which value set
 * Apply would write. Both methods only read the static Rows list, so they share no mutable state
 * and can be called in any order.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Backfills the bundled module DB's isc_a column from the bundled value set
    /// (CEC_Modules.csv I_sc_ref values and datasheet STC tables).
    /// Only rows whose isc_a is NULL are updated; existing values are
    /// never overwritten.
    /// </summary>
    public static class ModuleIscBackfill
    {
        /// <summary>
        /// Idempotent. Adds the optional isc_a column if absent, then applies the
        /// bundled value set to NULL rows. Returns rows updated.
        /// </summary>
        public static int Apply(string dbPath)
        {
            // Fails fast before any connection is opened. A null, empty or whitespace-only path
            // raises ArgumentException naming the parameter, so no file is created or opened and
            // no transaction is started.
            if (string.IsNullOrWhiteSpace(dbPath)) throw new ArgumentException("dbPath is null or empty", "dbPath");
            // This check is needed because System.Data.SQLite, by default, creates a new empty
            // database file when asked to open a path that does not exist. Without the check,
            // Apply would leave a stray file behind and then fail later at the ALTER step, because
            // that new file has no pv_modules table.
            if (!File.Exists(dbPath)) throw new FileNotFoundException("Module database not found", dbPath);

            // The using block closes the connection on every exit path, including an exception
            // thrown by any of the statements below, so a failed call never leaves the database
            // file held open.
            using (var conn = new SQLiteConnection("Data Source=" + dbPath))
            {
                // Open must come before BeginTransaction. All statements below, including the
                // schema query, the ALTER and every UPDATE, run on this single connection.
                conn.Open();
                // One transaction covers both the schema change and every UPDATE, so the call is
                // all-or-nothing. SQLite treats ALTER TABLE as transactional. If any statement
                // throws, Commit is never reached, and disposing the uncommitted transaction rolls
                // back the added column as well as any values already filled.
                using (var tx = conn.BeginTransaction())
                {
                    // 1. Add column if absent (no-op on re-run).
                    bool hasCol = false;
                    // The column is detected by reading the table's schema, rather than by
                    // attempting the ALTER and catching a duplicate-column error. A re-run
                    // therefore goes through the normal path without raising and swallowing an
                    // exception inside the transaction.
                    using (var cmd = conn.CreateCommand())
                    {
                        // Each command is bound to tx so that it runs inside the transaction
                        // opened above; the same assignment is repeated for every command this
                        // method creates.
                        cmd.Transaction = tx;
                        cmd.CommandText = "PRAGMA table_info(pv_modules)";
                        // The reader is disposed at the end of this block, before the next command
                        // executes on the same connection.
                        using (var r = cmd.ExecuteReader())
                        {
                            // The loop scans every column and does not stop at the first match.
                            // The outcome is the same either way, because hasCol can only change
                            // from false to true.
                            while (r.Read())
                            {
                                // Ordinal 1 of a table_info row is the column name; ordinal 0 is
                                // the column's position number. The comparison ignores case
                                // because SQLite identifiers are case-insensitive. A column
                                // already named ISC_A therefore counts as present, and no
                                // conflicting second ALTER is issued.
                                if (string.Equals(r.GetString(1), "isc_a", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Once this flag is set, nothing resets it; a single matching
                                    // column is enough to skip the schema change.
                                    hasCol = true;
                                }
                            }
                        }
                    }
                    // On a database that already has the column, including one where an earlier
                    // Apply committed, this branch is skipped. That is what makes the schema step
                    // safe to repeat.
                    if (!hasCol)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // ADD COLUMN with no DEFAULT gives every existing row NULL in isc_a.
                            // Straight after this step, every row in the table is therefore
                            // eligible for the UPDATE below, subject to its Manufacturer and Model
                            // matching.
                            cmd.CommandText = "ALTER TABLE pv_modules ADD COLUMN isc_a REAL";
                            // The return value is ignored; for this DDL statement it carries no
                            // row count the method needs.
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // 2. Apply values; only match NULL rows so we never clobber real data.
                    int updated = 0;
                    // A single command is built once and re-executed for each bundled entry with
                    // fresh parameter values. This avoids building new SQL text per row and keeps
                    // every execution inside the same transaction.
                    using (var cmd = conn.CreateCommand())
                    {
                        // Binding this command to tx means its changes become durable only at the
                        // Commit below, together with any column added above.
                        cmd.Transaction = tx;
                        // The isc_a IS NULL condition is the overwrite guard. A row already
                        // filled, whether by hand, by other code or by a previous run, no longer
                        // matches, so the UPDATE leaves it alone and it adds nothing to the count.
                        // Manufacturer and Model must both equal the entry's strings. An entry
                        // with no matching database row simply changes nothing and is not reported
                        // separately.
                        cmd.CommandText =
                            "UPDATE pv_modules SET isc_a=@isc " +
                            "WHERE Manufacturer=@m AND Model=@mo AND isc_a IS NULL";
                        // Parameters are added once with fixed types, and only their Value changes
                        // inside the loop. @isc is sent as a double, matching the REAL type given
                        // to the column by the ALTER above.
                        var pIsc = cmd.Parameters.Add("@isc", System.Data.DbType.Double);
                        // Manufacturer and model are bound as string parameters and never
                        // concatenated into the SQL. Text containing quotes, commas, slashes or
                        // parentheses, as many model names do, is therefore compared literally.
                        var pMfr = cmd.Parameters.Add("@m", System.Data.DbType.String);
                        // This parameter and @m together form the lookup key; the entry's Source
                        // text is never sent to the database.
                        var pMod = cmd.Parameters.Add("@mo", System.Data.DbType.String);

                        // Entries are applied in list order. Order matters only when two entries
                        // share the same Manufacturer and Model. In that case the first one fills
                        // the NULL row, the second finds isc_a already set and changes nothing,
                        // and so the earlier value wins.
                        foreach (var row in Rows)
                        {
                            // All three parameters are reassigned on every pass, so no value from
                            // a previous entry can carry over into the next execution.
                            pIsc.Value = row.Isc;
                            pMfr.Value = row.Manufacturer;
                            // The model string is matched exactly as written in Rows, including
                            // embedded spaces, plus signs and suffixes, so a differently spelled
                            // model in the database is not filled.
                            pMod.Value = row.Model;
                            // ExecuteNonQuery returns the number of rows this UPDATE changed. If
                            // several database rows share one Manufacturer and Model, all of them
                            // are filled and each one is counted. For example, two matching NULL
                            // rows plus one matching row that already has a value add 2 to
                            // updated.
                            updated += cmd.ExecuteNonQuery();
                        }
                    }
                    // Commit runs only after every entry has been processed; until this point,
                    // nothing from this call is visible to other connections or persisted to the
                    // file.
                    tx.Commit();
                    // The count covers only rows changed by this call. Running Apply again right
                    // after a successful run returns 0, because every row the first run filled now
                    // fails the IS NULL test and no new column is added.
                    return updated;
                }
            }
        }

        /// <summary>
        /// SHA-256 over a canonical, deterministic encoding of the value set
        /// (Manufacturer \t Model \t isc with F2 \t Source \n), as lowercase hex.
        /// </summary>
        public static string CanonicalSha256()
        {
            // The whole set is built into one text before hashing. The digest therefore covers the
            // entries as one contiguous string, with tab separators inside each line and a line
            // feed after every line, the last line included.
            var sb = new StringBuilder();
            // Iteration follows list order, so swapping two entries changes the hash even though
            // Apply would write the same values to the same rows.
            foreach (var r in Rows)
            {
                // Isc is written with exactly two decimals under the invariant culture, so the
                // text does not depend on the machine's locale; 14.1 always becomes 14.10, never
                // 14,10. Digits past the second decimal are rounded away, so 14.001 and 14.004
                // both serialise as 14.00 and give the same hash. Source is hashed even though
                // Apply never writes it, so editing only an attribution changes the fingerprint
                // without changing what Apply does.
                sb.Append(r.Manufacturer).Append('\t')
                  .Append(r.Model).Append('\t')
                  .Append(r.Isc.ToString("F2", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.Source).Append('\n');
            }
            // A new hash object is created per call and disposed afterwards, so the method holds
            // no state between calls and concurrent callers do not share an instance.
            using (var sha = SHA256.Create())
            {
                // Encoding.UTF8.GetBytes emits no byte-order mark. Non-ASCII characters, such as
                // the full-width parentheses in some Source strings, become multi-byte sequences,
                // so the digest depends on the exact Unicode characters rather than on how the
                // text looks. The result is always 32 bytes.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // Two hex characters per byte means a capacity of 64, which is exactly the length
                // of the final string, so the builder never has to grow.
                var hex = new StringBuilder(bytes.Length * 2);
                // The x2 format writes each byte as two lowercase hex digits, padding with a
                // leading zero: byte 10 becomes 0a and byte 255 becomes ff. The output is
                // therefore always 64 characters.
                foreach (var b in bytes) hex.Append(b.ToString("x2"));
                // The result depends only on the compiled-in Rows list. It is identical on every
                // call within one build, and it changes only when an entry's text, its value at
                // two decimals, or its position in the list changes.
                return hex.ToString();
            }
        }

        // --- Bundled backfill set. ---
        //
        // Schema: (Manufacturer, Model, Isc in amps, Source attribution).
        // Apply only rewrites rows whose Isc is NULL — never overwrites
        // existing values.
        public static readonly System.Collections.Generic.IReadOnlyList<(string Manufacturer, string Model, double Isc, string Source)> Rows = Array.AsReadOnly(new (string Manufacturer, string Model, double Isc, string Source)[]
        {
            ("Astronergy","CHSM66RN(DG)/F-BH-600", 15.78, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM66RN(DG)/F-BH-600; 2023.12.17 11/14/2024)"),
            ("Astronergy","CHSM66RN(DG)/F-BH-610", 15.94, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM66RN(DG)/F-BH-610; 2023.12.17 11/14/2024)"),
            ("Astronergy","CHSM66RN(DG)/F-BH-620", 16.11, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM66RN(DG)/F-BH-620; 2023.12.17 11/14/2024)"),
            ("Astronergy","CHSM72N(DG)/F-BH-570", 14.10, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM72N(DG)/F-BH-570; 2023.12.17 11/14/2024)"),
            ("Astronergy","CHSM72N(DG)/F-BH-575", 14.19, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM72N(DG)/F-BH-575; 2023.12.17 11/14/2024)"),
            ("Astronergy","CHSM72N(DG)/F-BH-580", 14.28, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM72N(DG)/F-BH-580; 2023.12.17 11/14/2024)"),
            ("Astronergy","CHSM72N(DG)/F-BH-585", 14.36, @"Data/CEC_Modules.csv I_sc_ref (Chint New Energy Technology Co. Ltd. CHSM72N(DG)/F-BH-585; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS6W-535MS", 13.85, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS6W-535MS; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS6W-540MS", 13.90, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS6W-540MS; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS6W-545MS", 13.95, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS6W-545MS; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS6W-550MS", 14.00, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS6W-550MS; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS6W-555MS", 14.05, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS6W-555MS; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS7L-585MS", 18.32, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7L-590MS", 18.37, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7L-595MS", 18.42, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7L-600MS", 18.47, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7L-605MS", 18.52, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7L-610MS", 18.57, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7L-615MS", 18.62, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27110031/CS-Datasheet-HiKu7_CS7L-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7L-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-645MS", 18.35, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-650MS", 18.39, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-655MS", 18.43, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-660MS", 18.47, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-665MS", 18.51, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-670MS", 18.55, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-675MS", 18.59, @"datasheet STC table, https://static.csisolar.com/wp-content/uploads/2020/10/27105931/CS-Datasheet-HiKu7_CS7N-MS_v2.41_EN.pdf (CS-Datasheet- HiKu7_CS7N-MS_EN)"),
            ("CSI Solar Co., Ltd.","CS7N-685TB-AG", 18.34, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS7N-685TB-AG; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS7N-690TB-AG", 18.39, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS7N-690TB-AG; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS7N-695TB-AG", 18.44, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS7N-695TB-AG; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS7N-700TB-AG", 18.49, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS7N-700TB-AG; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS7N-710TB-AG", 18.59, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS7N-710TB-AG; 2023.12.17 11/14/2024)"),
            ("CSI Solar Co., Ltd.","CS7N-715TB-AG", 18.64, @"Data/CEC_Modules.csv I_sc_ref (CSI Solar Co. Ltd. CS7N-715TB-AG; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-6455-P", 2.58, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-6455-P; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-6460-P", 2.59, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-6460-P; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-7525A-TR1", 3.04, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-7525A-TR1; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-7530A-TR1", 3.05, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-7530A-TR1; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-7535A-TR1", 3.06, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-7535A-TR1; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-7540A-TR1", 3.06, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-7540A-TR1; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-7545A-TR1", 3.07, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-7545A-TR1; 2023.12.17 11/14/2024)"),
            ("First Solar, Inc.","FS-7550A-TR1", 3.08, @"Data/CEC_Modules.csv I_sc_ref (First Solar Inc. FS-7550A-TR1; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.PEAK DUO BLK ML-G10+ 395", 11.10, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.PEAK DUO BLK ML-G10+ 395; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.PEAK DUO BLK ML-G10+ 400", 11.14, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.PEAK DUO BLK ML-G10+ 400; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.PEAK DUO BLK ML-G10+ 405", 11.17, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.PEAK DUO BLK ML-G10+ 405; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.PEAK DUO BLK ML-G10+ 410", 11.20, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.PEAK DUO BLK ML-G10+ 410; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.PEAK DUO ML-G11 485", 13.54, @"datasheet STC table, https://media.qcells.com/v/efMPiTHn/ ()"),
            ("Hanwha Q Cells","Q.PEAK DUO ML-G11 490", 13.57, @"datasheet STC table, https://media.qcells.com/v/efMPiTHn/ ()"),
            ("Hanwha Q Cells","Q.PEAK DUO ML-G11 495", 13.60, @"datasheet STC table, https://media.qcells.com/v/efMPiTHn/ ()"),
            ("Hanwha Q Cells","Q.PEAK DUO ML-G11 500", 13.63, @"datasheet STC table, https://media.qcells.com/v/efMPiTHn/ ()"),
            ("Hanwha Q Cells","Q.TRON BLK M-G2+ 415", 13.49, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.TRON BLK M-G2+ 415; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.TRON BLK M-G2+ 425", 13.66, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.TRON BLK M-G2+ 425; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.TRON BLK M-G2+ 430", 13.74, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.TRON BLK M-G2+ 430; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.TRON M-G2+ 420", 13.73, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.TRON M-G2+ 420; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.TRON M-G2+ 430", 13.89, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.TRON M-G2+ 430; 2023.12.17 11/14/2024)"),
            ("Hanwha Q Cells","Q.TRON M-G2+ 435", 13.97, @"Data/CEC_Modules.csv I_sc_ref (Qcells North America Q.TRON M-G2+ 435; 2023.12.17 11/14/2024)"),
            ("JA Solar","JAM72D40-555/MB", 14.02, @"datasheet STC table, https://www.jasolar.com/uploadfile/2023/0304/20230304083404891.pdf (Global_EN_20230206A)"),
            ("JA Solar","JAM72D40-560/MB", 14.09, @"datasheet STC table, https://www.jasolar.com/uploadfile/2023/0304/20230304083404891.pdf (Global_EN_20230206A)"),
            ("JA Solar","JAM72D40-565/MB", 14.16, @"datasheet STC table, https://www.jasolar.com/uploadfile/2023/0304/20230304083404891.pdf (Global_EN_20230206A)"),
            ("JA Solar","JAM72D40-570/MB", 14.23, @"datasheet STC table, https://www.jasolar.com/uploadfile/2023/0304/20230304083404891.pdf (Global_EN_20230206A)"),
            ("JA Solar","JAM72D40-575/MB", 14.30, @"datasheet STC table, https://www.jasolar.com/uploadfile/2023/0304/20230304083404891.pdf (Global_EN_20230206A)"),
            ("JA Solar","JAM72D40-580/LB", 14.23, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf (Global-EN-20240423A)"),
            ("JA Solar","JAM72D40-580/MB", 14.36, @"datasheet STC table, https://www.jasolar.com/uploadfile/2023/0304/20230304083404891.pdf (Global_EN_20230206A)"),
            ("JA Solar","JAM72D40-585/LB", 14.29, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf (Global-EN-20240423A)"),
            ("JA Solar","JAM72D40-585/MB", 13.89, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM72D40_MB.pdf (Global-EN-20241105A)"),
            ("JA Solar","JAM72D40-590/LB", 14.35, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf (Global-EN-20240423A)"),
            ("JA Solar","JAM72D40-590/MB", 13.94, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM72D40_MB.pdf (Global-EN-20241105A)"),
            ("JA Solar","JAM72D40-595/LB", 14.42, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf (Global-EN-20240423A)"),
            ("JA Solar","JAM72D40-595/MB", 13.99, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM72D40_MB.pdf (Global-EN-20241105A)"),
            ("JA Solar","JAM72D40-600/LB", 14.48, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf (Global-EN-20240423A)"),
            ("JA Solar","JAM72D40-600/MB", 14.04, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM72D40_MB.pdf (Global-EN-20241105A)"),
            ("JA Solar","JAM72D40-605/LB", 14.53, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf (Global-EN-20240423A)"),
            ("JA Solar","JAM72D40-605/MB", 14.09, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM72D40_MB.pdf (Global-EN-20241105A)"),
            ("JA Solar","JAM72D42-625/LB", 15.16, @"datasheet STC table, https://www.jasolar.com/uploadfile/fujian/2025/0121/2fd5fc873399dd6.pdf (Aus-EN-20250109A)"),
            ("JA Solar","JAM72D42-630/LB", 15.21, @"datasheet STC table, https://www.jasolar.com/uploadfile/fujian/2025/0121/2fd5fc873399dd6.pdf (Aus-EN-20250109A)"),
            ("JA Solar","JAM72D42-635/LB", 15.26, @"datasheet STC table, https://www.jasolar.com/uploadfile/fujian/2025/0121/2fd5fc873399dd6.pdf (Aus-EN-20250109A)"),
            ("JA Solar","JAM72D42-640/LB", 15.31, @"datasheet STC table, https://www.jasolar.com/uploadfile/fujian/2025/0121/2fd5fc873399dd6.pdf (Aus-EN-20250109A)"),
            ("JA Solar","JAM78D40-605/GB", 14.09, @"datasheet STC table, https://www.jasolar.com/uploadfile/2022/0928/20220928043052535.pdf (Global_EN_20220921A)"),
            ("JA Solar","JAM78D40-610/GB", 14.16, @"datasheet STC table, https://www.jasolar.com/uploadfile/2022/0928/20220928043052535.pdf (Global_EN_20220921A)"),
            ("JA Solar","JAM78D40-615/GB", 14.23, @"datasheet STC table, https://www.jasolar.com/uploadfile/2022/0928/20220928043052535.pdf (Global_EN_20220921A)"),
            ("JA Solar","JAM78D40-620/GB", 14.30, @"datasheet STC table, https://www.jasolar.com/uploadfile/2022/0928/20220928043052535.pdf (Global_EN_20220921A)"),
            ("JA Solar","JAM78D40-625/GB", 14.36, @"datasheet STC table, https://www.jasolar.com/uploadfile/2022/0928/20220928043052535.pdf (Global_EN_20220921A)"),
            ("JA Solar","JAM78D40-635/MB", 13.89, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM78D40_MB.pdf (Global-EN-20240823A)"),
            ("JA Solar","JAM78D40-640/MB", 13.94, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM78D40_MB.pdf (Global-EN-20240823A)"),
            ("JA Solar","JAM78D40-645/MB", 13.99, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM78D40_MB.pdf (Global-EN-20240823A)"),
            ("JA Solar","JAM78D40-650/MB", 14.04, @"datasheet STC table, https://www.jasolar.eu/fileadmin/data/products/4.0/JAM78D40_MB.pdf (Global-EN-20240823A)"),
            ("Jinko Solar Co., Ltd","JKM580N-72HL4-V", 14.01, @"datasheet STC table, https://jinkosolarcdn.shwebspace.com/uploads/JKM580-605N-72HL4-(V)-F8-EN.pdf (JKM580-605N-72HL4-(V)-F8-EN)"),
            ("Jinko Solar Co., Ltd","JKM610N-78HL4-V", 14.11, @"datasheet STC table, https://www.jinkosolar.com/uploads/JKM610-630N-78HL4-(V)-F4-EN.pdf (JKM610-630N-78HL4-(V)-F4-EN)"),
            ("Jinko Solar Co., Ltd","JKM615N-78HL4-V", 14.18, @"datasheet STC table, (20241115--72)"),
            ("Jinko Solar Co., Ltd","JKM620N-78HL4-V", 14.25, @"datasheet STC table, https://www.jinkosolar.com/uploads/JKM610-630N-78HL4-(V)-F4-EN.pdf (JKM610-630N-78HL4-(V)-F4-EN)"),
            ("Jinko Solar Co., Ltd","JKM625N-78HL4-V", 14.32, @"datasheet STC table, https://www.jinkosolar.com/uploads/JKM610-630N-78HL4-(V)-F4-EN.pdf (JKM610-630N-78HL4-(V)-F4-EN)"),
            ("Jinko Solar Co., Ltd","JKM630N-78HL4-V", 14.39, @"datasheet STC table, https://www.jinkosolar.com/uploads/JKM610-630N-78HL4-(V)-F4-EN.pdf (JKM610-630N-78HL4-(V)-F4-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-560M", 13.89, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-565M", 13.97, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-570M", 14.05, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-575M", 14.14, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-580M", 14.22, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-585M", 14.30, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HGD-590M", 14.38, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F139_LR_5_72_HGD_560_590_M_V1_30_30_and_15_V19_3_EN_8fdcd1a7f4.pdf (LGiLE(PM)-T-PMD-059-F139 LR5-72HGD 560-590M V1（30-30&15框-双认证）-V19.3-EN)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HTH-565M", 14.01, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F138_LR_5_72_HTH_565_585_M_V2_30_30_and_15_Frame_Explorer_V19_fb7474efd7.pdf (LGiLE（PM）-T-PMD-059-F138  LR5-72HTH 565-585M V2（30-30&15Frame-Explorer）-V19)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HTH-570M", 14.07, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F138_LR_5_72_HTH_565_585_M_V2_30_30_and_15_Frame_Explorer_V19_fb7474efd7.pdf (LGiLE（PM）-T-PMD-059-F138  LR5-72HTH 565-585M V2（30-30&15Frame-Explorer）-V19)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HTH-575M", 14.14, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F138_LR_5_72_HTH_565_585_M_V2_30_30_and_15_Frame_Explorer_V19_fb7474efd7.pdf (LGiLE（PM）-T-PMD-059-F138  LR5-72HTH 565-585M V2（30-30&15Frame-Explorer）-V19)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HTH-580M", 14.20, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F138_LR_5_72_HTH_565_585_M_V2_30_30_and_15_Frame_Explorer_V19_fb7474efd7.pdf (LGiLE（PM）-T-PMD-059-F138  LR5-72HTH 565-585M V2（30-30&15Frame-Explorer）-V19)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR5-72HTH-585M", 14.27, @"datasheet STC table, https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F138_LR_5_72_HTH_565_585_M_V2_30_30_and_15_Frame_Explorer_V19_fb7474efd7.pdf (LGiLE（PM）-T-PMD-059-F138  LR5-72HTH 565-585M V2（30-30&15Frame-Explorer）-V19)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HTH-605M", 14.74, @"datasheet STC table, https://static.longi.com/LR_7_72_HTH_605_615_M_30_30_and_15_Frame_Explorer_20240511_V2_d0c9b7df55.pdf (LR7-72HTH 605-630M（30-30&15Frame）-Explorer-20240511 V2)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HTH-610M", 14.80, @"datasheet STC table, https://static.longi.com/LR_7_72_HTH_605_615_M_30_30_and_15_Frame_Explorer_20240511_V2_d0c9b7df55.pdf (LR7-72HTH 605-630M（30-30&15Frame）-Explorer-20240511 V2)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HTH-615M", 14.87, @"datasheet STC table, https://static.longi.com/LR_7_72_HTH_605_615_M_30_30_and_15_Frame_Explorer_20240511_V2_d0c9b7df55.pdf (LR7-72HTH 605-630M（30-30&15Frame）-Explorer-20240511 V2)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVD-635M", 15.01, @"datasheet STC table, https://static.longi.com/LR_7_72_HVD_625_645_M_30_30_and_15_Explorer_V01_EN_6fa071867c.pdf (Hi-MO X10_ Explorer LR7-72HVD 625-645M（30-30&15 Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVD-640M", 15.09, @"datasheet STC table, https://static.longi.com/LR_7_72_HVD_625_645_M_30_30_and_15_Explorer_V01_EN_6fa071867c.pdf (Hi-MO X10_ Explorer LR7-72HVD 625-645M（30-30&15 Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVD-645M", 15.17, @"datasheet STC table, https://static.longi.com/LR_7_72_HVD_625_645_M_30_30_and_15_Explorer_V01_EN_6fa071867c.pdf (Hi-MO X10_ Explorer LR7-72HVD 625-645M（30-30&15 Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVHF-640M", 15.13, @"datasheet STC table, https://static.longi.com/LR_7_72_HVHF_640_670_M_30_30_and_15_V01_EN_Draft_20a92baffa.pdf (Hi- MO X10_ Guardian LR7-72HVHF 640-670M (Anti-dust Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVHF-645M", 15.21, @"datasheet STC table, https://static.longi.com/LR_7_72_HVHF_640_670_M_30_30_and_15_V01_EN_Draft_20a92baffa.pdf (Hi- MO X10_ Guardian LR7-72HVHF 640-670M (Anti-dust Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVHF-650M", 15.29, @"datasheet STC table, https://static.longi.com/LR_7_72_HVHF_640_670_M_30_30_and_15_V01_EN_Draft_20a92baffa.pdf (Hi- MO X10_ Guardian LR7-72HVHF 640-670M (Anti-dust Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVHF-655M", 15.37, @"datasheet STC table, https://static.longi.com/LR_7_72_HVHF_640_670_M_30_30_and_15_V01_EN_Draft_20a92baffa.pdf (Hi- MO X10_ Guardian LR7-72HVHF 640-670M (Anti-dust Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVHF-660M", 15.45, @"datasheet STC table, https://static.longi.com/LR_7_72_HVHF_640_670_M_30_30_and_15_V01_EN_Draft_20a92baffa.pdf (Hi- MO X10_ Guardian LR7-72HVHF 640-670M (Anti-dust Frame）)"),
            ("LONGi Green Energy Technology Co., Ltd.","LR7-72HVHF-665M", 15.53, @"datasheet STC table, https://static.longi.com/LR_7_72_HVHF_640_670_M_30_30_and_15_V01_EN_Draft_20a92baffa.pdf (Hi- MO X10_ Guardian LR7-72HVHF 640-670M (Anti-dust Frame）)"),
            ("Maxeon","SPR-MAX6-400", 10.86, @"Data/CEC_Modules.csv I_sc_ref (Maxeon Solar Technologies Ltd. SPR-MAX6-400; 2023.12.17 11/14/2024)"),
            ("Maxeon","SPR-MAX6-410", 10.89, @"Data/CEC_Modules.csv I_sc_ref (Maxeon Solar Technologies Ltd. SPR-MAX6-410; 2023.12.17 11/14/2024)"),
            ("Risen Energy Co., Ltd","RSM110-8-580BHDG", 17.77, @"Data/CEC_Modules.csv I_sc_ref (Risen Energy Co. Ltd. RSM110-8-580BHDG; 2023.12.17 11/14/2024)"),
            ("Risen Energy Co., Ltd","RSM110-8-585BHDG", 17.88, @"Data/CEC_Modules.csv I_sc_ref (Risen Energy Co. Ltd. RSM110-8-585BHDG; 2023.12.17 11/14/2024)"),
            ("Risen Energy Co., Ltd","RSM110-8-590BHDG", 17.98, @"Data/CEC_Modules.csv I_sc_ref (Risen Energy Co. Ltd. RSM110-8-590BHDG; 2023.12.17 11/14/2024)"),
            ("Risen Energy Co., Ltd","RSM110-8-595BHDG", 18.08, @"Data/CEC_Modules.csv I_sc_ref (Risen Energy Co. Ltd. RSM110-8-595BHDG; 2023.12.17 11/14/2024)"),
            ("Risen Energy Co., Ltd","RSM110-8-600BHDG", 18.18, @"Data/CEC_Modules.csv I_sc_ref (Risen Energy Co. Ltd. RSM110-8-600BHDG; 2023.12.17 11/14/2024)"),
            ("Risen Energy Co., Ltd","RSM110-8-605BHDG", 17.97, @"datasheet STC table, https://en.risen.com/uploads/20240725/RSM110-8-580-605BHDG%20IEC1500V-30mm%202024H1-2-EN.pdf (RSM110-8-580-605BHDG IEC1500V-30mm 2024H1-2-EN.cdr)"),
            ("Risen Energy Co., Ltd","RSM144-10-600BNDG", 14.66, @"datasheet STC table, https://en.risenenergy.com/uploads/20240528/RSM144-10-595-620BNDG%20IEC1500V-30mm%202024H1-2-EN.pdf (RSM144-10-595-620BNDG IEC1500V-30mm 2024H1-2-EN.cdr)"),
            ("Risen Energy Co., Ltd","RSM144-10-610BNDG", 14.77, @"datasheet STC table, https://en.risenenergy.com/uploads/20240528/RSM144-10-595-620BNDG%20IEC1500V-30mm%202024H1-2-EN.pdf (RSM144-10-595-620BNDG IEC1500V-30mm 2024H1-2-EN.cdr)"),
            ("Risen Energy Co., Ltd","RSM144-10-615BNDG", 14.82, @"datasheet STC table, https://en.risenenergy.com/uploads/20240528/RSM144-10-595-620BNDG%20IEC1500V-30mm%202024H1-2-EN.pdf (RSM144-10-595-620BNDG IEC1500V-30mm 2024H1-2-EN.cdr)"),
            ("Seraphim","SRP-575-BTA-BG", 14.01, @"datasheet STC table, https://www.elfor.org/wp-content/uploads/2024/07/SRP-570-585-BTA-BG_182_EN.pdf (SRP-(570-585)-BTA-BG_182_EN_2024V1.1-min)"),
            ("Seraphim","SRP-580-BTA-BG", 14.07, @"datasheet STC table, https://www.elfor.org/wp-content/uploads/2024/07/SRP-570-585-BTA-BG_182_EN.pdf (SRP-(570-585)-BTA-BG_182_EN_2024V1.1-min)"),
            ("Seraphim","SRP-585-BTA-BG", 14.13, @"datasheet STC table, https://www.elfor.org/wp-content/uploads/2024/07/SRP-570-585-BTA-BG_182_EN.pdf (SRP-(570-585)-BTA-BG_182_EN_2024V1.1-min)"),
            ("Trina Solar","TSM-650DEG21C.20", 18.35, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar TSM-650DEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-655DEG21C.20", 18.40, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar TSM-655DEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-660DEG21C.20", 18.45, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar TSM-660DEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-665DEG21C.20", 18.50, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar TSM-665DEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-670DEG21C.20", 18.55, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar TSM-670DEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-695NEG21C.20", 18.28, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar Co.Ltd TSM-695NEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-700NEG21C.20", 18.32, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar Co.Ltd TSM-700NEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-705NEG21C.20", 18.36, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar Co.Ltd TSM-705NEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-710NEG21C.20", 18.40, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar Co.Ltd TSM-710NEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-715NEG21C.20", 18.44, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar Co.Ltd TSM-715NEG21C.20; 2023.12.17 11/14/2024)"),
            ("Trina Solar","TSM-720NEG21C.20", 18.49, @"Data/CEC_Modules.csv I_sc_ref (Trina Solar Co.Ltd TSM-720NEG21C.20; 2023.12.17 11/14/2024)"),
            ("Yingli Solar","YL560CF-50e", 14.14, @"datasheet STC table, https://www.gioxas.eu/wp-content/uploads/2024/06/YLD_DS_PANDA-3.0-PRO_144GG585_EN_V05.pdf ()"),
            ("Yingli Solar","YL565CF-50e", 14.20, @"datasheet STC table, https://www.gioxas.eu/wp-content/uploads/2024/06/YLD_DS_PANDA-3.0-PRO_144GG585_EN_V05.pdf ()"),
            ("Yingli Solar","YL570CF-50e", 14.26, @"datasheet STC table, https://www.gioxas.eu/wp-content/uploads/2024/06/YLD_DS_PANDA-3.0-PRO_144GG585_EN_V05.pdf ()"),
            ("Yingli Solar","YL575CF-50e", 14.32, @"datasheet STC table, https://www.gioxas.eu/wp-content/uploads/2024/06/YLD_DS_PANDA-3.0-PRO_144GG585_EN_V05.pdf ()"),
            ("ZNShine Solar","ZXM7-UHLDD144-570", 14.23, @"datasheet STC table, https://solarpvpros.com/content/Products/ZNShine/ZXM7-UHLDD144-580W.pdf (ZXM7-UHLDD144 182_2278×1134(30×32NH)_555-580W_350mm_20230630_E)"),
            ("ZNShine Solar","ZXM7-UHLDD144-575", 14.29, @"datasheet STC table, https://solarpvpros.com/content/Products/ZNShine/ZXM7-UHLDD144-580W.pdf (ZXM7-UHLDD144 182_2278×1134(30×32NH)_555-580W_350mm_20230630_E)"),
            ("ZNShine Solar","ZXM7-UHLDD144-580", 14.35, @"datasheet STC table, https://solarpvpros.com/content/Products/ZNShine/ZXM7-UHLDD144-580W.pdf (ZXM7-UHLDD144 182_2278×1134(30×32NH)_555-580W_350mm_20230630_E)"),
        });
    }
}
