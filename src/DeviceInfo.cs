/*
 * Collects display, browser, hardware, network and OS details about the running device and packs
 * them into a form-style dictionary for POST bodies. The constructor does all the gathering. It
 * queues screen-size and user-agent work on the UI thread, reads model and mobile operator on the
 * calling thread, and then blocks until the UI work signals completion. The user agent is stored
 * in local app settings, so a WebView is created only when no stored value exists. Connection type
 * and OS version are worked out on read unless a value has been assigned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Networking.Connectivity;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.System.Profile;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using DraleRel.utils;
using Windows.Graphics.Display;

namespace DraleRel
{
    class DeviceInfo : IDeviceInfo
    {
        public double Volume { get; set; } = 1;

        public DeviceInfo()
        {
            // Completed by the UI-thread work once UserAgent and screen size are set, so the
            // constructor does not return before those properties are filled.
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();

            // UI provides the userAgent as a WebViewControl must be created
            MiscUtils.ExecuteInUIThreadAsync(async () =>
            {
                Windows.Storage.ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

                DisplayInformation displayInformation = DisplayInformation.GetForCurrentView();
                // http://msdn.microsoft.com/en-us/library/windows/apps/windows.graphics.display.displayinformation.rawdpix#remarks
                double rawPixelsPerViewPixel = displayInformation.RawPixelsPerViewPixel;
                // Window bounds are in view pixels; multiplying by the raw scale gives physical
                // pixels, e.g. 640 view pixels at scale 1.5 become 960.
                ScreenWidth = Math.Round(Window.Current.Bounds.Width * rawPixelsPerViewPixel);
                ScreenHeight = Math.Round(Window.Current.Bounds.Height * rawPixelsPerViewPixel);

                // A WebView is created only when no user agent is stored; later runs read the
                // stored string directly.
                if (!localSettings.Values.ContainsKey("zenteza_user_agent"))
                {
                    WebView webView = new WebView();
                    // An empty page is loaded only so that script can run and report
                    // navigator.userAgent.
                    webView.NavigateToString("<html></html>");

                    TaskCompletionSource<bool> navigated = new TaskCompletionSource<bool>();
                    webView.LoadCompleted += (object s, Windows.UI.Xaml.Navigation.NavigationEventArgs arg) => { navigated.SetResult(true); } ;

                    // The script call is made only after the load event fires, so there is a
                    // loaded page to evaluate in.
                    await navigated.Task;
                    localSettings.Values["zenteza_user_agent"] = await webView.InvokeScriptAsync("eval", new string[] {"navigator.userAgent;" });
                }

                UserAgent = (string)localSettings.Values["zenteza_user_agent"];

                done.SetResult(true);
            }).GetAwaiter().GetResult();

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            // Manufacturer and product are joined by a comma, e.g. manufacturer M and product P
            // give "M,P".
            Model = $"{deviceInfo.SystemManufacturer},{deviceInfo.SystemProductName}";

            // Set NetworkOperator
            // first find the wwan profile
            IReadOnlyList<ConnectionProfile> profiles = NetworkInformation.GetConnectionProfiles();
            // Each matching WWAN profile overwrites NetworkOperator, so the last GSM or CDMA
            // profile with a network name wins; with none, it stays null.
            foreach (ConnectionProfile profile in profiles)
            {
                if (profile.IsWwanConnectionProfile)
                {
                    if (profile.NetworkAdapter.IanaInterfaceType == 243 || profile.NetworkAdapter.IanaInterfaceType == 244)
                    {
                        // it is a mobile interface
                        // and GSM/CDMA interface type, get the network name
                        if (profile.GetNetworkNames().Count > 0)
                        {
                            NetworkOperator = profile.GetNetworkNames()[0];
                        }
                    }
                }
            }

            done.Task.GetAwaiter().GetResult();
        }

        public string UserAgent { get; private set; }

        public double ScreenWidth { get; set; }

        public double ScreenHeight { get; set; }

        public string NetworkOperator { get; private set; }

        ConfigConnectionType? connectionType;
        public ConfigConnectionType ConnectionType {
            set
            {
                connectionType = value;
            }
            get
            {
                // An assigned value overrides detection; otherwise the current internet profile is
                // checked on every read, with no caching.
                if (connectionType != null)
                {
                    return connectionType.Value;
                }
                ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();

                // if there is no internet connection
                if (profile == null)
                {
                    return ConfigConnectionType.OTHER;
                }

                // IANA Interface Type
                // more http://www.iana.org/assignments/ianaiftype-mib/ianaiftype-mib
                // if the interface is Wi-fi or ethernet

                // 6 - for wired-ethernet
                // 71 - for wireless-wifi
                if (profile.NetworkAdapter.IanaInterfaceType != 71 && profile.NetworkAdapter.IanaInterfaceType != 6)
                {
                    // Only wired (6) and wireless (71) LAN adapters map to WIFI; a cellular or any
                    // other adapter counts as OTHER.
                    return ConfigConnectionType.OTHER;
                }

                return ConfigConnectionType.WIFI;
            }
        }

        string osVersion;
        public string OsVersion
        {
            set
            {
                osVersion = value;
            }
            get {
                // Computed once, then kept until the setter replaces it.
                if (osVersion == null)
                {
                    ulong version = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
                    // The parsed number holds four 16-bit fields, highest first; e.g.
                    // 0x000A00004A610000 splits into 10, 0, 19041 and 0, giving "10.0.19041.0".
                    ulong major = (version & 0xFFFF000000000000L) >> 48;
                    ulong minor = (version & 0x0000FFFF00000000L) >> 32;
                    ulong build = (version & 0x00000000FFFF0000L) >> 16;
                    ulong revision = (version & 0x000000000000FFFFL);
                    osVersion = $"{major}.{minor}.{build}.{revision}";
                }

                return osVersion;
            } 
        }

        public Dictionary<string, string> AsUrlPost()
        {
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                {"deviceInfo[osVersion]", OsVersion},
                {"deviceInfo[connection]", this.ConnectionType == ConfigConnectionType.WIFI ? "wifi" : "mobile"},
                {"deviceInfo[platform]", "windows"},
                {"deviceInfo[dim][width]", ScreenWidth.ToString()},
                {"deviceInfo[dim][height]", ScreenHeight.ToString()},
                {"deviceInfo[volume]", Volume.ToString()},
                {"deviceInfo[userAgent]", UserAgent},
                {"deviceInfo[model]", Model},
                {"deviceInfo[soundEnabled]", SoundEnabled.ToString().ToLower()},
                {"deviceInfo[networkOperator]", NetworkOperator}
            };

            return result;
        }

        public string Model { get; private set; }
        /// <summary>
        /// Sound counts as on for any nonzero volume, so the default volume of 1 gives true.
        /// </summary>
        public bool SoundEnabled { get { return this.Volume != 0; } }
    }
}
