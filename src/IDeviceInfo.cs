/*
 * Contract for device traits: user agent, screen size, OS version, model, sound and volume,
 * network operator and connection type. AsUrlPost turns them into string key/value pairs.
 */
using System;
using System.Collections.Generic;

namespace DraleRel
{
    internal interface IDeviceInfo
    {
        String UserAgent
        {
            get;
        }
        Double ScreenWidth
        {
            get;
            set;
        }

        Double ScreenHeight
        {
            get;
            set;
        }

        String OsVersion
        {
            get;
            set;
        }

        String Model
        {
            get;
        }

        Boolean SoundEnabled
        {
            get;
        }

        Double Volume
        {
            get;
            set;
        }

        String NetworkOperator
        {
            get;
        }

        /// <summary>
        /// ConfigConnectionType has just two values, WIFI and OTHER.
        /// </summary>
        ConfigConnectionType ConnectionType
        {
            get;
            set;
        }
        Dictionary<string, string> AsUrlPost();
    }
}
