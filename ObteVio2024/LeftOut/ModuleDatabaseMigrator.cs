using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Upgrades an existing pv_modules table in place by adding the columns listed in V2Columns;
    /// existing columns and rows are left as they are.
    /// </summary>
    public static class ModuleDatabaseMigrator
    {
        /// <summary>Backup file suffix. An existing backup with this exact name
        /// is kept and never overwritten.</summary>
        public const string BackupSuffix = ".pre-batch-b.backup";

        public sealed class MigrationResult
        {
            public int ColumnsAdded { get; set; }
            public bool BackupCreated { get; set; }
            public string BackupPath { get; set; }
            public IReadOnlyList<string> AddedColumnNames { get; set; } = new List<string>();
        }

        /// <summary>
        /// Migrates an existing module DB to v2 schema by ALTER-adding any missing columns.
        /// Idempotent — re-running on an already-migrated DB makes no changes.
        /// Backs up the DB to {dbPath}.pre-batch-b.backup before any modification.
        /// </summary>
        public static MigrationResult EnsureSchemaV2(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ArgumentException("dbPath is null or empty", nameof(dbPath));
            if (!File.Exists(dbPath))
                throw new FileNotFoundException("Module database not found", dbPath);

            var result = new MigrationResult();

            // Determine which v2 columns are missing, without writing anything yet.
            List<(string name, string decl)> missing;
            // The first connection only reads, so a database already at v2 is opened but never
            // written and no backup is made.
            using (var conn = new SQLiteConnection("Data Source=" + dbPath))
            {
                conn.Open();
                var existing = GetColumnNames(conn, "pv_modules");
                // SQLite column names are case-insensitive, so comparison ignores case to avoid
                // adding a column that exists under other casing.
                missing = V2Columns.Where(c => !existing.Contains(c.name, StringComparer.OrdinalIgnoreCase)).ToList();
            }

            if (missing.Count == 0)
                return result; // already v2 — no-op

            // Only back up when we actually intend to modify. Skip the backup entirely
            // when there's nothing to do; otherwise idempotent migrations pile up .backup
            // files on every PV folder open.
            var backupPath = dbPath + BackupSuffix;
            // An existing backup is kept, so after a second upgrade it still holds the state
            // before the first one.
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
                // Each ALTER runs by itself without a transaction; if one fails, earlier columns
                // stay added and the exception propagates with the result discarded.
                foreach (var (name, decl) in missing)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // Names and declarations come only from V2Columns. NOT NULL columns need a
                        // DEFAULT here because SQLite requires one to add them to a table that has
                        // rows.
                        cmd.CommandText = $"ALTER TABLE pv_modules ADD COLUMN {name} {decl}";
                        cmd.ExecuteNonQuery();
                    }
                    addedNames.Add(name);
                }
            }

            result.ColumnsAdded = addedNames.Count;
            result.AddedColumnNames = addedNames;
            return result;
        }

        private static HashSet<string> GetColumnNames(SQLiteConnection conn, string tableName)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                // Row field 1 of table_info is the column name. A missing table yields no rows, so
                // every V2 column counts as missing.
                cmd.CommandText = $"PRAGMA table_info({tableName})";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        names.Add(r.GetString(1));
                    }
                }
            }
            return names;
        }

        public static readonly IReadOnlyList<(string name, string decl)> V2Columns =
            new List<(string name, string decl)>
            {
                ("alpha_isc_pct", "REAL"),
                ("gamma_pmax_pct", "REAL"),
                ("isc_a", "REAL"),
                ("cell_count", "INTEGER"),
                ("t_noct_c", "REAL"),
                ("bifacial", "INTEGER NOT NULL DEFAULT 0"),
                ("bifaciality_pct", "REAL"),
                ("length_mm", "INTEGER"),
                ("width_mm", "INTEGER"),
                ("thickness_mm", "INTEGER"),
                ("weight_kg", "REAL"),
                ("full_module_name", "TEXT"),
                ("source", "TEXT NOT NULL DEFAULT 'manual'"),
                ("imported_at", "TEXT"),
            };
    }
}
