/*
 * Checks a tool's JSON arguments against a small subset of JSON Schema and returns a deep copy
 * with defaults filled in, or null plus an error message. The steps run in a fixed order: defaults
 * from properties first, then the required list, then a pass over each argument that rejects
 * unknown names and type mismatches. Because defaults are added first, a required field with a
 * default is not reported as missing. The caller's args object is not modified.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>Applies the declared parameter schema subset before tool execution.</summary>
    public static class ArgsBinder
    {
        /// <summary>Returns a sanitized copy with JSON-schema defaults applied.</summary>
        public static JObject Bind(JObject paramsSchema, JObject args, out string error)
        {
            error = null;
            try
            {
                // Null args bind as an empty object, so only defaults and the required list decide
                // the outcome.
                JObject bound = args == null ? new JObject() : (JObject)args.DeepClone();
                JObject properties = paramsSchema?["properties"] as JObject;
                if (properties != null)
                {
                    foreach (JProperty field in properties.Properties())
                    {
                        JProperty defaultProperty = (field.Value as JObject)?.Property("default");
                        // Only absent names get defaults; an explicit JSON null is a present
                        // property and is kept.
                        if (bound.Property(field.Name) == null && defaultProperty != null)
                            bound[field.Name] = defaultProperty.Value.DeepClone();
                    }
                }

                JArray required = paramsSchema?["required"] as JArray;
                if (required != null)
                {
                    foreach (JToken name in required)
                    {
                        // Non-string entries in the required array are skipped rather than
                        // rejected.
                        if (name.Type == JTokenType.String && bound.Property((string)name) == null)
                        {
                            error = "missing required argument: " + (string)name;
                            return null;
                        }
                    }
                }

                foreach (JProperty argument in bound.Properties())
                {
                    JProperty schemaProperty = properties?.Property(argument.Name);
                    // Extra names are rejected only when additionalProperties is the literal
                    // false; when the flag is missing or is a schema object they pass unchecked,
                    // because no property schema is found for them.
                    if (schemaProperty == null && paramsSchema != null
                        && paramsSchema["additionalProperties"]?.Type == JTokenType.Boolean
                        && !(bool)paramsSchema["additionalProperties"])
                    {
                        error = "unknown argument: " + argument.Name;
                        return null;
                    }
                    JToken expected = (schemaProperty?.Value as JObject)?["type"];
                    // Only a single string type is enforced; a type array and every keyword other
                    // than type and default are ignored.
                    if (expected != null && expected.Type == JTokenType.String
                        && !Matches((string)expected, argument.Value.Type))
                    {
                        error = "argument " + argument.Name + " must be " + (string)expected;
                        return null;
                    }
                }
                return bound;
            }
            catch (Exception exception)
            {
                // Any exception from the JSON handling becomes an error string instead of reaching
                // the caller.
                error = "invalid arguments: " + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Maps a schema type name to the token types it accepts: the token 3 passes both number
        /// and integer, but 3.0 parses as Float and fails integer. An unknown type name accepts
        /// everything.
        /// </summary>
        private static bool Matches(string expected, JTokenType actual)
        {
            switch (expected)
            {
                case "string": return actual == JTokenType.String;
                case "integer": return actual == JTokenType.Integer;
                case "number": return actual == JTokenType.Integer || actual == JTokenType.Float;
                case "boolean": return actual == JTokenType.Boolean;
                case "object": return actual == JTokenType.Object;
                case "array": return actual == JTokenType.Array;
                case "null": return actual == JTokenType.Null;
                default: return true;
            }
        }
    }
}
