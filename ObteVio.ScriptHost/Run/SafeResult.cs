/*
 * Converts a tool's return value into a JToken tree, bounding its size and limiting which runtime
 * types it will read. Each call gets a fresh Walker whose counters cover the whole result: at most
 * 32 levels below the root, 10000 nodes, and 1000000 characters across strings, keys, enum names
 * and property names. Primitives, enums and ValueTuples map directly, and dictionaries need string
 * keys. Other enumerables pass only as arrays or framework collections, and objects are walked by
 * public properties only when their type comes from the tool's assembly. Anything else, or any
 * exceeded limit, throws UnsafeResultException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Run
{
    internal sealed class UnsafeResultException : Exception
    {
        internal UnsafeResultException(Type type) : base(type.FullName + " is not a JSON-safe type") { }
    }

    internal static class SafeResult
    {
        internal const int MaxDepth = 32;
        internal const int MaxNodes = 10000;
        internal const int MaxStringCharacters = 1000000;
        /// <summary>
        /// Several entries can resolve to the same assembly depending on the runtime; the set
        /// removes duplicates.
        /// </summary>
        private static readonly HashSet<Assembly> CollectionAssemblies = new HashSet<Assembly>
        {
            typeof(object).Assembly, typeof(List<>).Assembly, typeof(Dictionary<,>).Assembly,
            typeof(HashSet<>).Assembly, typeof(Queue<>).Assembly, typeof(Stack<>).Assembly,
            typeof(LinkedList<>).Assembly, typeof(SortedDictionary<,>).Assembly
        };

        private static bool IsMaterializedCollection(Type type)
        {
            // Arrays are already materialized, so enumerating them runs no custom iterator.
            if (type.IsArray) return true;
            // Core framework collections are assignment-compatible with these predicates.
            // Restrict interface, lazy enumerable, and queryable exits to those assemblies
            // so a tool type cannot satisfy a framework predicate.
            if (!CollectionAssemblies.Contains(type.Assembly)) return false;
            // Non-generic ICollection covers types such as ArrayList; the generic checks cover
            // List<T>, HashSet<T> and read-only wrappers.
            if (typeof(ICollection).IsAssignableFrom(type)) return true;
            foreach (Type iface in type.GetInterfaces())
            {
                if (iface.IsGenericType)
                {
                    Type generic = iface.GetGenericTypeDefinition();
                    if (generic == typeof(ICollection<>) || generic == typeof(IReadOnlyCollection<>)) return true;
                }
            }
            return false;
        }

        internal static JToken ToJToken(object value, Assembly toolAssembly)
        {
            return new Walker(toolAssembly).Read(value, 0);
        }

        private sealed class Walker
        {
            private readonly Assembly toolAssembly;
            private int nodes;
            private int characters;

            internal Walker(Assembly toolAssembly) { this.toolAssembly = toolAssembly; }

            private void Visit(object value, int depth)
            {
                // Every value counts as a node, nulls included; the root is depth 0, so a value at
                // depth 33 fails.
                if (depth > MaxDepth || ++nodes > MaxNodes)
                    throw new UnsafeResultException(value?.GetType() ?? typeof(object));
            }

            private void Text(string value, Type type)
            {
                if (value == null) return;
                ChargeCharacters(value.Length, type);
            }

            private void ChargeCharacters(long length, Type type)
            {
                // Subtracting from the limit instead of adding to the total avoids overflow: with
                // 999990 characters used, a 20-character string fails because 20 > 10.
                if (length > MaxStringCharacters - characters)
                    throw new UnsafeResultException(type);
                characters += (int)length;
            }

            internal JToken Read(object value, int depth)
            {
                Visit(value, depth);
                if (value == null) return JValue.CreateNull();
                Type type = value.GetType();
                if (value is string text) { Text(text, type); return new JValue(text); }
                if (value is char character) { string single = character.ToString(); Text(single, type); return new JValue(single); }
                if (type.IsEnum)
                {
                    // Enums are written by name through ToString, so a flags combination gives its
                    // comma-joined names and an undefined value gives its number as text.
                    string name = value.ToString();
                    Text(name, type);
                    return new JValue(name);
                }
                // These become JValues as they are, costing one node but no characters.
                if (value is bool || value is byte || value is sbyte || value is short || value is ushort ||
                    value is int || value is uint || value is long || value is ulong || value is float ||
                    value is double || value is decimal || value is DateTime || value is DateTimeOffset ||
                    value is TimeSpan || value is Guid)
                    return new JValue(value);
                if (value is JToken token)
                {
                    // The token itself was already counted by Visit, so only its descendants are
                    // visited and charged.
                    CheckToken(token, depth, visit: false);
                    return token.DeepClone();
                }
                // Enumerables other than arrays and framework collections are refused before any
                // enumeration, so lazy iterators and query objects are not run here.
                if (value is IEnumerable && !IsMaterializedCollection(type)) throw new UnsafeResultException(type);
                if (value is IDictionary dictionary)
                {
                    var values = new JObject();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        // Only string keys are allowed; an int key fails rather than being
                        // converted to text.
                        if (!(entry.Key is string key)) throw new UnsafeResultException(type);
                        Text(key, type);
                        values.Add(key, Read(entry.Value, depth + 1));
                    }
                    return values;
                }
                // Generic dictionaries without the non-generic interface are found here; the value
                // type is bound through reflection to call ReadDictionary<T>.
                foreach (Type iface in type.GetInterfaces())
                {
                    if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    {
                        Type[] args = iface.GetGenericArguments();
                        if (args[0] != typeof(string)) throw new UnsafeResultException(type);
                        MethodInfo method = typeof(Walker)
                            .GetMethod(nameof(ReadDictionary), BindingFlags.NonPublic | BindingFlags.Instance)
                            .MakeGenericMethod(args[1]);
                        try { return (JToken)method.Invoke(this, new object[] { value, depth }); }
                        catch (TargetInvocationException exception) { throw exception.InnerException ?? exception; }
                    }
                }
                // Only System.ValueTuple types are written as arrays in item order; Tuple classes
                // and other ITuple types fall through and fail.
                if (value is System.Runtime.CompilerServices.ITuple && type.IsValueType &&
                    type.Namespace == "System" && (type.Name == "ValueTuple" || type.Name.StartsWith("ValueTuple`", StringComparison.Ordinal)))
                {
                    var tuple = new JArray();
                    var values = (System.Runtime.CompilerServices.ITuple)value;
                    for (int i = 0; i < values.Length; i++) tuple.Add(Read(values[i], depth + 1));
                    return tuple;
                }
                if (value is IEnumerable enumerable)
                {
                    var values = new JArray();
                    foreach (object item in enumerable) values.Add(Read(item, depth + 1));
                    return values;
                }
                // With a null toolAssembly, every remaining object type fails.
                if (toolAssembly != null && type.Assembly == toolAssembly)
                {
                    // Only user-defined POCOs are object-graph walked; no tool-controlled
                    // virtual hook observes framework, database, editor, or application types.
                    var properties = new JObject();
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        MethodInfo getter = property.GetGetMethod();
                        // Write-only and indexer properties are skipped.
                        if (getter == null || property.GetIndexParameters().Length != 0) continue;
                        // A getter declared in a base type from another assembly is refused, so
                        // inherited framework getters are not invoked.
                        if (getter.DeclaringType.Assembly != toolAssembly) throw new UnsafeResultException(getter.DeclaringType);
                        Text(property.Name, type);
                        properties.Add(property.Name, Read(property.GetValue(value, null), depth + 1));
                    }
                    return properties;
                }
                throw new UnsafeResultException(type);
            }

            private JToken ReadDictionary<T>(object value, int depth)
            {
                var values = new JObject();
                foreach (KeyValuePair<string, T> pair in (IDictionary<string, T>)value)
                {
                    // A null key is refused rather than added.
                    if (pair.Key == null) throw new UnsafeResultException(value.GetType());
                    Text(pair.Key, value.GetType());
                    values.Add(pair.Key, Read(pair.Value, depth + 1));
                }
                return values;
            }

            private void CheckToken(JToken token, int depth, bool visit = true)
            {
                if (visit) Visit(token, depth);
                if (token is JProperty property) Text(property.Name, token.GetType());
                if (token is JValue value)
                {
                    // Byte arrays are charged at their Base64 length: 10 bytes cost 4 * ((10 + 2)
                    // / 3) = 16 characters.
                    object item = value.Value;
                    if (item is string text) Text(text, token.GetType());
                    else if (item is byte[] bytes) ChargeCharacters(4L * ((bytes.Length + 2L) / 3L), token.GetType());
                    else if (item is Uri uri) Text(uri.OriginalString, token.GetType());
                    else if (item != null && !(item is bool || item is byte || item is sbyte || item is short || item is ushort ||
                        item is int || item is uint || item is long || item is ulong || item is float || item is double ||
                        item is decimal || item is DateTime || item is DateTimeOffset || item is TimeSpan ||
                        item is Guid || item is Uri || item is byte[])) throw new UnsafeResultException(item.GetType());
                }
                // Children are checked one level deeper and add to the same node and character
                // totals as the rest of the result.
                foreach (JToken child in token.Children()) CheckToken(child, depth + 1);
            }
        }
    }
}
