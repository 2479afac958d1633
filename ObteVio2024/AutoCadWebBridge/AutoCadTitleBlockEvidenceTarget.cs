/*
 * Stamps a validated evidence-root payload into every paper-space block reference that carries all
 * four evidence attribute tags. It also mirrors the same four values into an Xrecord in the named
 * objects dictionary, and lets a caller check a drawing against a payload. WriteEvidenceRoot maps
 * payload fields to tags through Values, finds targets with FindProvisionedTitleBlocks, overwrites
 * each attribute's text and calls WriteDeliveryRecord, all inside one transaction before
 * committing. Verify repeats the lookup read-only. It returns true only when every target
 * attribute and the Xrecord, read in Tags order, equal the expected values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.WebBridge;
using Newtonsoft.Json.Linq;

namespace ObteVio.AutoCadWebBridge
{
    /// <summary>Writes the actual four-field evidence-root delivery payload into a provisioned approved-layout title block.</summary>
    public sealed class AutoCadTitleBlockEvidenceTarget : ITitleBlockEvidenceTarget
    {
        /// <summary>
        /// The array order is the order in which values are stored in and compared against the
        /// delivery Xrecord.
        /// </summary>
        private static readonly string[] Tags = { "LEAF_BUNDLE_ID", "LEAF_EVIDENCE_ROOT", "LEAF_SIGNATURE_ID", "LEAF_SIGNATURE_CONTRACT" };
        public const string DeliveryRecord = "LEAF_EVIDENCE_DELIVERY_V1";
        private readonly Database _database;
        public AutoCadTitleBlockEvidenceTarget(Database database) { _database = database ?? throw new ArgumentNullException(nameof(database)); }

        public void WriteEvidenceRoot(JObject payload)
        {
            if (!EvidenceRootPayload.IsValid(payload)) throw new ArgumentException("invalid evidence-root delivery payload", nameof(payload));
            var expected = Values(payload);
            using (var tr = _database.TransactionManager.StartTransaction())
            {
                // ToList runs the lazy search to completion while the transaction is open.
                // Throwing on an empty result leaves the transaction uncommitted, so neither
                // attributes nor the record change.
                var targets = FindProvisionedTitleBlocks(tr).ToList();
                if (targets.Count == 0) throw new InvalidOperationException("drawing has no title block provisioned with the four LEAF evidence attributes");
                foreach (var attributes in targets)
                    foreach (var pair in attributes)
                        ((DBText)tr.GetObject(pair.Value, OpenMode.ForWrite)).TextString = expected[pair.Key];
                // The record is written in the same transaction as the attributes, so both are
                // committed together or not at all.
                WriteDeliveryRecord(tr, expected); tr.Commit();
            }
        }
        public static bool Verify(Database database, JObject payload)
        {
            if (database == null || !EvidenceRootPayload.IsValid(payload)) return false;
            var expected = Values(payload);
            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                var targets = FindProvisionedTitleBlocks(database, transaction).ToList();
                // A single title block with one mismatching attribute makes the whole check fail,
                // and so does a drawing with no provisioned title block.
                if (targets.Count == 0 || targets.Any(attributes => attributes.Any(pair => ((DBText)transaction.GetObject(pair.Value, OpenMode.ForRead)).TextString != expected[pair.Key]))) return false;
                var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!dictionary.Contains(DeliveryRecord)) return false;
                var record = (Xrecord)transaction.GetObject(dictionary.GetAt(DeliveryRecord), OpenMode.ForRead);
                // A record with no data yields null, and a non-string item becomes null, so either
                // case fails the comparison below.
                var actual = record.Data?.AsArray().Select(item => item.Value as string).ToArray();
                return actual != null && actual.SequenceEqual(Tags.Select(tag => expected[tag]));
            }
        }
        private IEnumerable<Dictionary<string, ObjectId>> FindProvisionedTitleBlocks(Transaction tr) { return FindProvisionedTitleBlocks(_database, tr); }
        private static IEnumerable<Dictionary<string, ObjectId>> FindProvisionedTitleBlocks(Database database, Transaction transaction)
        {
            var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in layouts)
            {
                var layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                // Model space is skipped, so title blocks placed there are never written or
                // verified.
                if (layout.ModelType) continue;
                var container = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId entityId in container)
                {
                    var reference = transaction.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                    if (reference == null) continue;
                    // The map is case-insensitive, so a repeated tag in another letter case
                    // overwrites the earlier id instead of adding a fifth key.
                    var found = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId attributeId in reference.AttributeCollection)
                    {
                        var attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                        if (attribute != null && Tags.Contains(attribute.Tag, StringComparer.OrdinalIgnoreCase)) found[attribute.Tag] = attributeId;
                    }
                    // Only a block reference holding all four tags is yielded. A block with three
                    // of them is ignored entirely.
                    if (Tags.All(found.ContainsKey)) yield return found;
                }
            }
        }
        private void WriteDeliveryRecord(Transaction transaction, IDictionary<string, string> values)
        {
            var dictionary = (DBDictionary)transaction.GetObject(_database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            Xrecord record;
            // An existing record is reused and overwritten, so repeated deliveries keep a single
            // record holding only the latest values.
            if (dictionary.Contains(DeliveryRecord)) { record = (Xrecord)transaction.GetObject(dictionary.GetAt(DeliveryRecord), OpenMode.ForWrite); }
            else { record = new Xrecord(); dictionary.SetAt(DeliveryRecord, record); transaction.AddNewlyCreatedDBObject(record, true); }
            record.Data = new ResultBuffer(Tags.Select(tag => new TypedValue((int)DxfCode.Text, values[tag])).ToArray());
        }
        /// <summary>
        /// The keys match Tags case-insensitively, so the lookups with attribute tags from the
        /// drawing succeed regardless of letter case.
        /// </summary>
        private static Dictionary<string, string> Values(JObject payload) { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["LEAF_BUNDLE_ID"] = (string)payload["bundleId"], ["LEAF_EVIDENCE_ROOT"] = (string)payload["rootSha256"], ["LEAF_SIGNATURE_ID"] = (string)payload["signatureId"], ["LEAF_SIGNATURE_CONTRACT"] = (string)payload["signatureContract"] }; }
    }
}
