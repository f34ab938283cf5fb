/*
 * Contract for device identity: publisher, hardware and advertising ids plus an ad-tracking flag,
 * serialized as string key/value pairs for a POST body or a query string.
 */
using System.Collections.Generic;

namespace DraleRel
{
    internal interface IDeviceId
    {
        string PublisherId
        {
            get;
            set;
        }

        string HardwareId
        {
            get;
        }

        string AdvertisingId
        {
            get;
        }

        bool AdTrackingEnabled
        {
            get;
        }

        Dictionary<string, string> AsUrlPost();
        Dictionary<string, string> AsQuery();
    }
}
