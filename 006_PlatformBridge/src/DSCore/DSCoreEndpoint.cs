/*
 * Names the four API calls. StringEnumConverter makes each value serialize as its name, such as
 * "OpenPatient", not as a number. Url maps each value to its relative path.
 */
using Newtonsoft.Json.Converters;
using System;

namespace PlatformBridge.DSCore
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum DSCoreEndpoint
    {
        Open,       // api/open
        DeviceName, // api/deviceName
        OpenPatient,// api/openPatient
        Logout      // api/logout
    }

    public static class DSCoreEndpointExtensions
    {
        public static string Url(this DSCoreEndpoint endpoint)
        {
            switch (endpoint)
            {
                case DSCoreEndpoint.Open: return "api/open";
                case DSCoreEndpoint.DeviceName: return "api/deviceName";
                case DSCoreEndpoint.OpenPatient: return "api/openPatient";
                case DSCoreEndpoint.Logout: return "api/logout";
                // Only the four named values have a path. A cast such as (DSCoreEndpoint)7 throws
                // here, so a new enum member needs its own case.
                default:
                    throw new ArgumentOutOfRangeException(nameof(endpoint));
            }
        }
    }
}
