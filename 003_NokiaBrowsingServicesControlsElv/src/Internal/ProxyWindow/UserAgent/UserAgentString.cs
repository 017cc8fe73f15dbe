/*
 * Builds and caches a user-agent string in the form of mobile Internet Explorer 9 on Windows
 * Phone, adding this app's version and the device's manufacturer and name. The Instance getter
 * creates the single object on first access and at once calls Make with the version from the
 * executing assembly's AssemblyFileVersionAttribute, so Get returns a filled string after that.
 */
using System;
using System.Linq;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Info;
using System.Reflection;

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent
{
    public class UserAgentString
    {
        private static UserAgentString instance;
        
        private string mUserAgent;
        private UserAgentString()
        {

        }
        //return the singleton instance
        public static UserAgentString Instance
        {
            get
            {
                //create new if doesn't exist
                if (instance == null)
                {
                    instance = new UserAgentString();

                    // First throws InvalidOperationException if the assembly carries no
                    // AssemblyFileVersionAttribute, and in that case the created instance is
                    // stored without a string.
                    instance.Make(Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().First().Version);
                }
                return instance;
            }
        }
        public void Make(String appVersion)
        {
            string manufacturer = DeviceStatus.DeviceManufacturer;
            string name = DeviceStatus.DeviceName;
            string windowsPhoneOSVersion = Environment.OSVersion.Version.ToString();

            String userAgent = "";

            userAgent += "Mozilla/5.0 (compatible; MSIE 9.0; ";
            userAgent += "Windows Phone OS " + windowsPhoneOSVersion + "; ";
            userAgent += "Trident/5.0; IEMobile/9.0; ";

            userAgent += "NokiaElvelix/" + appVersion + "; ";

            userAgent += manufacturer + "; " + name + ")";
            mUserAgent = userAgent;
        }
        //set useragentstring
        private void Set(String userAgent)
        {
            mUserAgent = userAgent;
        }
        //returns the user agent string
        public String Get()
        {
            return mUserAgent;
        }
    }   
}
