// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation: the connection type, which the host sets
// (NetworkInterface.HostNetworkType, Wi-Fi unless told otherwise).
using System;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None = 0,
        Unknown = 1,
        Ethernet = 6,
        Wireless80211 = 71,
        MobileBroadbandGsm = 145,
        MobileBroadbandCdma = 146
    }

    public static class NetworkInterface
    {
        /// <summary>The connection the device has (host-facing).</summary>
        public static NetworkInterfaceType HostNetworkType = NetworkInterfaceType.Wireless80211;

        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return HostNetworkType; }
        }
    }
}
