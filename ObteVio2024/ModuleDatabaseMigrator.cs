using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;

namespace ObteVio
{
    /// <summary>
    /// Additive, idempotent schema migrator for the pv_modules database.
    /// Safe to call repeatedly — returns a MigrationResult with no columns
    /// added when no migrations are needed.
    ///
    /// Forward migration only. A backup copy of the database is made once,
    /// before the first schema change.
    /// </summary>
    public static class ModuleDatabaseMigrator
    {
        /// <summary>
        /// Canonical ordered list of v2 columns expected on pv_modules after a
        /// successful EnsureSchemaV2 call. source='manual' default covers
        /// existing rows.
        /// </summary>
        public static readonly IReadOnlyList<(string Column, string SqlType)> V2Columns =
            new List<(string, string)>
            {
                ("alpha_isc_pct",     "REAL"),
                ("gamma_pmax_pct",    "REAL"),
                ("isc_a",             "REAL"),
                ("cell_count",        "INTEGER"),
                ("t_noct_c",          "REAL"),
                ("bifacial",          "INTEGER NOT NULL DEFAULT 0"),
                ("bifaciality_pct",   "REAL"),
                ("length_mm",         "INTEGER"),
                ("width_mm",          "INTEGER"),
                ("thickness_mm",      "INTEGER"),
                ("weight_kg",         "REAL"),
                ("full_module_name",  "TEXT"),
                ("source",            "TEXT NOT NULL DEFAULT 'manual'"),
                ("imported_at",       "TEXT")
            };

        /// <summary>
        /// Appended to the database path to name the one-time backup file, for example "modules.db"
        /// becomes "modules.db.pre-batch-b.backup".
        /// </summary>
        public const string BackupSuffix = ".pre-batch-b.backup";

        public sealed class MigrationResult
        {
            public int ColumnsAdded { get; set; }
            public bool BackupCreated { get; set; }
            public string BackupPath { get; set; }
            public IReadOnlyList<string> AddedColumnNames { get; set; } = new List<string>();
        }

        /// <summary>
        /// Throws if the path is blank or the file is missing. When every V2 column already exists,
        /// no backup is made and the result reports zero columns added.
        /// </summary>
        public static MigrationResult EnsureSchemaV2(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ArgumentException("dbPath is null or empty", nameof(dbPath));
            if (!File.Exists(dbPath))
                throw new FileNotFoundException("Module database not found", dbPath);

            var result = new MigrationResult();

            List<(string Column, string SqlType)> toAdd;
            // The first connection only reads the schema and is closed before the file is copied,
            // so the backup is taken while this code holds no open connection.
            using (var conn = new SQLiteConnection("Data Source=" + dbPath))
            {
                conn.Open();
                var existing = GetColumnNames(conn, "pv_modules");
                toAdd = V2Columns
                    .Where(c => !existing.Contains(c.Column, StringComparer.OrdinalIgnoreCase))
                    .ToList();
            }

            if (toAdd.Count == 0)
                return result;

            // Backup once, before any DDL. Subsequent calls observe the backup
            // already exists and do not overwrite it (forward-only contract).
            var backupPath = dbPath + BackupSuffix;
            // An existing backup is never overwritten, so it keeps the database as it was before
            // the first migration; BackupPath is reported either way.
            if (!File.Exists(backupPath))
            {
                File.Copy(dbPath, backupPath);
                result.BackupCreated = true;
                result.BackupPath = backupPath;
            }
            else
            {
                result.BackupPath = backupPath;
            }

            var addedNames = new List<string>();
            using (var conn = new SQLiteConnection("Data Source=" + dbPath))
            {
                conn.Open();
                // Each column is added in its own statement with no transaction. If one fails, the
                // columns before it stay added, and the next call adds only what is still missing.
                foreach (var (col, type) in toAdd)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // ALTER TABLE ADD COLUMN with NOT NULL DEFAULT works in
                        // SQLite for non-null defaults; for nullable REAL/INTEGER
                        // we use no constraint.
                        cmd.CommandText = "ALTER TABLE pv_modules ADD COLUMN " + col + " " + type;
                        cmd.ExecuteNonQuery();
                    }
                    addedNames.Add(col);
                }
            }

            result.ColumnsAdded = addedNames.Count;
            result.AddedColumnNames = addedNames;
            return result;
        }

        /// <summary>
        /// Names go into a case-insensitive set because SQLite column names are case-insensitive. A
        /// missing table gives no rows, so an empty set.
        /// </summary>
        private static HashSet<string> GetColumnNames(SQLiteConnection conn, string tableName)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // PRAGMA table_info returns: cid, name, type, notnull, dflt_value, pk
                        names.Add(reader.GetString(1));
                    }
                }
            }
            return names;
        }
    }
}
