using System;
using System.Collections.Generic;
using Windows.Devices.Geolocation;


namespace DraleRel
{
    internal interface ILocationManager
    {
        Geocoordinate Location
        {
            get;
        }

        Boolean IsLocationAvailable
        {
            get;
        }

        //
        // Summary:
        //     Serializes location data as a query for the networking component of the SDK.
        //
        // Returns:
        //     Printable data in form of an array of key/value pairs.
        Dictionary<string, string> AsUrlPost();
    }
}
