// Stand-in for Windows' WMI (the System.Management package), which does not work off Windows.
// It holds only the members that LicenseManager calls and answers the WMI classes it asks for
// from this Linux machine's /proc, /sys and environment; any other class has no instances.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementClass
    {
        private string ClassName;

        public ManagementClass(string path)
        {
            ClassName = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection moc = new ManagementObjectCollection();
            switch (ClassName)
            {
                case "Win32_Processor":
                    {
                        // The identification fields of the first processor, x86 or Arm.
                        string[] keys = { "vendor_id", "cpu family", "model", "stepping",
                            "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
                        Dictionary<string, string> fields = new Dictionary<string, string>();
                        foreach (string line in File.ReadLines("/proc/cpuinfo").TakeWhile(l => l.Trim().Length > 0))
                        {
                            int colon = line.IndexOf(':');
                            if (colon > 0)
                                fields.TryAdd(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                        }
                        // WMI reports ProcessorId as a hex string read from CPUID; here it is the
                        // listed /proc/cpuinfo fields of the first processor block that are
                        // present, joined by hyphens in the order of keys.
                        moc.Add(new ManagementObject("ProcessorId",
                            string.Join("-", keys.Where(k => fields.ContainsKey(k)).Select(k => fields[k]))));
                    }
                    break;
                case "Win32_NetworkAdapterConfiguration":
                    foreach (string dir in Directory.GetDirectories("/sys/class/net").OrderBy(d => d, StringComparer.Ordinal))
                    {
                        ManagementObject mo = new ManagementObject("MacAddress", ReadText(dir, "address").ToUpperInvariant());
                        // WMI sets IPEnabled when TCP/IP is bound and enabled on the adapter; here
                        // it is true only when the interface's operstate file reads up.
                        mo.Properties["IPEnabled"] = new PropertyData(ReadText(dir, "operstate") == "up");
                        moc.Add(mo);
                    }
                    break;
                case "Win32_DiskDrive":
                    foreach (string dir in Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal))
                    {
                        string device = Path.Combine(dir, "device");
                        if (Directory.Exists(device))
                        {
                            string model = File.Exists(Path.Combine(device, "model")) ? ReadText(device, "model") : ReadText(device, "modalias");
                            moc.Add(new ManagementObject("Model", model));
                        }
                    }
                    break;
                case "Win32_ComputerSystem":
                    moc.Add(new ManagementObject("UserName", Environment.UserDomainName + "\\" + Environment.UserName));
                    break;
            }
            return moc;
        }

        private static string ReadText(string dir, string file_name)
        {
            return File.ReadAllText(Path.Combine(dir, file_name)).Trim();
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();

        public ManagementObject(string name, object value)
        {
            Properties[name] = new PropertyData(value);
        }

        public object this[string name]
        {
            get { return Properties[name].Value; }
        }
    }

    public class PropertyData
    {
        public object Value;

        public PropertyData(object value)
        {
            Value = value;
        }
    }
}
