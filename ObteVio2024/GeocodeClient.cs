/*
 * Carries a place record of city, state and coordinates, and builds a display label from whichever
 * of city and state are present.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public static class GeocodeClient
    {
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
        /// Both parts give "City, State"; with only one set, that one is returned alone; with
        /// neither set, the result is an empty string, never null.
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
