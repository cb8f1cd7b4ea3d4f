/*
 * Checks LicenseManager. The machine code is the uppercase hex MD5 of the CPU id followed by the
 * MAC address, and a licence saved to XML loads back with every field. ValidateLicense refuses
 * null, a key computed for other licence data, and an expired licence even when the key is its
 * own.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DalnoBex.StdLib;
using Xunit;

namespace CANCfgLib.Tests
{
    public class LicenseTests
    {
        private static LicenseInfo MakeLicense()
        {
            LicenseInfo lic = new LicenseInfo();
            lic.Product = "CANCfgLib";
            lic.User = "Test User";
            lic.Company = "Test Company";
            lic.Email = "user@example.com";
            lic.HostId = "0123456789ABCDEF0123456789ABCDEF";
            lic.Key = "00000000000000000000000000000000";
            lic.Expired = new DateTime(2030, 1, 2, 3, 4, 5);
            return lic;
        }

        [Fact]
        public void MachineCodeIsMd5OfCpuIdAndMacAddress()
        {
            string code = LicenseManager.GetMachineCode();

            // Convert.ToHexString gives uppercase digits, which this pattern requires.
            Assert.Matches(new Regex("^[0-9A-F]{32}$"), code);
            Assert.NotEqual("", LicenseManager.GetMacAddress());
            Assert.NotEqual("", LicenseManager.GetCpuID());
            string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(LicenseManager.GetCpuID() + LicenseManager.GetMacAddress())));
            Assert.Equal(expected, code);
            Assert.EndsWith("\\" + Environment.UserName, LicenseManager.GetUserName());
        }

        [Fact]
        public void SaveThenLoadGivesEveryField()
        {
            LicenseInfo lic = MakeLicense();
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "license.xml");

            Assert.True(LicenseManager.SaveLicenseFile(lic, file));
            LicenseInfo back = LicenseManager.LoadLicenseFile(file);

            Assert.Equal((lic.Product, lic.User, lic.Company, lic.Email, lic.HostId, lic.Key, lic.Expired),
                (back.Product, back.User, back.Company, back.Email, back.HostId, back.Key, back.Expired));
            // A missing file gives null rather than an exception.
            Assert.Null(LicenseManager.LoadLicenseFile(Path.Combine(Path.GetDirectoryName(file), "missing.xml")));
        }

        [Fact]
        public void ValidateRefusesNullForeignKeyAndExpiredLicence()
        {
            Assert.False(LicenseManager.ValidateLicense(null));

            LicenseInfo other = MakeLicense();
            other.User = "Other User";
            LicenseInfo lic = MakeLicense();
            // A key computed for licence data that differs only in User is refused, so the key
            // depends on User.
            lic.Key = LicenseManager.CalculateKey(other);
            Assert.False(LicenseManager.ValidateLicense(lic));

            LicenseInfo expired = MakeLicense();
            // The key is computed for this very licence, so the refusal comes from the past expiry
            // alone.
            expired.Expired = DateTime.Now.AddDays(-1);
            expired.Key = LicenseManager.CalculateKey(expired);
            Assert.False(LicenseManager.ValidateLicense(expired));
        }
    }
}
