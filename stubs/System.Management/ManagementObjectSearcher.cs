// Stand-in for Windows' WMI (System.Management) on builds that are not on Windows. It answers only
// Win32_DiskDrive, from the disks that /sys/block lists, and honours "WHERE Index=N".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+Index\s*=\s*(\d+))?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success || !string.Equals(match.Groups[1].Value, "Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The WMI stand-in answers only Win32_DiskDrive: " + query);
            List<ManagementObject> found = new List<ManagementObject>();
            string[] blocks = Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : new string[0];
            Array.Sort(blocks, StringComparer.Ordinal);
            uint index = 0;
            foreach (string block in blocks)
            {
                // Loop and zram devices have no device link, so only real disks are counted.
                if (!Directory.Exists(Path.Combine(block, "device"))) continue;
                if (!match.Groups[2].Success || match.Groups[2].Value == index.ToString())
                {
                    string model = Path.Combine(block, "device", "model");
                    ManagementObject disk = new ManagementObject();
                    disk.properties["Index"] = index;
                    disk.properties["Model"] = File.Exists(model) ? File.ReadAllText(model).Trim() : "";
                    disk.properties["Size"] = ulong.Parse(File.ReadAllText(Path.Combine(block, "size")).Trim()) * 512;
                    // PNPDeviceID holds the /sys/block path in this stub, unlike WMI, which gives
                    // a Windows device instance ID.
                    disk.properties["PNPDeviceID"] = block;
                    found.Add(disk);
                }
                index++;
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, where the real class
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName] { get { return properties[propertyName]; } }
    }
}
