using System;
using System.Globalization;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// One value of the small JSON DOM behind the payload, cache, load-state and last-load files.
    /// Value holds a string, a long (a JSON integer), a double (any other number), a bool, or
    /// null; objects and arrays are the PayloadJsonObject and PayloadJsonArray subclasses, whose
    /// Value is null. ToString gives compact JSON text.
    /// </summary>
    internal class PayloadJsonValue
    {
        public object Value { get; private set; }

        protected PayloadJsonValue() { }

        internal PayloadJsonValue(object value) { Value = value; }

        /// <summary>
        /// Only an object has members, so on any other value the lookup gives null, and a caller
        /// reading entry["path"] of a malformed entry sees a missing member.
        /// </summary>
        public virtual PayloadJsonValue this[string name]
        {
            get { return null; }
            set { throw new InvalidOperationException("Only a JSON object has members."); }
        }

        public static implicit operator PayloadJsonValue(string value) { return new PayloadJsonValue(value); }

        // An int converts through this one too, so ["year"] = 2024 is stored as a long, the type
        // that parsing gives back for integers.
        public static implicit operator PayloadJsonValue(long value) { return new PayloadJsonValue(value); }

        public override string ToString()
        {
            var text = new StringBuilder();
            Write(text);
            return text.ToString();
        }

        internal virtual void Write(StringBuilder text)
        {
            var value = Value;
            if (value == null) text.Append("null");
            else if (value is string) WriteString(text, (string)value);
            else if (value is long) text.Append(((long)value).ToString(CultureInfo.InvariantCulture));
            else if (value is bool) text.Append((bool)value ? "true" : "false");
            else if (value is double)
            {
                var number = (double)value;
                if (double.IsNaN(number) || double.IsInfinity(number)) throw new InvalidOperationException("JSON has no NaN or infinite numbers.");
                text.Append(number.ToString("R", CultureInfo.InvariantCulture));
            }
            else throw new InvalidOperationException("Not a JSON value: " + value.GetType().Name);
        }

        internal static void WriteString(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    default:
                        if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else text.Append(c);
                        break;
                }
            }
            text.Append('"');
        }
    }
}
