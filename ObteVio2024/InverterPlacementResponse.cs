/*
 * Turns the JSON text of an inverter-placement response into a ParseResult. The text must parse as
 * a JSON object holding a "points" array. Each entry is kept only if its position has readable x
 * and y, and the object items of its "associated_endpoints" become PlacementString records.
 * Problems are reported through Success, ErrorMessage and, for a JSON syntax error, Exception.
 * TryReadDouble and ReadString turn a mismatched field into a failed read or an empty string, so
 * one bad value does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Parses the cloud inverter-placement response into plain data.
    /// </summary>
    public static class InverterPlacementResponse
    {
        /// <summary>
        /// One endpoint object from an entry's associated_endpoints. Each field is the raw text
        /// from the response, or "" when the key is absent, null or cannot be read as a string. The
        /// coordinates stay text and are not parsed.
        /// </summary>
        public sealed class PlacementString
        {
            public string StringHandle { get; set; } = "";
            public string GroupHandle { get; set; } = "";
            public string StartCoordinate { get; set; } = "";
            public string EndCoordinate { get; set; } = "";
        }

        public sealed class PlacementPoint
        {
            public double X { get; set; }
            public double Y { get; set; }
            /// <summary>
            /// Stays empty when associated_endpoints is absent, is not an array, or holds no
            /// objects.
            /// </summary>
            public List<PlacementString> Strings { get; set; } = new List<PlacementString>();
        }

        /// <summary>
        /// Points is empty whenever Success is false, because every failure path returns before or
        /// after the loop with nothing kept. Exception is set only when the JSON fails to parse.
        /// </summary>
        public sealed class ParseResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public Exception Exception { get; set; }
            public List<PlacementPoint> Points { get; set; } = new List<PlacementPoint>();
            /// <summary>
            /// Counts only dropped point entries. An endpoint dropped inside a kept entry is not
            /// counted here.
            /// </summary>
            public int SkippedPointCount { get; set; }
        }

        public static ParseResult Parse(string json)
        {
            ParseResult result = new ParseResult();

            if (string.IsNullOrWhiteSpace(json))
            {
                result.Success = false;
                result.ErrorMessage = "Cloud returned an empty inverter-placement response.";
                return result;
            }

            JObject root;
            try
            {
                // Text whose top level is an array or scalar also throws here, so it is reported
                // as invalid JSON.
                root = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = "Cloud response was not valid JSON: " + ex.Message;
                result.Exception = ex;
                return result;
            }

            // The "as JArray" cast makes a "points" value of any other type, including null, fail
            // the same way as a missing key.
            JArray points = root["points"] as JArray;
            if (points == null)
            {
                result.Success = false;
                result.ErrorMessage = "Cloud response is missing the 'points' array " +
                    "(possible cause: degenerate input, e.g. duplicate strings at the same coordinate).";
                return result;
            }

            for (int i = 0; i < points.Count; i++)
            {
                JToken entry = points[i];
                // A malformed entry is skipped rather than failing the whole placement.
                if (entry == null || entry.Type != JTokenType.Object)
                {
                    result.SkippedPointCount++;
                    continue;
                }

                JToken position = entry["position"];
                if (position == null || position.Type != JTokenType.Object)
                {
                    result.SkippedPointCount++;
                    continue;
                }

                // The || short-circuits, so y is not read when x fails. Example: {"x":"1.5","y":2}
                // gives X=1.5 and Y=2, because numeric strings are accepted.
                if (!TryReadDouble(position["x"], out double x) || !TryReadDouble(position["y"], out double y))
                {
                    result.SkippedPointCount++;
                    continue;
                }

                PlacementPoint placement = new PlacementPoint { X = x, Y = y };

                JArray associated = entry["associated_endpoints"] as JArray;
                if (associated != null)
                {
                    for (int j = 0; j < associated.Count; j++)
                    {
                        JToken endpoint = associated[j];
                        if (endpoint == null || endpoint.Type != JTokenType.Object)
                        {
                            // A non-object endpoint is dropped silently and does not change
                            // SkippedPointCount.
                            continue;
                        }

                        placement.Strings.Add(new PlacementString
                        {
                            StringHandle = ReadString(endpoint["string_handle"]),
                            GroupHandle = ReadString(endpoint["group_handle"]),
                            StartCoordinate = ReadString(endpoint["start_coordinate"]),
                            EndCoordinate = ReadString(endpoint["end_coordinate"])
                        });
                    }
                }

                result.Points.Add(placement);
            }

            if (result.Points.Count == 0)
            {
                result.Success = false;
                // Example: three entries that all lack a position give "had 3 point(s)…". An empty
                // array gives the "no inverter placement points" message instead.
                result.ErrorMessage = result.SkippedPointCount > 0
                    ? $"Cloud response had {result.SkippedPointCount} point(s) but none had a usable position."
                    : "Cloud response contained no inverter placement points.";
                return result;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Accepts JSON numbers and strings parsed with the invariant culture and
        /// NumberStyles.Float, which takes a '.' decimal point and exponents but no thousands
        /// separators. Example: "2.5e1" reads as 25. Null, booleans, objects and arrays fall
        /// through to false. When it returns false, value should be ignored.
        /// </summary>
        private static bool TryReadDouble(JToken token, out double value)
        {
            value = 0;
            if (token == null)
            {
                return false;
            }

            try
            {
                switch (token.Type)
                {
                    case JTokenType.Float:
                    case JTokenType.Integer:
                        value = token.Value<double>();
                        // Only the numeric-token path checks that the converted value is finite.
                        return !double.IsNaN(value) && !double.IsInfinity(value);
                    case JTokenType.String:
                        return double.TryParse(
                            token.Value<string>(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out value);
                }
            }
            catch
            {
                // Any conversion exception becomes false, so the caller counts the entry as
                // skipped.
                return false;
            }

            return false;
        }

        private static string ReadString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return "";
            }

            try
            {
                // Scalar tokens such as numbers come back as their text. A container token throws
                // on conversion and is turned into "" by the catch below.
                return token.Value<string>() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
