/*
 * Firmware archive (*.beltara): the ASCII header "BELTARA1", a 32-bit section count, then for
 * each section its product number (int32), enabled flag (byte), version (length-prefixed string),
 * data length (int32) and data bytes, all little-endian. Open reads from the stream's current
 * position, so an archive attached inside a larger file can be read in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UniversalUpgradeTool.Archive
{
    class BeltaraArchive
    {
        public const string Header = "BELTARA1";

        /// <summary>
        /// Section numbers as UpgradePlan asks for them with Get.
        /// </summary>
        public enum SectionProduct
        {
            NS_V25NS_BLUE = 3,
            TCG_LOADER = 5,
            NS_ECHO_BEAR = 6,
            TCG_TCG = 7,
            TCG_MINILDR = 8,
            TTM01_GPS = 9,
            GPS = 10,
            NS_MULTISYNC = 11,
            NS_ECHO_ORANGE = 12,
            TCG_TCGENT = 13,
            TCG_TCGENT_V2 = 14,
            NS_V25NS_SILVER = 15,
            TCG_JUMPER = 16,
            TTM01_GNSS_PTP = 17,
            TTM01_GNSS_PTP_V2 = 18,
            NS_PRP_PTP = 19,
            NS_OSC_AXIOM = 20,
            NETCORE = 21,
            PRPTP = 22,
            TCG_MINILDR_BLACK = 23,
            TCG_EEPROM = 24,
            TESTER_AVR = 25,
            TESTER_ARM = 26
        }

        public class Section
        {
            public SectionProduct type;
            public string version;
            public bool enabled;
            public byte[] data;
        }

        public List<Section> sections = new List<Section>();

        /// <summary>
        /// The first enabled section with product number n, or null.
        /// </summary>
        public Section Get(int n)
        {
            return sections.Find(x => (int)x.type == n && x.enabled);
        }

        /// <summary>
        /// Replaces the sections with those read from the stream; on a bad archive the old
        /// sections stay and false is returned. The stream is left open.
        /// </summary>
        public bool Open(Stream stream)
        {
            try
            {
                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
                if (Encoding.ASCII.GetString(reader.ReadBytes(Header.Length)) != Header) return false;
                List<Section> read = new List<Section>();
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    Section section = new Section();
                    section.type = (SectionProduct)reader.ReadInt32();
                    section.enabled = reader.ReadByte() != 0;
                    section.version = reader.ReadString();
                    int length = reader.ReadInt32();
                    section.data = reader.ReadBytes(length);
                    if (section.data.Length != length) return false;
                    read.Add(section);
                }
                sections = read;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
