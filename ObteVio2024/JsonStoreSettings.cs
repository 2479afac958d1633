/*
 * Shared Json.NET settings; Replace makes deserialized collections replace initializer-created
 * ones instead of adding to them.
 */
using Newtonsoft.Json;

namespace ObteVio
{
    public static class JsonStoreSettings
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };
    }
}
