// Stand-in for the phone's device information (Microsoft.Phone.Info), location (System.Device.Location) and
// System.Net.HttpUtility. Device values come from the host's device profile (DeviceProfile).
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Phone.Info
{
    /// <summary>The device the host pretends to be; the host or a test sets it before the app starts.</summary>
    public static class DeviceProfile
    {
        /// <summary>
        /// DeviceStatus, DeviceExtendedProperties and GeoCoordinateWatcher read these static fields
        /// on each call, so a change shows at the next read; HttpUtility stands apart, wrapping Uri
        /// escaping and WebUtility.
        /// </summary>
        public static string Manufacturer = "NOKIA";
        public static string Name = "RM-820_eu_euro1_276";
        public static string FirmwareVersion = "1232.5957.1308.0001";
        public static string HardwareVersion = "1.0.0.0";
        public static byte[] UniqueId = Encoding.UTF8.GetBytes("stand-in-device-0001");
        public static long WorkingSetLimit = 180L * 1024 * 1024;
        public static long MemoryUsage = 60L * 1024 * 1024;
        public static double? Latitude = 60.1695;
        public static double? Longitude = 24.9354;
    }

    public static class DeviceStatus
    {
        public static string DeviceManufacturer { get { return DeviceProfile.Manufacturer; } }
        public static string DeviceName { get { return DeviceProfile.Name; } }
        public static string DeviceFirmwareVersion { get { return DeviceProfile.FirmwareVersion; } }
        public static string DeviceHardwareVersion { get { return DeviceProfile.HardwareVersion; } }
        /// <summary>
        /// Fixed at 1 GiB, unlike the phone, which reports its real memory; the extended property
        /// of the same name gives the same value.
        /// </summary>
        public static long DeviceTotalMemory { get { return 1024L * 1024 * 1024; } }
        public static long ApplicationCurrentMemoryUsage { get { return DeviceProfile.MemoryUsage; } }
        /// <summary>
        /// Peak equals current usage here, unlike the phone, where it is the highest usage so far.
        /// </summary>
        public static long ApplicationPeakMemoryUsage { get { return DeviceProfile.MemoryUsage; } }
        public static long ApplicationMemoryUsageLimit { get { return DeviceProfile.WorkingSetLimit; } }
    }

    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            object v;
            if (!TryGetValue(propertyName, out v)) throw new ArgumentOutOfRangeException("propertyName");
            return v;
        }

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            switch (propertyName)
            {
                case "DeviceUniqueId": propertyValue = DeviceProfile.UniqueId; return true;
                case "ApplicationWorkingSetLimit": propertyValue = DeviceProfile.WorkingSetLimit; return true;
                case "DeviceManufacturer": propertyValue = DeviceProfile.Manufacturer; return true;
                case "DeviceName": propertyValue = DeviceProfile.Name; return true;
                case "ApplicationCurrentMemoryUsage": propertyValue = DeviceProfile.MemoryUsage; return true;
                case "ApplicationPeakMemoryUsage": propertyValue = DeviceProfile.MemoryUsage; return true;
                case "DeviceTotalMemory": propertyValue = 1024L * 1024 * 1024; return true;
            }
            propertyValue = null;
            return false;
        }
    }
}

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }
    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
    }

    public class GeoPosition<T>
    {
        public T Location { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    /// <summary>Gives the device profile's position at once, or no fix when the profile has none.</summary>
    public class GeoCoordinateWatcher : IDisposable
    {
        public GeoCoordinateWatcher() { }
        public GeoCoordinateWatcher(GeoPositionAccuracy accuracy) { }

        public GeoPositionStatus Status { get; private set; } = GeoPositionStatus.NoData;
        public GeoPosition<GeoCoordinate> Position { get; private set; }

        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            Start();
            return Status == GeoPositionStatus.Ready;
        }

        /// <summary>
        /// Sets the position and Ready at once and raises no event, unlike the platform watcher,
        /// which reports through PositionChanged and StatusChanged.
        /// </summary>
        public void Start()
        {
            if (Microsoft.Phone.Info.DeviceProfile.Latitude.HasValue && Microsoft.Phone.Info.DeviceProfile.Longitude.HasValue)
            {
                Position = new GeoPosition<GeoCoordinate>
                {
                    Location = new GeoCoordinate(Microsoft.Phone.Info.DeviceProfile.Latitude.Value, Microsoft.Phone.Info.DeviceProfile.Longitude.Value),
                    Timestamp = DateTimeOffset.Now
                };
                Status = GeoPositionStatus.Ready;
            }
        }

        public void Stop()
        {
            Status = GeoPositionStatus.Disabled;
        }

        public void Dispose() { }
    }
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return url == null ? null : Uri.EscapeDataString(url).Replace("%20", "+");
        }

        public static string UrlDecode(string url)
        {
            return url == null ? null : Uri.UnescapeDataString(url.Replace('+', ' '));
        }

        public static string HtmlEncode(string html)
        {
            return System.Net.WebUtility.HtmlEncode(html);
        }

        public static string HtmlDecode(string html)
        {
            return System.Net.WebUtility.HtmlDecode(html);
        }
    }
}
