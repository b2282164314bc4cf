/*
 * Finds eSCL scanners on the local network with mDNS. Browse sends a PTR query for both scan
 * service types out of every active IPv4 interface, collects raw replies until the timeout, and
 * then decodes them. Parse fills two shared dictionaries: services keyed by instance name, and
 * hosts mapping A-record names to IPv4 text. One device's records can therefore arrive spread over
 * several packets and interfaces. Afterwards each service's SRV host is looked up in hosts, and
 * only services with an address and a nonzero port are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace VelmeRio.Core.Escl {
    /// <summary>
    /// Minimal, dependency-free mDNS/DNS-SD browser for the two eSCL service types. Sends one
    /// multicast query per local IPv4 interface and parses PTR/SRV/TXT/A answers – including
    /// name-compression pointers, which printers use heavily.
    /// </summary>
    public class MdnsService {
        public string Instance;      // e.g. "Canon TR8550 series"
        public string ServiceType;   // "_uscan._tcp" or "_uscans._tcp"
        public string Host;          // SRV target
        public string Ip;            // resolved A
        public int Port;
        public Dictionary<string, string> Txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Url {
            get {
                string rs;
                Txt.TryGetValue("rs", out rs);
                rs = string.IsNullOrEmpty(rs) ? "eSCL" : rs.Trim('/');
                return (Tls ? "https" : "http") + "://" + Ip + ":" + Port + "/" + rs;
            }
        }
        public bool Tls { get { return ServiceType != null && ServiceType.StartsWith("_uscans", StringComparison.OrdinalIgnoreCase); } }
    }

    public static class Mdns {
        static readonly string[] Types = { "_uscan._tcp.local", "_uscans._tcp.local" };

        /// <summary>
        /// Browse for eSCL devices advertised as _uscan._tcp (plain HTTP) or _uscans._tcp (HTTPS).
        /// </summary>
        public static List<MdnsService> Browse(int timeoutMs) {
            var responses = new List<Tuple<byte[], IPAddress>>();
            var socks = new List<UdpClient>();
            byte[] query = BuildQuery(Types);
            var group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
            foreach (var ip in LocalIPv4()) {
                UdpClient s = null;
                try {
                    // Bound to the interface address on an ephemeral port; the unicast-response
                    // bit in the query asks responders to answer this socket directly.
                    s = new UdpClient(new IPEndPoint(ip, 0));
                    s.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ip.GetAddressBytes());
                    s.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                    s.Send(query, query.Length, group);
                    socks.Add(s);
                    Log.D("mdns", "query sent from " + ip + ":" + ((IPEndPoint)s.Client.LocalEndPoint).Port);
                } catch (Exception ex) { if (s != null) s.Close(); Log.D("mdns", "interface " + ip + ": " + ex.Message); }
            }
            // The re-send point lies half the timeout before the end, so with timeoutMs 3000 the
            // query goes out again about 1500 ms in.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs), resend = end.AddMilliseconds(-timeoutMs / 2);
            bool resent = false;
            while (DateTime.UtcNow < end && socks.Count > 0) {
                if (!resent && DateTime.UtcNow > resend) { // mDNS re-question half-way through
                    resent = true;
                    foreach (var s in socks) { try { s.Send(query, query.Length, group); } catch { } }
                }
                var readList = socks.Select(s => s.Client).ToList();
                // Waits up to 100000 microseconds (100 ms) and removes every socket with nothing
                // to read from readList, so the loop keeps rechecking the clock.
                Socket.Select(readList, null, null, 100000);
                foreach (var sock in readList) {
                    var s = socks.First(x => x.Client == sock);
                    try {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] d = s.Receive(ref from);
                        responses.Add(Tuple.Create(d, from.Address));
                    } catch { }
                }
            }
            foreach (var s in socks) s.Close();
            Log.D("mdns", responses.Count + " response packet(s)");

            var services = new Dictionary<string, MdnsService>(StringComparer.OrdinalIgnoreCase);
            var hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // hostname → ip
            foreach (var r in responses) {
                try { Parse(r.Item1, r.Item2, services, hosts); } catch (Exception ex) { Log.D("mdns", "parse error from " + r.Item2 + ": " + ex.Message); }
            }
            foreach (var s in services.Values) {
                string ip;
                // A matching A record replaces the packet source address that Get stored, so the
                // address advertised for the host is used.
                if (s.Host != null && hosts.TryGetValue(s.Host, out ip)) s.Ip = ip;
                Log.D("mdns", string.Format("service '{0}' {1} host={2} ip={3} port={4} txt={5}",
                    s.Instance, s.ServiceType, s.Host, s.Ip, s.Port, string.Join(";", s.Txt.Select(kv => kv.Key + "=" + kv.Value))));
            }
            // Services that never received an SRV record keep Port 0 and are dropped here.
            return services.Values.Where(s => s.Ip != null && s.Port > 0).ToList();
        }

        static IEnumerable<IPAddress> LocalIPv4() {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork) yield return ua.Address;
            }
        }

        static byte[] BuildQuery(string[] names) {
            // A 12-byte DNS header whose ID, flags and counts are all zero except QDCOUNT, which
            // is the number of names: 2 for Types.
            var b = new List<byte> { 0, 0, 0, 0, 0, (byte)names.Length, 0, 0, 0, 0, 0, 0 };
            foreach (var name in names) {
                // Each dot-separated label becomes a length byte followed by its UTF-8 bytes, so
                // _uscan._tcp.local is written as 6 _uscan 4 _tcp 5 local and a final 0.
                foreach (var label in name.Split('.')) { var lb = Encoding.UTF8.GetBytes(label); b.Add((byte)lb.Length); b.AddRange(lb); }
                b.Add(0); b.AddRange(new byte[] { 0, 12, 0x80, 0x01 }); // QTYPE=PTR, QCLASS=IN with unicast-response bit
            }
            return b.ToArray();
        }

        static void Parse(byte[] d, IPAddress from, Dictionary<string, MdnsService> services, Dictionary<string, string> hosts) {
            // Header counts are big-endian 16-bit values at offsets 4 to 11; answer, authority and
            // additional records are all handled alike.
            int qd = (d[4] << 8) | d[5], an = (d[6] << 8) | d[7], ns = (d[8] << 8) | d[9], ar = (d[10] << 8) | d[11];
            int p = 12;
            // Questions are skipped: first the name, then 2 bytes of type and 2 of class.
            for (int i = 0; i < qd; i++) { ReadName(d, ref p); p += 4; }
            int total = an + ns + ar;
            for (int r = 0; r < total && p < d.Length; r++) {
                string name = ReadName(d, ref p);
                int type = (d[p] << 8) | d[p + 1];
                // After the owner name come type (2), class (2), TTL (4) and RDLENGTH (2), so
                // RDLENGTH sits at p+8 and the data starts at p+10.
                int rdlen = (d[p + 8] << 8) | d[p + 9];
                p += 10;
                int rdata = p;
                // p moves past the data before the switch, so unknown record types are skipped and
                // each case reads from rdata.
                p += rdlen;
                switch (type) {
                    case 12: { // PTR: owner is the service type, data is the instance name
                        int q = rdata; string instance = ReadName(d, ref q);
                        string svc = Types.FirstOrDefault(t => name.Equals(t, StringComparison.OrdinalIgnoreCase));
                        // Only the part before ._tcp is kept, so _uscans._tcp.local becomes
                        // _uscans, the prefix that Tls checks.
                        if (svc != null) Get(services, instance, from).ServiceType = svc.Substring(0, svc.IndexOf("._tcp", StringComparison.Ordinal));
                        break;
                    }
                    case 33: { // SRV
                        var s = Get(services, name, from);
                        // SRV data is priority (2), weight (2), port (2) and then the target name,
                        // hence the port at rdata+4 and the host at rdata+6.
                        s.Port = (d[rdata + 4] << 8) | d[rdata + 5];
                        int q = rdata + 6; s.Host = ReadName(d, ref q);
                        // When no PTR has set the type yet, it is taken from the suffix of the SRV
                        // owner name.
                        if (s.ServiceType == null) s.ServiceType = Types.Where(t => name.EndsWith(t, StringComparison.OrdinalIgnoreCase))
                            .Select(t => t.Substring(0, t.IndexOf("._tcp", StringComparison.Ordinal))).FirstOrDefault();
                        break;
                    }
                    case 16: { // TXT
                        var s = Get(services, name, from);
                        int q = rdata;
                        while (q < rdata + rdlen) {
                            // TXT data is a run of length-prefixed strings. Strings with no = or
                            // with an empty key are dropped, and a repeated key overwrites the
                            // earlier value.
                            int len = d[q++];
                            string kv = Encoding.UTF8.GetString(d, q, len); q += len;
                            int eq = kv.IndexOf('=');
                            if (eq > 0) s.Txt[kv.Substring(0, eq)] = kv.Substring(eq + 1);
                        }
                        break;
                    }
                    case 1: // A
                        // Only 4-byte A records are kept, keyed by owner name as dotted IPv4 text;
                        // a later record for the same name overwrites an earlier one.
                        if (rdlen == 4) hosts[name] = new IPAddress(new byte[] { d[rdata], d[rdata + 1], d[rdata + 2], d[rdata + 3] }).ToString();
                        break;
                }
            }
        }

        static MdnsService Get(Dictionary<string, MdnsService> services, string instance, IPAddress from) {
            MdnsService s;
            // A new entry starts with the packet source address as its Ip, which Browse may later
            // replace from an A record.
            if (!services.TryGetValue(instance, out s)) { s = new MdnsService { Instance = instance, Ip = from.ToString() }; services[instance] = s; }
            return s;
        }

        static string ReadName(byte[] d, ref int p) {
            var parts = new List<string>();
            int pos = p; bool jumped = false; int guard = 0;
            while (true) {
                // Caps the loop at 128 labels or jumps, so a pointer cycle in a malformed packet
                // ends instead of spinning forever.
                if (guard++ >= 128) break;
                int len = d[pos];
                if (len == 0) { pos++; break; }
                // A length byte with the top two bits set is a pointer whose low 14 bits give an
                // offset; bytes C0 0C point to offset 12, just past the header.
                if ((len & 0xC0) == 0xC0) { // compression pointer
                    int target = ((len & 0x3F) << 8) | d[pos + 1];
                    // Only the first jump decides where the caller resumes: two bytes past that
                    // pointer, not past the data it points to.
                    if (!jumped) p = pos + 2;
                    jumped = true;
                    pos = target;
                    continue;
                }
                parts.Add(Encoding.UTF8.GetString(d, pos + 1, len));
                pos += len + 1;
            }
            if (!jumped) p = pos;
            return string.Join(".", parts);
        }
    }
}
