/*
 * Holds a JSON array as an ordered list that the parser fills through Add. Write turns it back
 * into compact text, with the elements joined by commas and no whitespace.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// A JSON array of values, in order. Adding null adds a JSON null.
    /// </summary>
    internal sealed class PayloadJsonArray : PayloadJsonValue, IEnumerable<PayloadJsonValue>
    {
        private readonly List<PayloadJsonValue> items = new List<PayloadJsonValue>();

        public int Count { get { return items.Count; } }

        /// <summary>
        /// Null is replaced by a JSON null value, so Write never meets a null element.
        /// </summary>
        public void Add(PayloadJsonValue value) { items.Add(value ?? new PayloadJsonValue(null)); }

        public IEnumerator<PayloadJsonValue> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal override void Write(StringBuilder text)
        {
            text.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) text.Append(',');
                items[i].Write(text);
            }
            text.Append(']');
        }
    }
}
