// Stands in for the Windows Runtime's Windows.Networking.Connectivity, over System.Net.NetworkInformation,
// so that the component runs off Windows. Loopback counts as wired, so loopback alone is online.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        InternetAccess = 3
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public static class NetworkInformation
    {
        static NetworkInformation()
        {
            NetworkChange.NetworkAvailabilityChanged += (s, e) => NetworkStatusChanged?.Invoke(null);
        }

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return GetConnectionProfiles().FirstOrDefault();
        }

        // A profile for each interface that is up
        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => new ConnectionProfile(n)).ToList();
        }
    }

    public sealed class ConnectionProfile
    {
        readonly NetworkInterface nic;

        internal ConnectionProfile(NetworkInterface nic)
        {
            this.nic = nic;
            NetworkAdapter = new NetworkAdapter(nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ? 6 : (uint)nic.NetworkInterfaceType);
        }

        public NetworkAdapter NetworkAdapter { get; }
        public bool IsWwanConnectionProfile => nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2;

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return nic.OperationalStatus == OperationalStatus.Up ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.None;
        }

        public IReadOnlyList<string> GetNetworkNames()
        {
            return new[] { nic.Name };
        }
    }

    // IanaInterfaceType: .NET's interface types are IANA's numbers (6 wired, 71 wifi, 243/244 cellular)
    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(uint ianaInterfaceType)
        {
            IanaInterfaceType = ianaInterfaceType;
        }

        public uint IanaInterfaceType { get; }
    }
}
