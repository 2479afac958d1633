using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ObteVio.Auth
{
    /// <summary>
    /// Decodes JWT payload segments for presentation hints only.
    /// Does not verify JWT signatures or make entitlement decisions.
    /// </summary>
    public static class JwtDecoder
    {
        /// <summary>
        /// Reads a JWT payload object without verifying its signature.
        /// On malformed input, returns an empty object so UI callers can
        /// display partial user information.
        /// </summary>
        public static JObject TryReadPayload(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token)) return new JObject();
                var parts = token.Split('.');
                if (parts.Length != 3) return new JObject();
                var b64 = parts[1];
                switch (b64.Length % 4)
                {
                    case 2: b64 += "=="; break;
                    case 3: b64 += "="; break;
                }
                b64 = b64.Replace('-', '+').Replace('_', '/');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            }
            catch
            {
                return new JObject();
            }
        }
    }
}
