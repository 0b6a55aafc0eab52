/*
 * What is known of one clock: its protocol flags, addressing, identity and model string. A clock
 * describes itself in one tab-separated line, "CLOCK protocol broadcastOnly address serial name
 * model", in discovery replies, announcements and INFO answers. The model string is
 * "DEVICE sub=N net=v ldr=v host=v gps=v osc=v fpga=v"; NewVersionBreakdown splits it.
 */
using System;
using System.Text.RegularExpressions;

namespace Comms
{
    class ClockConnectionInfo : IComparable<ClockConnectionInfo>
    {
        /// <summary>
        /// Bit flags: 1 IRIG-B, 2 SSH/Gibraltar, 4/8/32/64 TCG/MPH/SPI, 16 Gibraltar, 128 RCM.
        /// The clock list's last "add clock" row uses 99.
        /// </summary>
        public byte Protocol { get; set; }
        public bool BroadcastOnly { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string ModuleSerial { get; set; }
        public string RemoteAddress { get; set; }

        public enum ModelType
        {
            UNKNOWN,
            TCG500,
            TCG500_MPH,
            CM500,
            CM300,
            NTS02E,
            NTS03E,
            OSA52,
            MULTISYNC,
            TTM01G,
            PTP_TRANSLATOR,
            PRPTP
        }

        /// <summary>
        /// Reads a "CLOCK" line, or returns null when the line is not one.
        /// </summary>
        public static ClockConnectionInfo Parse(string line)
        {
            string[] parts = line.Split('\t');
            byte protocol;
            if (parts.Length < 7 || parts[0] != "CLOCK" || !byte.TryParse(parts[1], out protocol)) return null;
            return new ClockConnectionInfo
            {
                Protocol = protocol,
                BroadcastOnly = parts[2] == "1",
                RemoteAddress = parts[3],
                ModuleSerial = parts[4],
                Name = parts[5],
                Model = parts[6]
            };
        }

        /// <summary>
        /// Takes over what a fresh discovery reply says; null (no answer) changes nothing.
        /// </summary>
        public void update_login_info(ClockConnectionInfo info)
        {
            if (info == null) return;
            Protocol = info.Protocol;
            BroadcastOnly = info.BroadcastOnly;
            Model = info.Model;
            Name = info.Name;
            ModuleSerial = info.ModuleSerial;
            RemoteAddress = info.RemoteAddress;
        }

        /// <summary>
        /// 0 for the same clock: the same serial, or the same address when either has no serial.
        /// </summary>
        public int CompareTo(ClockConnectionInfo info)
        {
            if (info == null) return 1;
            if (!string.IsNullOrEmpty(ModuleSerial) && !string.IsNullOrEmpty(info.ModuleSerial))
                return string.Compare(ModuleSerial, info.ModuleSerial, StringComparison.Ordinal);
            return string.Compare(RemoteAddress, info.RemoteAddress, StringComparison.Ordinal);
        }

        public class NewVersionBreakdown
        {
            public ModelType device = ModelType.UNKNOWN;
            public int subDevice;
            public uint netVersion;
            public uint loaderVersion;
            public uint hostVersion;
            public uint gpsVersion;
            public uint oscillatorVersion;
            public uint fpgaVersion;
            public string hostVerString;
            public string ldrVerString;
            public string oscVerString;

            public NewVersionBreakdown(string model)
            {
                string[] parts = (model ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || !Enum.TryParse(parts[0], true, out device)) device = ModelType.UNKNOWN;
                for (int i = 1; i < parts.Length; i++)
                {
                    int eq = parts[i].IndexOf('=');
                    if (eq < 0) continue;
                    string value = parts[i].Substring(eq + 1);
                    switch (parts[i].Substring(0, eq).ToLower())
                    {
                        case "sub": int.TryParse(value, out subDevice); break;
                        case "net": netVersion = version_to_uint32(value); break;
                        case "ldr": ldrVerString = value; loaderVersion = version_to_uint32(value); break;
                        case "host": hostVerString = value; hostVersion = version_to_uint32(value); break;
                        case "gps": gpsVersion = version_to_uint32(value); break;
                        case "osc": oscVerString = value; oscillatorVersion = version_to_uint32(value); break;
                        case "fpga": fpgaVersion = version_to_uint32(value); break;
                    }
                }
            }

            /// <summary>
            /// One byte a part, most significant first, up to four parts: a number gives its low
            /// byte and a letter its character code, so "2.33" is 0x02210000 and "a.1.2" is
            /// 0x61010200 ("G1.2" reads as G, 1, 2).
            /// </summary>
            public static uint version_to_uint32(string version)
            {
                uint result = 0;
                int shift = 24;
                foreach (Match m in Regex.Matches(version ?? "", "[A-Za-z]|[0-9]+"))
                {
                    if (shift < 0) break;
                    uint part = char.IsDigit(m.Value[0]) ? (uint.Parse(m.Value) & 0xff) : m.Value[0];
                    result |= part << shift;
                    shift -= 8;
                }
                return result;
            }
        }
    }
}
