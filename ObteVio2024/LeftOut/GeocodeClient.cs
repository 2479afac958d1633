using System.Net.Http;
using Newtonsoft.Json;
using ObteVio;

namespace ObteVio
{
    /// <summary>
    /// Resolves a US ZIP to a city name. No lookup is performed; the result is always empty.
    /// </summary>
    public static class GeocodeClient
    {
        /// <summary>
        /// Always returns null, never an empty result, so every caller must null-check before
        /// reading City or DisplayName.
        /// </summary>
        public static GeocodeResult Resolve(string zipCode)
        {
            return null;
        }
    }

    public class GeocodeResult
    {
        public string City { get; set; }
        public string State { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        
        /// <summary>
        /// Falls back from "City, State" to whichever part is set, and to "" when both are null or
        /// empty; never returns null.
        /// </summary>
        public string DisplayName 
        { 
            get 
            {
                if (!string.IsNullOrEmpty(City) && !string.IsNullOrEmpty(State))
                    return $"{City}, {State}";
                if (!string.IsNullOrEmpty(City))
                    return City;
                if (!string.IsNullOrEmpty(State))
                    return State;
                return "";
            }
        }
    }
}
