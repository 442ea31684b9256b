/*
 * Collects Windows network details (adapters, adapter settings, IP addresses, DNS servers, DNS
 * suffixes and a netstat-style list of TCP and UDP endpoints) and writes each as a table inside
 * one NETWORK section of the file given to Execute. Execute creates the shared static XmlHelper,
 * then calls the collectors in a fixed order, and each one follows the same CreateTable,
 * InsertCols, CreateRow/Insert/CloseRow per item, CloseTable sequence. The first five collectors
 * query WMI classes through ManagementObjectSearcher. The netstat part reads the services file
 * into the static ServiceTable first, because GetServByPort looks up port names there while
 * GetNetStat parses the raw byte buffers returned by the iphlpapi table functions.
 */
using System;
using System.Management;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO;

using Provider.Util;

namespace tallaLix
{
    internal class NetworkInfoCollector
    {
        const Int32 NO_ERROR = 0;
        /// <summary>
        /// Returned by GetTcpTable/GetUdpTable when the supplied buffer is too small; the required
        /// size is then written to the size out parameter, which GetNetStat uses to resize and
        /// retry.
        /// </summary>
        const Int32 ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Numeric TCP connection states as they appear in the dwState field of each TCP row;
        /// convert_state maps them to display text.
        /// </summary>
        const Int32 MIB_TCP_STATE_CLOSED = 1;
        const Int32 MIB_TCP_STATE_LISTEN = 2;
        const Int32 MIB_TCP_STATE_SYN_SENT = 3;
        const Int32 MIB_TCP_STATE_SYN_RCVD = 4;
        const Int32 MIB_TCP_STATE_ESTAB = 5;
        const Int32 MIB_TCP_STATE_FIN_WAIT1 = 6;
        const Int32 MIB_TCP_STATE_FIN_WAIT2 = 7;
        const Int32 MIB_TCP_STATE_CLOSE_WAIT = 8;
        const Int32 MIB_TCP_STATE_CLOSING = 9;
        const Int32 MIB_TCP_STATE_LAST_ACK = 10;
        const Int32 MIB_TCP_STATE_TIME_WAIT = 11;
        const Int32 MIB_TCP_STATE_DELETE_TCB = 12;

        /// <summary>
        /// Set by Execute and used by every collector, so none of the Get methods may run before
        /// Execute has created it.
        /// </summary>
        private static XmlHelper helper;
        /// <summary>
        /// List of svcinfo entries rebuilt by GetServiceTable on each call and searched in order by
        /// GetServByPort.
        /// </summary>
        static private ArrayList ServiceTable;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern Int32 GetTcpTable(Byte[] pTcpTable, out Int32 pdwSize, Boolean bOrder);
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern Int32 GetUdpTable(Byte[] pUdpTable, out Int32 pdwSize, Boolean bOrder);

        /// <summary>
        /// Writes one row per Win32_NetworkAdapter instance, keyed by its DeviceID; the seven
        /// columns declared match the seven InsertSTR calls made per row.
        /// </summary>
        private static Int32 GetNetworkAdapters()
        {
            helper.CreateTable("Network Adapters");
            helper.InsertCols(7);

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
            using ManagementObjectCollection collection = searcher.Get();

            string text;
            object obj;
            foreach (ManagementObject mo in collection)
            {
                obj = mo.Properties["DeviceID"].Value;
                // WMI properties can be null, so every value is turned into an empty string
                // instead of calling ToString on null.
                text = obj == null ? "" : obj.ToString();

                helper.CreateRow(text);
                helper.InsertSTR("Adapter Index", text);

                obj = mo.Properties["Name"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("Product Name", text);

                obj = mo.Properties["AdapterType"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("Adapter Type", text);

                obj = mo.Properties["Description"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("Description", text);

                obj = mo.Properties["MACAddress"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("MAC Address", text);

                obj = mo.Properties["Manufacturer"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("Manufacturer", text);

                obj = mo.Properties["ServiceName"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("Service Name", text);

                helper.CloseRow();
            }

            helper.CloseTable();

            return NO_ERROR;
        }

        /// <summary>
        /// Writes one row per Win32_NetworkAdapterConfiguration instance with fourteen columns,
        /// keyed by the adapter Index text.
        /// </summary>
        private static Int32 GetNetworkAdapterConfiguration()
        {
            helper.CreateTable("Network Adapter Configuration");
            helper.InsertCols(14);

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection collection = searcher.Get();

            string text;
            object obj;
            Int32 num;
            foreach (ManagementObject mo in collection)
            {
                obj = mo.Properties["Index"].Value;
                text = obj == null ? "" : obj.ToString();

                helper.CreateRow(text);

                // Index is stored as a number; if it is missing the text is empty, Int32.Parse
                // throws and the value stays 0, so such a row shows adapter index 0.
                num = 0;
                try
                {
                    num = Int32.Parse(text);
                }
                catch (Exception) { }

                helper.InsertDEC("Adapter Index", num);

                obj = mo.Properties["Description"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("Description", text);

                obj = mo.Properties["DHCPEnabled"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("DHCP Enabled", text);

                obj = mo.Properties["DHCPLeaseExpires"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("DHCP Lease Expires", text);

                obj = mo.Properties["DHCPLeaseObtained"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("DHCP Lease Obtained", text);

                obj = mo.Properties["DHCPServer"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("DHCP Server", text);

                obj = mo.Properties["DNSHostName"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("DNS Host Name", text);

                obj = mo.Properties["DNSDomain"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("DNS Domain", text);

                obj = mo.Properties["IPEnabled"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("IP Enabled", text);

                obj = mo.Properties["WINSPrimaryServer"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("WINS Primary Server", text);

                obj = mo.Properties["WINSSecondaryServer"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("WINS Secondary Server", text);

                obj = mo.Properties["WINSEnableLMHostsLookup"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("WINS Enable LMHosts Lookup", text);

                obj = mo.Properties["WINSHostLookupFile"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("WINS Host Lookup File", text);

                obj = mo.Properties["WINSScopeID"].Value;
                text = obj == null ? "" : obj.ToString();
                helper.InsertSTR("WINS Scope ID", text);

                helper.CloseRow();
            }

            helper.CloseTable();

            return NO_ERROR;
        }

        /// <summary>
        /// Lists only configurations that have an IPAddress value, writing the first entry of each
        /// address, subnet and gateway array, so an adapter with several addresses appears once
        /// with its first one.
        /// </summary>
        private static Int32 GetIPAddresses()
        {
            helper.CreateTable("IP Addresses");
            helper.InsertCols(4);

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Index,IPAddress,IPSubnet,DefaultIPGateway from Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection collection = searcher.Get();

            string text;
            object obj;
            string[] values;
            foreach (ManagementObject mo in collection)
            {
                obj = mo.Properties["IPAddress"].Value;
                if (obj != null)
                {
                    // Unlike the other tables, rows here are created without a key.
                    helper.CreateRow();

                    obj = mo.Properties["Index"].Value;
                    // Here a missing Index becomes null rather than an empty string.
                    text = obj == null ? null : obj.ToString();
                    helper.InsertSTR("Adapter Index", text);

                    obj = mo.Properties["IPAddress"].Value;
                    values = obj as string[];
                    helper.InsertSTR("IP Address", values[0]);

                    obj = mo.Properties["IPSubnet"].Value;
                    // The subnet and gateway arrays are indexed position 0 only when present,
                    // otherwise null is written.
                    text = obj == null ? null : ((string[])obj)[0];
                    helper.InsertSTR("IP Subnet", text);

                    obj = mo.Properties["DefaultIPGateway"].Value;
                    text = obj == null ? null : ((string[])obj)[0];
                    helper.InsertSTR("Default IP Gateway", text);

                    helper.CloseRow();
                }
            }

            helper.CloseTable();

            return NO_ERROR;
        }

        /// <summary>
        /// Writes one row per DNS server address, skipping configurations whose
        /// DNSServerSearchOrder is null, so the table holds a flattened list across all adapters.
        /// </summary>
        private static Int32 GetDNS_Servers()
        {
            helper.CreateTable("DNS Servers");
            helper.InsertCols(2);

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Index,DNSServerSearchOrder from Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection collection = searcher.Get();

            object obj;
            Int32 index;
            string[] values;
            int i;
            foreach (ManagementObject mo in collection)
            {
                obj = mo.Properties["DNSServerSearchOrder"].Value;
                if (obj != null)
                {
                    obj = mo.Properties["Index"].Value;

                    // A missing or non-numeric Index leaves index at 0 because the parse failure
                    // is swallowed.
                    index = 0;
                    try { index = Int32.Parse(obj.ToString()); }
                    catch (Exception) { }

                    obj = mo.Properties["DNSServerSearchOrder"].Value;
                    values = obj as string[];

                    // i counts servers within one adapter so that each row key is unique: adapter
                    // 7 with two servers gives keys "7-0" and "7-1", in search order.
                    i = 0;
                    foreach (string s in values)
                    {
                        helper.CreateRow(index.ToString() + "-" + i);

                        helper.InsertDEC("Adapter Index", index);
                        helper.InsertSTR("DNS Server", s);

                        helper.CloseRow();
                        i++;
                    }
                }
            }

            helper.CloseTable();

            return NO_ERROR;
        }

        /// <summary>
        /// Same flattening as GetDNS_Servers but over DNSDomainSuffixSearchOrder, giving one row
        /// per suffix with key "index-position".
        /// </summary>
        private static Int32 GetDNSDomainSearchOrder()
        {
            helper.CreateTable("DNS Domain Search Order");
            helper.InsertCols(2);

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Index,DNSDomainSuffixSearchOrder from Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection collection = searcher.Get();

            object obj;
            Int32 index;
            string[] values;
            int i;
            foreach (ManagementObject mo in collection)
            {
                obj = mo.Properties["DNSDomainSuffixSearchOrder"].Value;
                if (obj != null)
                {
                    obj = mo.Properties["Index"].Value;

                    index = 0;
                    try { index = Int32.Parse(obj.ToString()); }
                    catch (Exception) { }

                    obj = mo.Properties["DNSDomainSuffixSearchOrder"].Value;
                    values = obj as string[];

                    // Position within the suffix list; the first suffix of adapter 3 gets key
                    // "3-0".
                    i = 0;
                    foreach (string s in values)
                    {
                        helper.CreateRow(index.ToString() + "-" + i);

                        helper.InsertDEC("Adapter Index", index);
                        helper.InsertSTR("Domain", s);

                        helper.CloseRow();
                        i++;
                    }
                }
            }

            helper.CloseTable();

            return NO_ERROR;
        }

        /* NETSTAT */

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW
        {
            /// <summary>
            /// Each TCP row is five 4-byte values, 20 bytes, in this order; GetNetStat reads the
            /// buffer at exactly these offsets.
            /// </summary>
            public UInt32 dwState;
            public UInt32 dwLocalAddr;
            /// <summary>
            /// Holds the port already converted from the two leading network-order bytes, not the
            /// raw 4-byte value.
            /// </summary>
            public UInt32 dwLocalPort;
            public UInt32 dwRemoteAddr;
            public UInt32 dwRemotePort;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPTABLE
        {
            public UInt32 dwNumEntries;
            /// <summary>
            /// Filled by hand from the byte buffer in GetNetStat, not by marshalling, so the array
            /// length comes from dwNumEntries.
            /// </summary>
            public MIB_TCPROW[] table;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_UDPROW
        {
            /// <summary>
            /// Each UDP row is 8 bytes: local address then local port.
            /// </summary>
            public UInt32 dwLocalAddr;
            public UInt32 dwLocalPort;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_UDPTABLE
        {
            public UInt32 dwNumEntries;
            public MIB_UDPROW[] table;
        };

        /// <summary>
        /// One parsed services-file line; port is kept as text and compared as text by
        /// GetServByPort.
        /// </summary>
        private struct svcinfo
        {
            public string servicename;
            public string port;
            public string protocol;
        }

        /// <summary>
        /// Rebuilds ServiceTable from the services file in the system directory's drivers\etc
        /// folder; if the file is absent the table stays empty and every port lookup returns null.
        /// </summary>
        private static Int32 GetServiceTable()
        {
            ServiceTable = new ArrayList();

            string servicefilepath;
            servicefilepath = System.Environment.SystemDirectory + "\\drivers\\etc\\services";
            if (File.Exists(servicefilepath))
            {
                StreamReader srdr = new StreamReader(servicefilepath);
                string linedata;
                while ((linedata = srdr.ReadLine()) != null)
                {
                    // Blank lines and lines starting with '#' are skipped; a line indented before
                    // its '#' is not skipped here but fails parsing below and is dropped.
                    if (linedata.Length == 0)
                        continue;

                    if (linedata[0] == '#')
                        continue;

                    try
                    {
                        // The capturing group keeps the separators in the result, so for "http
                        // 80/tcp www" the array is ["http", " ", "80/tcp", ...] and the
                        // port/protocol field is at index 2, not 1.
                        string[] splitdata = Regex.Split(linedata, "(\\s+)");
                        string servicename = splitdata[0];
                        // Splitting "80/tcp" the same way gives ["80", "/", "tcp"], so port is
                        // index 0 and protocol index 2.
                        string[] splitdata1 = Regex.Split(splitdata[2], "(/)");
                        string port = splitdata1[0];
                        string protocol = splitdata1[2];

                        svcinfo svc = new svcinfo();
                        svc.servicename = servicename;
                        svc.port = port;
                        svc.protocol = protocol;
                        // Any line without a name, a spaced port field and a slash throws an index
                        // error and is silently left out by the catch below.
                        ServiceTable.Add(svc);
                    }
                    catch { }
                }// end while

                srdr.Close();
            }

            return NO_ERROR;
        }// end int GetServiceTable()

        /// <summary>
        /// Turns a dwState value into text; any value outside 1 to 12 yields "UNKNOWN".
        /// </summary>
        private static string convert_state(uint state)
        {
            String statestr = "";
            switch (state)
            {
                case MIB_TCP_STATE_CLOSED:
                    statestr = "CLOSED";
                    break;
                case MIB_TCP_STATE_LISTEN:
                    statestr = "LISTENING";
                    break;
                case MIB_TCP_STATE_SYN_SENT:
                    statestr = "SYN_SENT";
                    break;
                case MIB_TCP_STATE_SYN_RCVD:
                    statestr = "SYN_RECEIVED";
                    break;
                case MIB_TCP_STATE_ESTAB:
                    statestr = "ESTABLISHED";
                    break;
                case MIB_TCP_STATE_FIN_WAIT1:
                    statestr = "FIN_WAIT1";
                    break;
                case MIB_TCP_STATE_FIN_WAIT2:
                    statestr = "FIN_WAIT2";
                    break;
                case MIB_TCP_STATE_CLOSE_WAIT:
                    statestr = "CLOSE_WAIT";
                    break;
                case MIB_TCP_STATE_CLOSING:
                    statestr = "CLOSING";
                    break;
                case MIB_TCP_STATE_LAST_ACK:
                    statestr = "LAST_ACK";
                    break;
                case MIB_TCP_STATE_TIME_WAIT:
                    statestr = "TIME_WAIT";
                    break;
                case MIB_TCP_STATE_DELETE_TCB:
                    statestr = "DELETE_TCB";
                    break;
                default:
                    statestr = "UNKNOWN";
                    break;
            }// end switch
            return statestr;
        }// end convert_state

        /// <summary>
        /// Linear search returning the name of the first entry whose port text equals the number,
        /// in file order; the protocol is not compared, so a port listed for both tcp and udp
        /// resolves to whichever line came first, and null is returned when none matches.
        /// </summary>
        private static string GetServByPort(uint port)
        {
            string svc = null;
            string portstr = port.ToString();
            for (int i = 0; i < ServiceTable.Count; i++)
            {
                svcinfo si = (svcinfo)ServiceTable[i];
                if (si.port.Equals(portstr))
                {
                    svc = si.servicename;
                    break;
                }// end if
            }// end for
            return svc;
        }// end GetServByPort

        /// <summary>
        /// Builds the NETSTAT table from the live TCP and UDP endpoint tables; returns 1 if the TCP
        /// table cannot be read and 2 if the UDP table cannot, before any NETSTAT table is created.
        /// </summary>
        private static Int32 GetNetStat()
        {
            // Both tables use a two-call pattern: a first call with a 100-byte buffer either
            // succeeds or reports the needed size, the buffer is reallocated to that size, and the
            // second call fills it.
            int result;
            /************ TCP establish check ************/
            byte[] dataTCP = new Byte[100];
            Int32 sizeTCP = 0;

            result = GetTcpTable(dataTCP, out sizeTCP, true);
            if (result == ERROR_INSUFFICIENT_BUFFER)
            {
                dataTCP = new Byte[sizeTCP];
            }

            // If the first call already succeeded the buffer is kept and simply filled again; the
            // table can change between calls, so only this second result is used.
            result = GetTcpTable(dataTCP, out sizeTCP, true);
            if (result != NO_ERROR)
            {
                return 1;
            }

            int offsetTCP = 0;

            MIB_TCPTABLE tcpTable;
            tcpTable = new MIB_TCPTABLE();
            // Buffer layout is a 4-byte entry count followed by the rows, so reading starts at
            // offset 4 after the count.
            tcpTable.dwNumEntries = BitConverter.ToUInt32(dataTCP, offsetTCP);
            offsetTCP += 4;
            tcpTable.table = new MIB_TCPROW[tcpTable.dwNumEntries];

            for (uint i = 0; i < tcpTable.dwNumEntries; i++)
            {
                tcpTable.table[i].dwState = BitConverter.ToUInt32(dataTCP, offsetTCP);
                offsetTCP += 4;
                tcpTable.table[i].dwLocalAddr = BitConverter.ToUInt32(dataTCP, offsetTCP);
                offsetTCP += 4;
                // Ports are in network byte order in the first two bytes of a 4-byte field; bytes
                // 0x01,0xBB give 256*1+187 = 443, and the offset still advances by the full 4
                // bytes.
                tcpTable.table[i].dwLocalPort = 256 * (uint)dataTCP[offsetTCP] + dataTCP[offsetTCP + 1];
                offsetTCP += 4;
                // Addresses are kept in the byte order the API returned so that
                // System.Net.IPAddress later prints them in dotted order.
                tcpTable.table[i].dwRemoteAddr = BitConverter.ToUInt32(dataTCP, offsetTCP);
                offsetTCP += 4;
                tcpTable.table[i].dwRemotePort = 256 * (uint)dataTCP[offsetTCP] + dataTCP[offsetTCP + 1];
                offsetTCP += 4;
            }

            /************ UDP establish check ************/
            byte[] dataUDP = new Byte[100];
            // Same grow-and-retry sequence as the TCP table, with 8-byte rows after the 4-byte
            // count.
            Int32 sizeUDP = 0;

            result = GetUdpTable(dataUDP, out sizeUDP, true);
            if (result == ERROR_INSUFFICIENT_BUFFER)
            {
                dataUDP = new Byte[sizeUDP];
            }

            result = GetUdpTable(dataUDP, out sizeUDP, true);
            if (result != NO_ERROR)
            {
                return 2;
            }

            int offsetUDP = 0;

            MIB_UDPTABLE udpTable;
            udpTable = new MIB_UDPTABLE();
            udpTable.dwNumEntries = BitConverter.ToUInt32(dataUDP, offsetUDP);
            offsetUDP += 4;
            udpTable.table = new MIB_UDPROW[udpTable.dwNumEntries];

            for (uint i = 0; i < udpTable.dwNumEntries; i++)
            {
                udpTable.table[i].dwLocalAddr = BitConverter.ToUInt32(dataUDP, offsetUDP);
                offsetUDP += 4;
                // Same network-order conversion as the TCP ports.
                udpTable.table[i].dwLocalPort = 256 * (uint)dataUDP[offsetUDP] + dataUDP[offsetUDP + 1];
                offsetUDP += 4;
            }

            /************ NetStat information output ************/
            //Protocol,Local Address,Local Port,Local Service,
            //Remote Address,Remote Port,Remote Service,State

            helper.CreateTable("NETSTAT");
            // Eight columns, matching the eight Insert calls per row for both TCP and UDP entries.
            helper.InsertCols(8);

            string Protocol;
            string LocalAddress;
            int LocalPort;
            string LocalService;
            string RemoteAddress;
            int RemotePort;
            string RemoteService;
            string State;

            for (int i = 0; i < tcpTable.dwNumEntries; i++)
            {
                Protocol = "TCP";

                System.Net.IPAddress ip = new System.Net.IPAddress(tcpTable.table[i].dwLocalAddr);
                LocalAddress = ip.ToString();

                LocalPort = (Int32)tcpTable.table[i].dwLocalPort;

                LocalService = GetServByPort(tcpTable.table[i].dwLocalPort);

                ip = new System.Net.IPAddress(tcpTable.table[i].dwRemoteAddr);
                RemoteAddress = ip.ToString();

                // A zero remote address marks an endpoint with no peer, such as a listening
                // socket, and its remote port is shown as 0.
                if (tcpTable.table[i].dwRemoteAddr == 0)
                {
                    RemotePort = 0;
                }
                else
                {
                    RemotePort = (Int32)tcpTable.table[i].dwRemotePort;
                }

                // The service name uses the parsed remote port even when the displayed RemotePort
                // was set to 0 above.
                RemoteService = GetServByPort(tcpTable.table[i].dwRemotePort);

                State = convert_state(tcpTable.table[i].dwState);

                // Row key is "port/protocol", for example "443/TCP"; several connections sharing a
                // local port get the same key.
                helper.CreateRow(LocalPort.ToString()+"/"+Protocol);

                helper.InsertASC("Protocol", Protocol);
                helper.InsertASC("Local Address", LocalAddress);
                helper.InsertDEC("Local Port", LocalPort);
                helper.InsertASC("Local Service", LocalService);
                helper.InsertASC("Remote Address", RemoteAddress);
                helper.InsertDEC("Remote Port", RemotePort);
                helper.InsertASC("Remote Service", RemoteService);
                helper.InsertASC("State", State);

                helper.CloseRow();
            }

            for (int i = 0; i < udpTable.dwNumEntries; i++)
            {
                // UDP rows have no remote endpoint or state, so fixed placeholder values fill
                // those columns.
                Protocol = "UDP";

                System.Net.IPAddress ip = new System.Net.IPAddress(udpTable.table[i].dwLocalAddr);
                LocalAddress = ip.ToString();

                LocalPort = (Int32)udpTable.table[i].dwLocalPort;

                LocalService = GetServByPort(udpTable.table[i].dwLocalPort);

                RemoteAddress = "*";
                RemotePort = 0;
                RemoteService = "";

                State = "";

                helper.CreateRow(LocalPort.ToString()+"/"+Protocol);

                helper.InsertASC("Protocol", Protocol);
                helper.InsertASC("Local Address", LocalAddress);
                helper.InsertDEC("Local Port", LocalPort);
                helper.InsertASC("Local Service", LocalService);
                helper.InsertASC("Remote Address", RemoteAddress);
                helper.InsertDEC("Remote Port", RemotePort);
                helper.InsertASC("Remote Service", RemoteService);
                helper.InsertASC("State", State);

                helper.CloseRow();
            }

            helper.CloseTable();

            return NO_ERROR;
        }

        /// <summary>
        /// Entry point: creates the helper and output for path, writes the NETWORK section and
        /// returns 0, or 1 if any collector throws; the collectors' own return codes, including
        /// GetNetStat's 1 or 2, are ignored.
        /// </summary>
        public static Int32 Execute(string path)
        {
            try
            {
                helper = new XmlHelper();
                helper.CreateXml(path);

                helper.CreateSection("NETWORK");
                GetNetworkAdapters();
                GetNetworkAdapterConfiguration();
                GetIPAddresses();
                GetDNS_Servers();
                GetDNSDomainSearchOrder();

                // Must precede GetNetStat, which resolves port names from the ServiceTable this
                // fills.
                GetServiceTable();
                GetNetStat();
                helper.CloseSection();
            }
            catch (Exception)
            {
                return 1;
            }
            finally
            {
                // Runs on both success and exception so the output is closed either way.
                helper.CloseXml();
            }

            return 0;
        }
    }
}
