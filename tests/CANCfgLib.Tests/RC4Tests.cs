/*
 * Round-trips a 10000-byte file through RC4 file encryption and decryption, and checks that
 * decryption rejects a wrong key or a file cut by one byte. It also checks the Ethernet CRC-32
 * against its standard check value, both in one call and chained over two parts.
 */
using System.IO;
using System.Text;
using DalnoBex.StdLib;
using Xunit;

namespace CANCfgLib.Tests
{
    public class RC4Tests
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("secret key");

        /// <summary>
        /// Writes a file of 10000 bytes, more than two of the 4 KiB blocks DecryptFile reads.
        /// </summary>
        private static string MakeFile(string dir)
        {
            byte[] data = new byte[10000];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i * 7);
            string file = Path.Combine(dir, "plain.bin");
            File.WriteAllBytes(file, data);
            return file;
        }

        [Fact]
        public void EncryptThenDecryptGivesTheFileBack()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string plain = MakeFile(dir);
            string encrypted = Path.Combine(dir, "enc.bin");
            string decrypted = Path.Combine(dir, "dec.bin");

            Assert.True(new RC4().EncryptFile(plain, encrypted, Key));
            // The first 8 bytes of the encrypted file are skipped, so only the body after them is
            // compared with the plain data.
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(encrypted)[8..]);
            Assert.True(new RC4().DecryptFile(encrypted, decrypted, Key));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(decrypted));
        }

        [Fact]
        public void DecryptRefusesWrongKeyAndShortFile()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string encrypted = Path.Combine(dir, "enc.bin");
            string decrypted = Path.Combine(dir, "dec.bin");
            new RC4().EncryptFile(MakeFile(dir), encrypted, Key);

            // A different key must make DecryptFile return false.
            Assert.False(new RC4().DecryptFile(encrypted, decrypted, Encoding.ASCII.GetBytes("other key")));

            byte[] data = File.ReadAllBytes(encrypted);
            // Dropping the last byte must also make DecryptFile return false.
            File.WriteAllBytes(encrypted, data[..(data.Length - 1)]);
            Assert.False(new RC4().DecryptFile(encrypted, decrypted, Key));
        }

        [Fact]
        public void EtherCrc32OfCheckString()
        {
            // 0xCBF43926 is the standard CRC-32 check value for "123456789".
            Assert.Equal(0xCBF43926u, CRC32.CalcEtherCrc32(0, Encoding.ASCII.GetBytes("123456789")));
            // Passing the CRC of "1234" as the start value and then feeding "56789" must give the
            // same result, so the CRC can be computed across separate buffers.
            Assert.Equal(0xCBF43926u, CRC32.CalcEtherCrc32(CRC32.CalcEtherCrc32(0, Encoding.ASCII.GetBytes("1234")), Encoding.ASCII.GetBytes("56789")));
        }
    }
}
