/*
 * Runs the program end to end and checks the XML it writes against the known network setup and
 * against services files that the tests write themselves. Report runs Main on a temporary file and
 * returns the section. Rows and Col pick tables and columns by their name attribute, so nearly
 * every assertion matches by name rather than by position. Adapter keys are checked against the
 * kernel's interface indexes, which Index reads from /sys/class/net.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace tallaLix.Tests
{
    /// <summary>
    /// Runs inside tests/run's namespace: lo; tv0 with 02:11:22:33:44:55, 192.0.2.10/24 and gateway
    /// 192.0.2.1; tv1 down; nameservers 192.0.2.53 and 192.0.2.54; search example.com example.net.
    /// The tests share Execute's static state, so they stay in one class and never run in parallel.
    /// </summary>
    public class NetworkInfoCollectorTests
    {
        /// <summary>
        /// The services file where the collector reads it.
        /// </summary>
        private static readonly string ServicesPath = Environment.SystemDirectory + "\\drivers\\etc\\services";

        private static XElement Report()
        {
            string path = Path.GetTempFileName();
            // Asserting exit code 0 before loading makes a failed run stop the test here rather
            // than at the load of an empty file.
            Assert.Equal(0, Program.Main(new[] { path }));
            return XDocument.Load(path).Root.Element("section");
        }

        private static XElement[] Rows(XElement section, string table)
        {
            // Single fails the test when no table, or more than one table, has this name.
            return section.Elements("table").Single(t => (string)t.Attribute("name") == table).Elements("row").ToArray();
        }

        private static string Col(XElement row, string name)
        {
            // Single fails the test when the row lacks the column or has it twice; the cast
            // returns the column's text, which is empty for a column written without text.
            return (string)row.Elements("col").Single(c => (string)c.Attribute("name") == name);
        }

        private static string Index(string adapter)
        {
            // Trimmed because the file ends in a newline.
            return File.ReadAllText("/sys/class/net/" + adapter + "/ifindex").Trim();
        }

        private static int Port(EndPoint endPoint)
        {
            // The cast holds because every socket these tests open is bound to an IPv4 address.
            return ((IPEndPoint)endPoint).Port;
        }

        [Fact]
        public void Start_WritesEveryTableAndExitsOneForAnUnwritablePath()
        {
            XElement section = Report();

            Assert.Equal("NETWORK", (string)section.Attribute("name"));
            // The table order is asserted exactly, so adding or reordering tables breaks this
            // test.
            Assert.Equal(new[] { "Network Adapters", "Network Adapter Configuration", "IP Addresses", "DNS Servers",
                "DNS Domain Search Order", "NETSTAT" }, section.Elements("table").Select(t => (string)t.Attribute("name")));
            foreach (XElement table in section.Elements("table"))
                Assert.All(table.Elements("row"), r => Assert.Equal((int)table.Attribute("cols"), r.Elements("col").Count()));

            // The folder does not exist, so the report cannot be opened, and the test expects exit
            // code 1.
            Assert.Equal(1, Program.Main(new[] { "/no/such/folder/report.xml" }));
        }

        [Fact]
        public void NetworkAdapters_OneRowPerAdapter()
        {
            XElement[] rows = Rows(Report(), "Network Adapters");

            // Both sides are sorted, so only the set of keys matters and the row order does not.
            Assert.Equal(new[] { Index("lo"), Index("tv0"), Index("tv1") }.OrderBy(k => k), rows.Select(r => (string)r.Attribute("key")).OrderBy(k => k));
            XElement row = rows.Single(r => (string)r.Attribute("key") == Index("tv0"));
            Assert.Equal(Index("tv0"), Col(row, "Adapter Index"));
            Assert.Equal("tv0", Col(row, "Product Name"));
            Assert.Equal("Ethernet", Col(row, "Adapter Type"));
            Assert.Equal("02:11:22:33:44:55", Col(row, "MAC Address"));
        }

        [Fact]
        public void NetworkAdapterConfiguration_OneRowPerAdapter()
        {
            XElement[] rows = Rows(Report(), "Network Adapter Configuration");

            Assert.Equal(3, rows.Length);
            XElement up = rows.Single(r => (string)r.Attribute("key") == Index("tv0"));
            Assert.Equal(Index("tv0"), Col(up, "Adapter Index"));
            Assert.Equal("tv0", Col(up, "Description"));
            Assert.Equal(Dns.GetHostName(), Col(up, "DNS Host Name"));
            Assert.Equal("True", Col(up, "IP Enabled"));
            // The column is still written when it has no value, and it reads back as an empty
            // string.
            Assert.Equal("", Col(up, "DHCP Enabled"));
            // tv1 is down, and the test expects its row to report False.
            Assert.Equal("False", Col(rows.Single(r => (string)r.Attribute("key") == Index("tv1")), "IP Enabled"));
        }

        [Fact]
        public void IPAddresses_FirstAddressOfEachAdapterWithOne()
        {
            XElement[] rows = Rows(Report(), "IP Addresses");

            // tv1 has no address and gets no row, while lo and tv0 get one row each.
            Assert.Equal(new[] { Index("lo"), Index("tv0") }.OrderBy(k => k), rows.Select(r => Col(r, "Adapter Index")).OrderBy(k => k));
            XElement row = rows.Single(r => Col(r, "Adapter Index") == Index("tv0"));
            // The address and dotted mask of the setup's /24 are expected as tv0's first entry.
            Assert.Equal("192.0.2.10", Col(row, "IP Address"));
            Assert.Equal("255.255.255.0", Col(row, "IP Subnet"));
            Assert.Equal("192.0.2.1", Col(row, "Default IP Gateway"));
        }

        [Fact]
        public void DnsServers_OneRowPerServerInSearchOrder()
        {
            XElement[] rows = Rows(Report(), "DNS Servers").Where(r => Col(r, "Adapter Index") == Index("tv0")).ToArray();

            // A key is the adapter index plus the zero-based position in the list, so index 5 with
            // two servers gives 5-0 and 5-1; comparing sequences also checks the order.
            Assert.Equal(new[] { Index("tv0") + "-0", Index("tv0") + "-1" }, rows.Select(r => (string)r.Attribute("key")));
            Assert.Equal(new[] { "192.0.2.53", "192.0.2.54" }, rows.Select(r => Col(r, "DNS Server")));
        }

        [Fact]
        public void DnsDomainSearchOrder_OneRowPerSuffixInSearchOrder()
        {
            XElement[] rows = Rows(Report(), "DNS Domain Search Order").Where(r => Col(r, "Adapter Index") == Index("tv0")).ToArray();

            Assert.Equal(new[] { Index("tv0") + "-0", Index("tv0") + "-1" }, rows.Select(r => (string)r.Attribute("key")));
            Assert.Equal(new[] { "example.com", "example.net" }, rows.Select(r => Col(r, "Domain")));
        }

        [Fact]
        public void Netstat_ListsTcpThenUdpEndpointsNamedByTheServicesFile()
        {
            // Port 0 lets the system choose a free port, which is read back below and written to
            // the services file.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            // Connecting and then accepting leaves one established connection next to the
            // listening socket.
            client.Connect(IPAddress.Loopback, Port(listener.LocalEndpoint));
            using TcpClient accepted = listener.AcceptTcpClient();
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int listen = Port(listener.LocalEndpoint), connect = Port(client.Client.LocalEndPoint), bound = Port(udp.Client.LocalEndPoint);
            // Must run before Report, because it replaces the file that names the ports.
            File.WriteAllText(ServicesPath, $"listen {listen}/tcp\nconnect {connect}/tcp\nbound {bound}/udp\n");

            XElement[] rows = Rows(Report(), "NETSTAT");
            // Stopped only after the report, so the listening socket exists while the report is
            // gathered.
            listener.Stop();

            // The state filter is needed because the accepted socket also has the listener's port
            // as its local port, which gives a second TCP row with this key.
            XElement listening = rows.Single(r => (string)r.Attribute("key") == listen + "/TCP" && Col(r, "State") == "LISTENING");
            Assert.Equal("127.0.0.1", Col(listening, "Local Address"));
            Assert.Equal("listen", Col(listening, "Local Service"));
            // A listening socket has no remote end, and the test expects port 0 for it.
            Assert.Equal("0", Col(listening, "Remote Port"));
            XElement established = rows.Single(r => (string)r.Attribute("key") == connect + "/TCP");
            Assert.Equal("ESTABLISHED", Col(established, "State"));
            Assert.Equal("connect", Col(established, "Local Service"));
            Assert.Equal(listen.ToString(), Col(established, "Remote Port"));
            Assert.Equal("listen", Col(established, "Remote Service"));
            XElement udpRow = rows.Single(r => (string)r.Attribute("key") == bound + "/UDP");
            Assert.Equal("bound", Col(udpRow, "Local Service"));
            // A UDP socket has no remote end, and the test expects an asterisk for it.
            Assert.Equal("*", Col(udpRow, "Remote Address"));
            // The last TCP row must come before the UDP row, which checks that the TCP endpoints
            // are listed first.
            Assert.True(Array.FindLastIndex(rows, r => Col(r, "Protocol") == "TCP") < Array.IndexOf(rows, udpRow));
        }

        [Fact]
        public void ServicesFile_SkipsCommentBlankAndMalformedLines_FirstLineForAPortWins_MissingFileNamesNone()
        {
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            string key = Port(udp.Client.LocalEndPoint) + "/UDP", port = Port(udp.Client.LocalEndPoint).ToString();
            // The comment line, the blank line and the line without a protocol must all be
            // skipped; the first valid line names the port even though it says tcp and the socket
            // is UDP, so second never wins.
            File.WriteAllText(ServicesPath, $"#comment {port}/udp\n\nmalformed {port}\nfirst {port}/tcp\nsecond {port}/udp\n");

            Assert.Equal("first", Col(Rows(Report(), "NETSTAT").Single(r => (string)r.Attribute("key") == key), "Local Service"));

            // With no file, no port gets a name, so every Local Service and Remote Service column
            // must be empty.
            File.Delete(ServicesPath);
            Assert.All(Rows(Report(), "NETSTAT"), r => Assert.Equal("", Col(r, "Local Service") + Col(r, "Remote Service")));
        }
    }
}
