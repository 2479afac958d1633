using System;
using System.Collections.Generic;

namespace ObteVio
{
    // In-memory record of Branch Options values that were refused because
    // they were not found in the hardware database. Kept per instance
    // only; nothing is persisted.
    public sealed class BranchOptionsSession
    {
        private readonly List<KeyValuePair<string, string>> refusals =
            new List<KeyValuePair<string, string>>();

        // Remember the raw text from a failed Set (latest wins per key).
        public void Refuse(string key, string value)
        {
            // Keys match case-insensitively, so "inverter" and "INVERTER" share one slot; the
            // stored key keeps the casing of the latest call.
            int index = refusals.FindIndex(item =>
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            var refusal = new KeyValuePair<string, string>(key, value);
            if (index < 0)
            {
                refusals.Add(refusal);
                return;
            }
            // Overwriting in place keeps the first-seen order of keys, so the save message lists
            // refusals in the order their keys first failed.
            refusals[index] = refusal;
        }

        // Any successful acceptance of a keyword clears its memory.
        public void Accept(string key) =>
            refusals.RemoveAll(item =>
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));

        // Refusals still pending block the save with a message naming
        // each refused text.
        public bool CanSave(out string message)
        {
            message = null;
            // An empty list means every refused key was later accepted, so saving proceeds and
            // message stays null.
            if (refusals.Count == 0)
                return true;
            var parts = new List<string>();
            foreach (var refusal in refusals)
                parts.Add(refusal.Key + " \"" + refusal.Value +
                          "\" was not found in the hardware database");
            message = "not saved: " + string.Join("; ", parts);
            return false;
        }
    }
}
