/*
 * Models the 64-byte identification block at the start of the file: three 8-character ASCII
 * identifiers, four 16-bit fields and 32 reserved bytes. BlockType is null, so MDFBlock.Parse
 * recognizes this block by its "MDF" prefix instead of a two-letter type and always reads 64
 * bytes.
 */
using System;
using System.Text;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class IDBlock : MDFBlock
    {
        public string FileIdentifier;
        public string FormatIdentifier;
        public string ProgramIdentifier;
        public UInt16 DefaultByteOrder;
        public UInt16 DefaultFloatingFormat;
        public UInt16 VersionNumber;
        public UInt16 CodePageNumber;
        /// <summary>
        /// Byte 0 is read by MdfFile.Read as the header's IdExtention and is set to 0 by
        /// MdfFile.Write before output.
        /// </summary>
        public byte[] Reserved;

        public IDBlock()
        {
            BlockType = null;
            BlockSize = 64;
            FileIdentifier = "MDF     ";
            FormatIdentifier = "3.30    ";
            ProgramIdentifier = "SVMDFLIB";
            DefaultByteOrder = 0;
            DefaultFloatingFormat = 0;
            VersionNumber = 330;
            CodePageNumber = 0;
            Reserved = new byte[32];
            for (int i = 0; i < Reserved.Length; i++)
                Reserved[i] = 0;
        }

        public override byte[] GetBytes()
        {
            // Each identifier must hold at least 8 characters or Encoding.GetBytes throws; longer
            // strings are cut to 8. The 16-bit fields are stored in BitConverter's machine byte
            // order.
            byte[] temp = new byte[BlockSize];
            Array.Clear(temp, 0, temp.Length);

            Encoding.ASCII.GetBytes(FileIdentifier, 0, 8, temp, 0);
            Encoding.ASCII.GetBytes(FormatIdentifier, 0, 8, temp, 8);
            Encoding.ASCII.GetBytes(ProgramIdentifier, 0, 8, temp, 16);
            Array.Copy(BitConverter.GetBytes(DefaultByteOrder), 0, temp, 24, 2);
            Array.Copy(BitConverter.GetBytes(DefaultFloatingFormat), 0, temp, 26, 2);
            Array.Copy(BitConverter.GetBytes(VersionNumber), 0, temp, 28, 2);
            Array.Copy(BitConverter.GetBytes(CodePageNumber), 0, temp, 30, 2);
            Array.Copy(Reserved, 0, temp, 32, 32);

            return temp;
        }

        public override byte[] Parse(UInt32 pos, System.IO.MemoryMappedFiles.MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            // Null from the base parse means the file does not begin with "MDF", and every field
            // keeps its previous value.
            byte[] buffer = base.Parse(pos, fs, progress);
            if (null != buffer)
            {
                FileIdentifier = Encoding.ASCII.GetString(buffer, 0, 8);
                FormatIdentifier = Encoding.ASCII.GetString(buffer, 8, 8);
                ProgramIdentifier = Encoding.ASCII.GetString(buffer, 16, 8);
                DefaultByteOrder = BitConverter.ToUInt16(buffer, 24);
                DefaultFloatingFormat = BitConverter.ToUInt16(buffer, 26);
                VersionNumber = BitConverter.ToUInt16(buffer, 28);
                CodePageNumber = BitConverter.ToUInt16(buffer, 30);
                // Reserved
                Array.Copy(buffer, 32, Reserved, 0, 32);
            }
            return buffer;
        }
    }
}
