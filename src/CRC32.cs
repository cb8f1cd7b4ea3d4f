using System.IO;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// Ethernet CRC-32 (reflected polynomial 0xEDB88320, initial and final XOR 0xFFFFFFFF)
    /// </summary>
    public static class CRC32
    {
        /// <summary>
        /// Continues a CRC over data; starting from 0 and chaining over the blocks of a file gives
        /// the CRC of the whole file.
        /// </summary>
        /// <param name="crc">CRC of the data before, 0 at the start</param>
        /// <param name="data">next block of data</param>
        public static uint CalcEtherCrc32(uint crc, byte[] data)
        {
            crc = ~crc;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = ((crc & 1) != 0) ? ((crc >> 1) ^ 0xEDB88320) : (crc >> 1);
                }
            }
            return ~crc;
        }

        /// <summary>
        /// CRC of a whole file
        /// </summary>
        /// <param name="file_name">file name</param>
        public static uint CalcFileCrc32(string file_name)
        {
            uint crc = 0;
            FileStream fi = new FileStream(file_name, FileMode.Open, FileAccess.Read);
            BinaryReader bin = new BinaryReader(fi);

            byte[] buffer = bin.ReadBytes(1024 * 4);
            while (buffer.Length != 0)
            {
                crc = CalcEtherCrc32(crc, buffer);
                buffer = bin.ReadBytes(1024 * 4);
            }
            bin.Close();
            fi.Close();
            return crc;
        }
    }
}
