// Stand-in for WMI (System.Management), which this Linux machine lacks. It answers the collector's
// Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration queries from this machine's real
// interfaces, one object per interface, keyed by its interface index.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
    }

    /// <summary>
    /// The objects that a query found. Disposing it releases them.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
            Clear();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// Runs "select * from CLASS" or "select A,B from CLASS": each object holds the selected
        /// properties, and a property that this machine has no fact for is null.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] selected = words[1].Split(',');
            Func<NetworkInterface, Dictionary<string, object>> read = words[3] switch
            {
                "Win32_NetworkAdapter" => Adapter,
                "Win32_NetworkAdapterConfiguration" => Configuration,
                _ => throw new ArgumentException("Invalid class: " + words[3]),
            };

            ManagementObjectCollection objects = new ManagementObjectCollection();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                ManagementObject mo = new ManagementObject();
                foreach (KeyValuePair<string, object> property in read(ni))
                {
                    if (selected[0] == "*" || selected.Contains(property.Key))
                        mo.Properties[property.Key] = new PropertyData { Value = property.Value };
                }
                objects.Add(mo);
            }
            return objects;
        }

        /// <summary>
        /// The searcher holds only its query here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private static Int32 Index(NetworkInterface ni)
        {
            return ni.GetIPProperties().GetIPv4Properties().Index;
        }

        private static Dictionary<string, object> Adapter(NetworkInterface ni)
        {
            byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
            return new Dictionary<string, object>
            {
                ["DeviceID"] = Index(ni).ToString(),
                ["Name"] = ni.Name,
                ["AdapterType"] = ni.NetworkInterfaceType.ToString(),
                ["Description"] = ni.Description,
                ["MACAddress"] = mac.Length == 0 ? null : BitConverter.ToString(mac).Replace('-', ':'),
                ["Manufacturer"] = null,
                ["ServiceName"] = null,
            };
        }

        private static Dictionary<string, object> Configuration(NetworkInterface ni)
        {
            IPInterfaceProperties ip = ni.GetIPProperties();
            bool enabled = ip.UnicastAddresses.Count > 0;
            // IPv4 addresses first, each family in the order the machine lists it.
            List<UnicastIPAddressInformation> unicast = ip.UnicastAddresses
                .OrderBy(u => u.Address.AddressFamily != AddressFamily.InterNetwork).ToList();
            return new Dictionary<string, object>
            {
                ["Index"] = Index(ni),
                ["Description"] = ni.Description,
                ["DHCPEnabled"] = null,
                ["DHCPLeaseExpires"] = null,
                ["DHCPLeaseObtained"] = null,
                ["DHCPServer"] = ip.DhcpServerAddresses.FirstOrDefault()?.ToString(),
                ["DNSHostName"] = IPGlobalProperties.GetIPGlobalProperties().HostName,
                ["DNSDomain"] = ip.DnsSuffix == "" ? null : ip.DnsSuffix,
                ["IPEnabled"] = enabled,
                ["WINSPrimaryServer"] = ip.WinsServersAddresses.ElementAtOrDefault(0)?.ToString(),
                ["WINSSecondaryServer"] = ip.WinsServersAddresses.ElementAtOrDefault(1)?.ToString(),
                ["WINSEnableLMHostsLookup"] = null,
                ["WINSHostLookupFile"] = null,
                ["WINSScopeID"] = null,
                ["IPAddress"] = Values(enabled, unicast.Select(u => u.Address.ToString())),
                ["IPSubnet"] = Values(enabled, unicast.Select(u => u.Address.AddressFamily == AddressFamily.InterNetwork
                    ? u.IPv4Mask.ToString() : u.PrefixLength.ToString())),
                ["DefaultIPGateway"] = Values(enabled, ip.GatewayAddresses.Select(g => g.Address.ToString())),
                ["DNSServerSearchOrder"] = Values(enabled, ip.DnsAddresses.Select(a => a.ToString())),
                ["DNSDomainSuffixSearchOrder"] = Values(enabled, SearchDomains()),
            };
        }

        /// <summary>
        /// The array of an IP-enabled interface, or null when it is empty or IP is not enabled.
        /// </summary>
        private static string[] Values(bool enabled, IEnumerable<string> values)
        {
            string[] array = values.ToArray();
            return enabled && array.Length > 0 ? array : null;
        }

        /// <summary>
        /// The domains of the last "search" line of /etc/resolv.conf.
        /// </summary>
        private static IEnumerable<string> SearchDomains()
        {
            string line = File.Exists("/etc/resolv.conf")
                ? File.ReadLines("/etc/resolv.conf").LastOrDefault(l => l.StartsWith("search")) : null;
            return line == null ? new string[0] : line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Skip(1);
        }
    }
}
