using System;
using System.Linq;
using Microsoft.Phone.Info;
using System.Reflection;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// Helper class to collect all the information needed for useragent string
    /// </summary>
    public class UserAgentString
    {
        private static UserAgentString instance;
        private string userAgent;

        /// <summary>
        /// A private constructor, so the only way to get an instance is through Instance.
        /// </summary>
        private UserAgentString()
        {
        }

        /// <summary>
        /// Returns this class singleton instance
        /// </summary>
        public static UserAgentString Instance
        {
            get
            {
                // The lazy initialisation has no lock, so two threads arriving at the same time
                // may each build the string. Both would build the same value.
                if (instance == null)
                {
                    instance = new UserAgentString();
                    // The version comes from AssemblyFileVersionAttribute. If that attribute is
                    // missing, First throws.
                    instance.Make(Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().First().Version);
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns the assembled user agent string
        /// </summary>
        /// <returns>User agent string</returns>
        public string Get()
        {
            return userAgent;
        }

        /// <summary>
        /// Make usergent string
        /// </summary>
        /// <param name="appVersion">Application version</param>
        public void Make(string appVersion)
        { 
            string manufacturer = DeviceStatus.DeviceManufacturer;
            string deviceName = DeviceStatus.DeviceName;
            string osVersion = Environment.OSVersion.Version.ToString();
            string agent = String.Empty;
            agent += "Mozilla/5.0 (compatible; MSIE 9.0; ";
            agent += "Windows Phone OS " + osVersion + "; ";
            agent += "Trident/5.0; IEMobile/9.0; ";
            agent += "NokiaElvelix/" + appVersion + "; ";
            agent += manufacturer + "; " + deviceName + ")";
            userAgent = agent;
        }
    }
}
