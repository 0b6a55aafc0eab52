/*
 * Network settings from the tool's App.config: where discovery is broadcast and the clocks' ports.
 */
using System.Configuration;
using System.Net;

namespace Comms
{
    static class CommsSettings
    {
        public static IPAddress DiscoveryAddress
        {
            get
            {
                IPAddress address;
                // A missing or unparsable setting falls back to the limited broadcast address
                // 255.255.255.255.
                return IPAddress.TryParse(ConfigurationManager.AppSettings["DiscoveryAddress"], out address) ? address : IPAddress.Broadcast;
            }
        }

        /// <summary>
        /// Each access reads the configuration again, with no caching.
        /// </summary>
        public static int DiscoveryPort { get { return Read("DiscoveryPort", 41950); } }
        public static int AnnouncePort { get { return Read("AnnouncePort", 41951); } }
        public static int ClockPort { get { return Read("ClockPort", 41952); } }

        static int Read(string key, int fallback)
        {
            int value;
            // A missing key or non-numeric text gives the fallback, so "abc" for ClockPort yields
            // 41952; numbers outside the port range are not rejected.
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : fallback;
        }
    }
}
