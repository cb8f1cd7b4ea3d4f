/*
 * Creates, stores and checks license records. CalculateKey hashes the license fields together with
 * a built-in secret into a hex key. ValidateLicense recomputes that key and also requires the
 * expiry to lie in the future. LoadLicenseFile and SaveLicenseFile move LicenseInfo to and from
 * XML. The WMI helpers read hardware and user details, and GetMachineCode combines the processor
 * id with the first IP-enabled adapter's MAC address into a host code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// ライセンス情報
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Every public property is written and read by XmlSerializer, so Key travels in the same
        /// file as the fields it is computed from.
        /// </summary>
        public string Product {get;set;}
        public string User {get;set;}
        public string Company {get;set;}
        public string Email {get;set;}
        public string HostId {get;set;}
        public string Key { get; set; }
        public DateTime Expired {get;set;}
        public LicenseInfo()
        {
            Product = null;
            User = null;
            Company = null;
            Email = null;
            HostId = null;
            // Expired defaults to DateTime.MaxValue, which ValidateLicense treats as not yet
            // expired. Key is left null, so a fresh object fails validation until its key is set.
            Expired = DateTime.MaxValue;
        }
    }
    public static class LicenseManager
    {
        /// <summary>
        /// ライセンスキー作成用のシークレット
        /// </summary>
        static private byte[] licGenKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// ライセンスキーを作成する
        /// </summary>
        /// <param name="lic">ライセンスユーザの情報が書き込んである構造体</param>
        /// <returns>作成したキー</returns>
        public static string CalculateKey(LicenseInfo lic)
        {
            StringBuilder sb = new StringBuilder();
            var md5   = new MD5CryptoServiceProvider();

            // Null fields concatenate as empty strings. The expiry enters as the decimal text of
            // its file time, so Expired must load back to the same tick for the key to match.
            string license = lic.Product + lic.User + lic.Company + lic.Email + lic.HostId + lic.Expired.ToFileTime().ToString();
            byte[] licbin = Encoding.UTF8.GetBytes(license);
            byte[] hashArg = new byte[licbin.Length + licGenKey.Length];
            licGenKey.CopyTo(hashArg, 0);
            licbin.CopyTo(hashArg, licGenKey.Length);
            
            // MD5 gives 16 bytes, printed as 32 uppercase hex digits.
            byte[] res = md5.ComputeHash(hashArg);
            foreach (var data in res)
            {
                sb.Append((data).ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// ライセンスキーを確認する
        /// </summary>
        /// <param name="lic">ライセンスユーザの情報が書き込んである構造体</param>
        public static bool ValidateLicense(LicenseInfo lic)
        {
            bool ret = false;
            if (lic != null)
            {
                try
                {
                    // This is plain string equality, so a key stored in lowercase does not match
                    // the uppercase output of CalculateKey.
                    if (CalculateKey(lic) == lic.Key)
                    {
                        // Expiry must be strictly later than the local current time; any exception
                        // during the check also yields false.
                        if (lic.Expired.CompareTo(DateTime.Now) > 0)
                        {
                            ret = true;
                        }
                    }
                }
                catch
                {
                    ret = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// ライセンスファイルをロードする
        /// </summary>
        /// <param name="file_name">ライセンスファイル名</param>
        /// <returns>生成したオブジェクト、失敗したらnull</returns>
        public static LicenseInfo LoadLicenseFile(string file_name)
        {
            LicenseInfo lic = null;
            // A null name returns null without touching the disk.
            if ( file_name != null )
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(LicenseInfo));                
                    FileStream fsi2 = new FileStream(file_name, FileMode.Open);
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTD processing is prohibited and no resolver is set, so a file containing a
                    // DOCTYPE makes Deserialize throw and null is returned.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    XmlReader reader = XmlReader.Create(fsi2, settings);
                    lic = (LicenseInfo)serializer.Deserialize(reader);
                    reader.Close();
                    fsi2.Close();
                }
                catch ( System.Exception exc )
                {
                    Trace.Write(exc.ToString());
                }
            }
            return lic;
        }
        /// <summary>
        /// ライセンスファイルをセーブする
        /// </summary>
        /// <param name="lic">ライセンス情報</param>
        /// <param name="file_name">保存するファイル名</param>
        /// <returns>true = 成功</returns>
        public static bool SaveLicenseFile(LicenseInfo lic, string file_name)
        {
            bool ret = false;
            try
            {
                // License Write
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseInfo));                
                // StreamWriter overwrites an existing file of the same name.
                StreamWriter sw = new StreamWriter(file_name);
                serializer.Serialize(sw, lic);
                sw.Close();
                ret = true;
            }
            catch (System.Exception exc)
            {
                Trace.Write(exc.ToString());
            }
            return ret;
        }
        /// <summary>
        /// ライセンス生成マシンのコードを取得する
        /// セキュリティのために取れる情報を考慮する
        /// </summary>
        public static string GetMachineCode()
        {
            var md5 = new MD5CryptoServiceProvider();  // MD5CryptoServiceProviderオブジェクトを作成
            // A failed WMI query contributes nothing to the text, so the hash covers whichever
            // part could be read.
            string mcode = GetCpuID() + GetMacAddress();
            byte[] bsData = Encoding.UTF8.GetBytes(mcode);
            // The result is the 32-digit uppercase hex MD5 of the processor id followed by the MAC
            // text.
            byte[] bsHashData = md5.ComputeHash(bsData);
            StringBuilder sb = new StringBuilder();
            foreach (var data in bsHashData)
            {
                sb.Append((data).ToString("X2"));
            }
            return sb.ToString();
        }
        public static string GetUserName()
        {
            string ret = "";
            try
            {
                ManagementClass mc;
                mc = new ManagementClass("Win32_ComputerSystem");
                // 2. メソッドを呼び出します。
                ManagementObjectCollection moc = mc.GetInstances();
                // Only the first instance is read. A missing UserName value makes ToString throw,
                // which is swallowed and leaves an empty result.
                foreach (ManagementObject mo in moc)
                {
                    // 3. 戻り値（ManagementBaseObject）のプロパティからデータを取得します。
                    ret = mo["UserName"].ToString();
                    break;
                }
            }
            catch
            {
            }
            return ret;
        }
        public static string GetMacAddress()
        {
            string ret1 = "";
            try
            {
                ManagementClass mc;
                mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                // 2. メソッドを呼び出します。
                ManagementObjectCollection moc = mc.GetInstances();
                // Adapters are checked in the order WMI returns them, and the first with IPEnabled
                // true supplies the address; if none qualifies, the result is empty.
                foreach (ManagementObject mo in moc)
                {
                    // 3. 戻り値（ManagementBaseObject）のプロパティからデータを取得します。
                    bool ipEnabled = (bool)mo["IPEnabled"];
                    if (ipEnabled == true)
                    {
                        ret1 = mo["MacAddress"].ToString();
                        break;
                    }
                }
            }
            catch
            {
            }
            return ret1;
        }
        public static string GetDiskID()
        {
            string ret = "";
            try
            {
                ManagementClass mc;
                mc = new ManagementClass("Win32_DiskDrive");
                // 2. メソッドを呼び出します。
                ManagementObjectCollection moc = mc.GetInstances();
                // Only the first disk's Model is returned; GetMachineCode does not use this value.
                foreach (ManagementObject mo in moc)
                {
                    // 3. 戻り値（ManagementBaseObject）のプロパティからデータを取得します。
                    ret = mo.Properties["Model"].Value.ToString();
                    break;
                }
            }
            catch
            {
            }
            return ret;
        }
        public static string GetCpuID()
        {
            string ret1 = "";
            try
            {
                ManagementClass mc;
                mc = new ManagementClass("Win32_Processor");
                // 2. メソッドを呼び出します。
                ManagementObjectCollection moc = mc.GetInstances();
                // Only the first processor instance's ProcessorId is read.
                foreach (ManagementObject mo in moc)
                {
                    // 3. 戻り値（ManagementBaseObject）のプロパティからデータを取得します。
                    ret1 = mo.Properties["ProcessorId"].Value.ToString();
                    break;
                }
            }
            catch
            {
            }
            return ret1;

        }
    }
}
