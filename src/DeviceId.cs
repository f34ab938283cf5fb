/*
 * Builds the identifier fields sent with outgoing requests: a publisher id, a hardware id and the
 * advertising id, packed into one dictionary for POST bodies and one for query strings. The
 * hardware id is looked up on first read and then kept, so both dictionaries see the same value.
 */
using System;
using System.Collections.Generic;
using DraleRel.utils;
using Windows.System.UserProfile;

namespace DraleRel
{
    class DeviceId : IDeviceId
    {
        public string PublisherId { set; get; } = "zentezaTest";

        // returns the IFA
        public string AdvertisingId { get; } = AdvertisingManager.AdvertisingId;

        string hardwareId;

        public string HardwareId
        {
            get
            {
                // Null means the hardware id has not been looked up yet; once set, later reads
                // return the stored value without retrying.
                if (hardwareId == null)
                {
                    try
                    {
                        hardwareId = MiscUtils.getHardwareId();
                    }
                    catch (Exception e)
                    {
                        // If the hardware lookup throws, the advertising id is used instead.
                        hardwareId = AdvertisingId;
                    }
                }
                return hardwareId;
            }
        }

        // determines whether Limit Ad tracking is on or off on the current device
        public bool AdTrackingEnabled
        {
            get
            {
                // A null or empty advertising id counts as tracking limited, so "" gives false.
                return !string.IsNullOrEmpty(AdvertisingId);
            }
        }

        public Dictionary<string, string> AsUrlPost()
        {
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                {"pubAppId", PublisherId},
                {"isu", HardwareId},
                {"adTrackingEnabled", AdTrackingEnabled.ToString().ToLower()}
            };

            // The ifa key is added only when an advertising id exists, so a limited device sends
            // no ifa entry.
            if (AdTrackingEnabled)
            {
                result.Add("ifa", AdvertisingId);
            }

            return result;
        }

        public Dictionary<string, string> AsQuery()
        {
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                {"app_id", PublisherId},
                {"isu", HardwareId }
            };

            if (AdTrackingEnabled)
            {
                result.Add("ifa", AdvertisingId);
            }

            return result;
        }
    }
}
