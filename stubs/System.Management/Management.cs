// Stand-in for Windows' WMI (System.Management), which Mono lacks. It answers the four queries that
// MainForm makes from the disk table disks.txt in the working directory, read afresh at every query
// (see the README). Only the members that the program calls are here.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        // Evaluates the query on the table; a query that it does not know throws.
        public ManagementObjectCollection Get()
        {
            var drives = new List<ManagementObject>();
            var partitions = new List<ManagementObject>();
            // Partition DeviceID -> its drive letter ("" when it has none)
            var letters = new Dictionary<string, string>();

            foreach (string line in File.ReadAllLines("disks.txt"))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                string[] field = line.Split('|');
                uint index = uint.Parse(field[0]);
                drives.Add(new ManagementObject(
                    "Index", index, "Model", field[1], "InterfaceType", field[2], "MediaType", field[3],
                    "PNPDeviceID", field[4], "Size", ulong.Parse(field[5]), "DeviceID", $"\\\\.\\PHYSICALDRIVE{index}"));

                string[] partitionLetters = field[6].Length == 0 ? new string[0] : field[6].Split(',');
                for (int i = 0; i < partitionLetters.Length; i++)
                {
                    string partitionId = $"Disk #{index}, Partition #{i}";
                    partitions.Add(new ManagementObject("DiskIndex", index, "DeviceID", partitionId));
                    letters[partitionId] = partitionLetters[i].Trim();
                }
            }

            Match match;
            // Queries are matched only as this exact text, whereas WMI's query language accepts
            // any letter case and spacing; an unknown query throws NotSupportedException here, not
            // the ManagementException that WMI raises.
            if (query == "SELECT * FROM Win32_DiskDrive")
                return new ManagementObjectCollection(drives);
            if ((match = Regex.Match(query, @"^SELECT \* FROM Win32_DiskDrive WHERE Index=(\d+)$")).Success)
                return new ManagementObjectCollection(drives.Where(d => d["Index"].ToString() == match.Groups[1].Value));
            if (query == "SELECT * FROM Win32_DiskPartition")
                return new ManagementObjectCollection(partitions);
            if ((match = Regex.Match(query, @"^ASSOCIATORS OF \{Win32_DiskPartition.DeviceID='([^']*)'\} WHERE AssocClass=Win32_LogicalDiskToPartition$")).Success)
                return new ManagementObjectCollection(letters
                    .Where(p => p.Key == match.Groups[1].Value && p.Value.Length > 0)
                    .Select(p => new ManagementObject("DeviceID", p.Value)));
            throw new NotSupportedException("Query not known to the stand-in: " + query);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        // Takes name, value, name, value, ...
        internal ManagementObject(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
                properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException in this stub, where WMI throws
            // ManagementException.
            get { return properties[propertyName]; }
        }
    }
}
