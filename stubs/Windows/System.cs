// Stands in for Windows Runtime device and system services so that the component runs off Windows:
// this machine's identity and OS version, MD5 from .NET, the position setting (STANDIN_POSITION), a phone's
// back key and status bar, and the launcher and message dialogs, which the host sees (Host.Launched, Host.Dialog).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Md5 => "MD5";
    }

    public sealed class HashAlgorithmProvider
    {
        HashAlgorithmProvider()
        {
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            if (algorithm != HashAlgorithmNames.Md5)
            {
                throw new ArgumentException("Unsupported algorithm: " + algorithm);
            }
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data)
        {
            return MD5.HashData(data.ToArray()).AsBuffer();
        }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        // Stable for this machine: its machine id, hashed
        public Guid Id
        {
            get
            {
                var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(id)));
            }
        }

        public string SystemManufacturer => Dmi("sys_vendor");
        public string SystemProductName => Dmi("product_name");

        static string Dmi(string name)
        {
            var path = "/sys/class/dmi/id/" + name;
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "Unknown";
        }
    }
}

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public sealed class Geopoint
    {
        public Geopoint(BasicGeoposition position)
        {
            Position = position;
        }

        public BasicGeoposition Position { get; }
    }

    public sealed class Geocoordinate
    {
        internal Geocoordinate(BasicGeoposition position)
        {
            Point = new Geopoint(position);
        }

        public double Accuracy => 0;
        public Geopoint Point { get; }
        public double? Speed => null;
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.Now;
    }

    public sealed class Geoposition
    {
        internal Geoposition(Geocoordinate coordinate)
        {
            Coordinate = coordinate;
        }

        public Geocoordinate Coordinate { get; }
    }

    // The position is the setting STANDIN_POSITION ("lat,long"); without it location access is denied
    public sealed class Geolocator
    {
        static readonly string position = Environment.GetEnvironmentVariable("STANDIN_POSITION");

        public Task<Geoposition> GetGeopositionAsync()
        {
            return Task.Run(() =>
            {
                if (position == null)
                {
                    throw new UnauthorizedAccessException("Access to the location is denied");
                }
                var parts = position.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return new Geoposition(new Geocoordinate(new BasicGeoposition { Latitude = parts[0], Longitude = parts[1] }));
            });
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            Console.WriteLine("Launch: " + uri);
            Host.Launch(uri);
            return Task.FromResult(true);
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        // Kept with the local settings
        public static string AdvertisingId => ((SettingsFile)ApplicationData.Current.LocalSettings.Values).GetOrAdd("AdvertisingId", () => Guid.NewGuid().ToString());
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class AnalyticsVersionInfo
    {
        internal AnalyticsVersionInfo()
        {
        }

        // This OS's version packed as major.minor.build.revision, 16 bits each
        public string DeviceFamilyVersion
        {
            get
            {
                var v = Environment.OSVersion.Version;
                Func<int, ulong> part = x => (ulong)Math.Max(x, 0) & 0xFFFF;
                return (part(v.Major) << 48 | part(v.Minor) << 32 | part(v.Build) << 16 | part(v.Revision)).ToString();
            }
        }
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations
    {
        None = 0,
        Landscape = 1,
        Portrait = 2,
        LandscapeFlipped = 4,
        PortraitFlipped = 8
    }

    // The one window's display: 1280x720, one raw pixel a view pixel
    public sealed class DisplayInformation
    {
        static readonly DisplayInformation current = new DisplayInformation();

        DisplayInformation()
        {
        }

        public static DisplayInformation GetForCurrentView() => current;
        public static DisplayOrientations AutoRotationPreferences { get; set; }
        public double RawPixelsPerViewPixel => 1;
        public DisplayOrientations CurrentOrientation => DisplayOrientations.Landscape;
    }
}

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        internal BackPressedEventArgs()
        {
        }

        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        internal static bool PressBack()
        {
            var e = new BackPressedEventArgs();
            BackPressed?.Invoke(null, e);
            return e.Handled;
        }
    }
}

namespace Windows.UI.ViewManagement
{
    // The stand-in shows no status bar
    public sealed class StatusBar
    {
        static readonly StatusBar current = new StatusBar();

        StatusBar()
        {
        }

        public static StatusBar GetForCurrentView() => current;
        public Task ShowAsync() => Task.CompletedTask;
        public Task HideAsync() => Task.CompletedTask;
    }
}

namespace Windows.UI.Popups
{
    public interface IUICommand
    {
        string Label { get; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }

    // Shown until the host answers it (Host.Dialog, Host.Answer)
    public sealed class MessageDialog
    {
        readonly TaskCompletionSource<IUICommand> chosen = new TaskCompletionSource<IUICommand>(TaskCreationOptions.RunContinuationsAsynchronously);

        public MessageDialog(string content, string title)
        {
            Content = content;
            Title = title;
        }

        public string Content { get; }
        public string Title { get; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();

        public IAsyncOperation<IUICommand> ShowAsync()
        {
            Host.Dialog = this;
            return chosen.Task.AsAsyncOperation();
        }

        internal void Choose(string label)
        {
            var command = Commands.First(c => c.Label == label);
            Host.Dialog = null;
            chosen.SetResult(command);
        }
    }
}
