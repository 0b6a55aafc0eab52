/*
 * Byte array helper used by the attached firmware check.
 */
namespace UniversalUpgradeTool
{
    static class ByteArrayExtensions
    {
        /// <summary>
        /// True when the array's bytes stand in buffer starting at pos.
        /// </summary>
        public static bool Compare(this byte[] array, byte[] buffer, int pos)
        {
            if (pos < 0 || pos + array.Length > buffer.Length) return false;
            for (int i = 0; i < array.Length; i++)
                if (buffer[pos + i] != array[i]) return false;
            return true;
        }
    }
}
