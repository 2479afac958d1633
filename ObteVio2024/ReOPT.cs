/*
 * Defines plain data classes that Newtonsoft.Json maps to and from ReOpt JSON. ReOPTRequest nests
 * Site, PV, ElectricLoad, ElectricTariff and Financial objects, and each property is bound to a
 * snake_case JSON key by JsonProperty. InitialResponseModel reads back a run_uuid, and
 * ReOptSiteLocation is a separate read-only holder for coordinates and where they came from. The
 * classes hold data only and share no state.
 */
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

/// <summary>
/// Only run_uuid is bound here, so Newtonsoft's default settings ignore any other keys in the
/// response instead of failing.
/// </summary>
public class InitialResponseModel
{
    [JsonProperty("run_uuid")]
    public string run_uuid { get; set; }
}
/// <summary>
/// Represents the latitude/longitude that should be sent to ReOpt.
/// </summary>
public class ReOptSiteLocation
{
    /// <summary>
    /// The properties have getters only, so a location is fixed once it is built; a null source is
    /// stored as an empty string, so Source is never null.
    /// </summary>
    public ReOptSiteLocation(double latitude, double longitude, string source)
    {
        Latitude = latitude;
        Longitude = longitude;
        Source = source ?? string.Empty;
    }

    public double Latitude { get; }
    public double Longitude { get; }
    public string Source { get; }
}
/// <summary>
/// The JsonProperty names, not the C# names, decide the JSON keys. With default serializer
/// settings, a section left null is still written, as "Site": null for example.
/// </summary>
public class ReOPTRequest
{
    [JsonProperty("Site")]
    public Site Site { get; set; }

    [JsonProperty("PV")]
    public PV PV { get; set; }

    [JsonProperty("ElectricLoad")]
    public ElectricLoad ElectricLoad { get; set; }

    [JsonProperty("ElectricTariff")]
    public ElectricTariff ElectricTariff { get; set; }

    [JsonProperty("Financial")]
    public Financial Financial { get; set; }
}

public class Site
{
    [JsonProperty("longitude")]
    public double Longitude { get; set; }

    [JsonProperty("latitude")]
    public double Latitude { get; set; }
}

public class PV
{
    [JsonProperty("array_type")]
    public int Array_type { get; set; }

    [JsonProperty("installed_cost_per_kw")]
    public double installed_cost_per_kw { get; set; }
}

public class ElectricLoad
{
    [JsonProperty("doe_reference_name")]
    public string Doe_reference_name { get; set; }

    [JsonProperty("annual_kwh")]
    public int Annual_kwh { get; set; }

    [JsonProperty("year")]
    public int Year { get; set; }
}

public class ElectricTariff
{
    [JsonProperty("urdb_label")]
    public string Urdb_label { get; set; }

    [JsonProperty("urdb_response")]
    public UrdbResponse Urdb_response { get; set; }
}

/// <summary>
/// The schedules are jagged int arrays and the rate structures are jagged Rate arrays, so each
/// inner array may have its own length.
/// </summary>
public class UrdbResponse
{
    [JsonProperty("energyweekdayschedule")]
    public int[][] Energyweekdayschedule { get; set; }

    [JsonProperty("energyweekendschedule")]
    public int[][] Energyweekendschedule { get; set; }

    [JsonProperty("energyratestructure")]
    public Rate[][] Energyratestructure { get; set; }

    [JsonProperty("demandratestructure")]
    public Rate[][] Demandratestructure { get; set; }

    [JsonProperty("demandweekdayschedule")]
    public int[][] Demandweekdayschedule { get; set; }

    [JsonProperty("demandweekendschedule")]
    public int[][] Demandweekendschedule { get; set; }

    [JsonProperty("flatdemandstructure")]
    public Rate[][] Flatdemandstructure { get; set; }

    [JsonProperty("flatdemandmonths")]
    public int[] Flatdemandmonths { get; set; }

    [JsonProperty("demandratchetpercentage")]
    public int[] Demandratchetpercentage { get; set; }

    /// <summary>
    /// Fixedchargefirstmeter is a double, so a fractional charge such as 12.5 is kept as written.
    /// </summary>
    [JsonProperty("fixedchargefirstmeter")]
    public double Fixedchargefirstmeter { get; set; }

    [JsonProperty("fixedchargeunits")]
    public string Fixedchargeunits { get; set; }
}

public class Rate
{
    [JsonProperty("rate")]
    public double rate { get; set; }

    [Newtonsoft.Json.JsonProperty("unit")]
    public string Unit { get; set; }
}

/// <summary>
/// The fraction fields are written as plain decimals, so 2.5% is sent as 0.025, while
/// Analysis_years is a whole number.
/// </summary>
public class Financial
{
    [JsonProperty("elec_cost_escalation_rate_fraction")]
    public double Elec_cost_escalation_rate_fraction { get; set; }

    [JsonProperty("owner_discount_rate_fraction")]
    public double Owner_discount_rate_fraction { get; set; }

    [JsonProperty("analysis_years")]
    public int Analysis_years { get; set; }

    [JsonProperty("offtaker_tax_rate_fraction")]
    public double Offtaker_tax_rate_fraction { get; set; }

    [JsonProperty("owner_tax_rate_fraction")]
    public double Owner_tax_rate_fraction { get; set; }

    [JsonProperty("om_cost_escalation_rate_fraction")]
    public double Om_cost_escalation_rate_fraction { get; set; }
}
