/*
 * Stores a drawing's platform identity as a five-string Xrecord in the named objects dictionary,
 * and reads it back. The five values are four GUID strings and a fingerprint. Bind always writes,
 * replacing any existing record. TryBindUnbound writes only when no record exists. Both reject
 * incomplete identities through Validate first. Read returns null for anything malformed rather
 * than throwing. DrawingDocumentFingerprint produces strings in the exact "sha256:" plus 64
 * lowercase hex form that IsFingerprint accepts.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.WebBridge;

namespace ObteVio.AutoCadWebBridge
{
    /// <summary>Persists managed platform identity inside the drawing. The drawing file path never identifies a project.</summary>
    public static class DrawingPlatformBindingStore
    {
        public const string RecordName = "LEAF_PLATFORM_BINDING_V1";

        public static void Bind(Database database, HostDocumentIdentity identity)
        {
            Validate(database, identity);
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // An existing record is reopened for write and overwritten in place. Otherwise a
                // new one is created and registered with the transaction.
                var record = nod.Contains(RecordName) ? (Xrecord)tr.GetObject(nod.GetAt(RecordName), OpenMode.ForWrite) : CreateRecord(nod, tr);
                Write(record, identity);
                tr.Commit();
            }
        }

        /// <returns>False when this drawing was already bound; callers must not replace its project on open.</returns>
        public static bool TryBindUnbound(Database database, HostDocumentIdentity identity)
        {
            Validate(database, identity);
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // Returning here disposes the transaction without committing, so an existing
                // binding stays untouched.
                if (nod.Contains(RecordName)) return false;
                Write(CreateRecord(nod, tr), identity);
                tr.Commit();
                return true;
            }
        }

        public static HostDocumentIdentity Read(Database database)
        {
            if (database == null) return null;
            using (var tr = database.TransactionManager.StartOpenCloseTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(RecordName)) return null;
                var values = ((Xrecord)tr.GetObject(nod.GetAt(RecordName), OpenMode.ForRead)).Data?.AsArray();
                // Any count other than five, such as a truncated or extended record, is treated as
                // unbound rather than partially read.
                if (values == null || values.Length != 5) return null;
                // Every field must parse, and the fifth must pass the fingerprint check. One bad
                // value discards the whole identity.
                if (!Guid.TryParse(values[0].Value as string, out var tenant) || !Guid.TryParse(values[1].Value as string, out var project) || !Guid.TryParse(values[2].Value as string, out var drawing) || !Guid.TryParse(values[3].Value as string, out var version) || !IsFingerprint(values[4].Value as string)) return null;
                return new HostDocumentIdentity(tenant, project, drawing, version, (string)values[4].Value);
            }
        }

        /// <summary>
        /// Accepts "sha256:" followed by exactly 64 lowercase hex digits: 7 + 64 = 71 characters.
        /// Uppercase digits are rejected.
        /// </summary>
        private static bool IsFingerprint(string value)
        {
            if (value == null || value.Length != 71 || !value.StartsWith("sha256:", StringComparison.Ordinal)) return false;
            for (int index = 7; index < value.Length; ++index) {
                char character = value[index];
                if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'))) return false;
            }
            return true;
        }

        private static void Validate(Database database, HostDocumentIdentity identity)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            // Empty GUIDs count as missing, so an identity built from default values cannot be
            // bound.
            if (identity == null || identity.PlatformTenantId == Guid.Empty || identity.ProjectId == Guid.Empty || identity.DrawingId == Guid.Empty || identity.DrawingVersionId == Guid.Empty || !IsFingerprint(identity.DocumentFingerprint)) throw new ArgumentException("complete platform drawing identity is required", nameof(identity));
        }
        private static Xrecord CreateRecord(DBDictionary nod, Transaction transaction)
        {
            var record = new Xrecord(); nod.SetAt(RecordName, record); transaction.AddNewlyCreatedDBObject(record, true); return record;
        }
        private static void Write(Xrecord record, HostDocumentIdentity identity)
        {
            record.Data = new ResultBuffer(new[] { new TypedValue((int)DxfCode.Text, identity.PlatformTenantId.ToString()), new TypedValue((int)DxfCode.Text, identity.ProjectId.ToString()), new TypedValue((int)DxfCode.Text, identity.DrawingId.ToString()), new TypedValue((int)DxfCode.Text, identity.DrawingVersionId.ToString()), new TypedValue((int)DxfCode.Text, identity.DocumentFingerprint) });
        }
    }

    public static class DrawingDocumentFingerprint
    {
        public static string Create(Database database)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            // The NUL byte separates the fixed label from the drawing's fingerprint GUID text
            // before hashing.
            byte[] bytes = Encoding.UTF8.GetBytes("leaf-dwg-fingerprint-v1\0" + database.FingerprintGuid);
            // SHA-256 gives 32 bytes, and "x2" formats each byte as two lowercase hex digits. This
            // produces the 64-character tail that IsFingerprint requires.
            using (var sha = SHA256.Create()) return "sha256:" + string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2")));
        }
    }
}
