using System.Collections.Generic;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// A JSON object. Members keep the order they were first set in, names are compared exactly
    /// (ordinal), and a missing member reads as null.
    /// </summary>
    internal sealed class PayloadJsonObject : PayloadJsonValue
    {
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, PayloadJsonValue> members = new Dictionary<string, PayloadJsonValue>(System.StringComparer.Ordinal);

        /// <summary>
        /// Setting a member that exists replaces its value in place; setting null stores a JSON
        /// null.
        /// </summary>
        public override PayloadJsonValue this[string name]
        {
            get
            {
                PayloadJsonValue value;
                return name != null && members.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                if (name == null) throw new System.ArgumentNullException(nameof(name));
                if (!members.ContainsKey(name)) names.Add(name);
                members[name] = value ?? new PayloadJsonValue(null);
            }
        }

        internal bool Contains(string name) { return members.ContainsKey(name); }

        internal override void Write(StringBuilder text)
        {
            text.Append('{');
            for (int i = 0; i < names.Count; i++)
            {
                if (i > 0) text.Append(',');
                WriteString(text, names[i]);
                text.Append(':');
                members[names[i]].Write(text);
            }
            text.Append('}');
        }
    }
}
