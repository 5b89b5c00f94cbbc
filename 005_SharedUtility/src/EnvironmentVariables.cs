/*
 * Settings object bound through Json.NET, carrying an environment name and a mock flag. The
 * enum-typed Environment property is a view over the serialized string. It maps the exact strings
 * to enum values and back, and anything else to Invalid.
 */
using Newtonsoft.Json;

namespace SharedUtility;

public class EnvironmentVariables
{
    [JsonProperty(PropertyName = "Environment")]
    public string EnvironmentString { get; set; }

    [JsonProperty]
    public bool SnRefMocked { get; set; }

    /// <summary>
    /// JsonIgnore keeps this enum view out of the JSON, so only EnvironmentString is written and
    /// read under the "Environment" key.
    /// </summary>
    [JsonIgnore]
    public Environments Environment
    {
        get
        {
            // The match is exact and case-sensitive, so "dev", null or an empty string all yield
            // Invalid.
            switch (EnvironmentString)
            {
                case "DEV":
                    return Environments.Dev;

                case "NON-PROD":
                    return Environments.NonProd;

                case "PROD":
                    return Environments.Prod;

                default:
                    return Environments.Invalid;
            }
        }
        set
        {
            switch (value)
            {
                case Environments.Dev:
                    EnvironmentString = "DEV";
                    break;

                case Environments.NonProd:
                    EnvironmentString = "NON-PROD";
                    break;

                case Environments.Prod:
                    EnvironmentString = "PROD";
                    break;

                // Invalid or any other unlisted value writes "Invalid". The getter maps that back
                // to Invalid, so the round trip holds.
                default:
                    EnvironmentString = "Invalid";
                    break;
            }
        }
    }
}
