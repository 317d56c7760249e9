using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public static class NetworkAddress
    {
        /// <summary>
        /// A typed IPv4 address made canonical — spaces, leading zeros and a port dropped ("192.168.001.050:9100"
        /// gives "192.168.1.50"); null when it is none.
        /// </summary>
        public static string Normalize(string address)
        {
            var m = Regex.Match((address ?? string.Empty).Replace(" ", string.Empty), @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(:\d{1,5})?$");
            if (!m.Success) return null;
            var parts = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToList();
            return parts.All(p => p <= 255) ? string.Join(".", parts) : null;
        }
    }

    /// <summary>The PC's wired network adapter.</summary>
    public sealed class WiredAdapter
    {
        public int Index { get; set; }
        public string Name { get; set; }
        /// <summary>The adapter's own IPv4 address.</summary>
        public string Address { get; set; }
    }

    /// <summary>A device that answered on the printer port.</summary>
    public sealed class LanFound
    {
        public LanFound(string address, string name, bool escPos, string via, string hint, bool answersIpp)
        {
            Address = address;
            Name = name;
            EscPos = escPos;
            Via = via;
            Hint = hint;
            AnswersIpp = answersIpp;
        }

        public string Address { get; }
        /// <summary>The model name the device gave, or null.</summary>
        public string Name { get; }
        /// <summary>True when it answered an ESC/POS status query.</summary>
        public bool EscPos { get; }
        /// <summary>How it was found: "sweep", "arp", "typed", …</summary>
        public string Via { get; }
        public string Hint { get; }
        public bool AnswersIpp { get; }
    }

    public sealed class LanScanResult
    {
        public LanScanResult(List<LanFound> found, List<string> networks, int tried, List<string> arp)
        {
            Found = found;
            Networks = networks;
            Tried = tried;
            Arp = arp;
        }

        public List<LanFound> Found { get; }
        /// <summary>The networks swept, as "a.b.c.0/24".</summary>
        public List<string> Networks { get; }
        /// <summary>How many hosts were tried.</summary>
        public int Tried { get; }
        /// <summary>The hosts the ARP table added.</summary>
        public List<string> Arp { get; }
    }

    /// <summary>Finds receipt printers on the network: TCP 9100, then the ESC/POS status and identity queries.</summary>
    public static class PosPrinterScan
    {
        private const int RawPort = 9100;
        // DLE EOT n: real-time status (1 printer, 2 offline cause, 4 paper roll sensor); GS I 67: the model name.
        private static readonly byte[] AskStatus = { 0x10, 0x04, 0x01 };
        private static readonly byte[] AskModel = { 0x1D, 0x49, 0x43 };
        private static readonly byte[] AskCover = { 0x10, 0x04, 0x02 };
        private static readonly byte[] AskPaper = { 0x10, 0x04, 0x04 };

        /// <summary>The PC's own IPv4 addresses (address → adapter name), loopback and link-local left out.</summary>
        public static Dictionary<string, string> LocalNetworks(int max)
        {
            var own = new Dictionary<string, string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    string address = unicast.Address.ToString();
                    if (own.Count < max && !address.StartsWith("127.") && !address.StartsWith("169.254.")) own[address] = nic.Name;
                }
            return own;
        }

        /// <summary>
        /// Every host of the PC's /24 networks and of the ARP table on port 9100 (many at once, a short wait each),
        /// then each host that answered probed.
        /// </summary>
        public static async Task<LanScanResult> FindLanPrintersAsync(List<string> arpHosts, CancellationToken cancellationToken)
        {
            var own = LocalNetworks(3).Keys.ToList();
            var networks = own.Select(a => PosNetSet.SubnetOf(a) + "0/24").Distinct().ToList();
            var hosts = own.SelectMany(a => Enumerable.Range(1, 254).Select(h => PosNetSet.SubnetOf(a) + h))
                           .Concat(arpHosts ?? new List<string>()).Distinct().Where(h => !own.Contains(h)).ToList();
            var found = new List<LanFound>();
            foreach (string host in await OpenOnAsync(hosts, RawPort, cancellationToken).ConfigureAwait(false))
            {
                LanFound probed = await ProbeHostAsync(host, cancellationToken).ConfigureAwait(false);
                // A device that gives no ESC/POS name may be an office printer that tells its model over IPP.
                IppPrinter ipp = probed?.Name == null ? await IppProbe.ProbeAsync(host, cancellationToken).ConfigureAwait(false) : null;
                found.Add(ipp?.MakeAndModel != null ? new LanFound(host, ipp.MakeAndModel, false, "sweep", ipp.Url, true)
                          : probed ?? new LanFound(host, null, false, "sweep", null, false));
            }
            return new LanScanResult(found, networks, hosts.Count, (arpHosts ?? new List<string>()).Where(h => !own.Contains(h)).ToList());
        }

        /// <summary>
        /// Asks the device on 9100 for its status and model: <c>EscPos</c> when it answers the status query, its model
        /// name when it gives one; a device that only takes the connection gives neither. Null when nothing answers.
        /// </summary>
        public static async Task<LanFound> ProbeHostAsync(string host, CancellationToken cancellationToken)
        {
            using (var client = await ConnectAsync(host, RawPort, 1500).ConfigureAwait(false))
            {
                if (client == null) return null;
                var stream = client.GetStream();
                byte[] status = await AskAsync(stream, AskStatus, 800).ConfigureAwait(false);
                // A status byte has bits 1 and 4 set and bits 0 and 7 clear.
                bool escPos = status.Length > 0 && (status[0] & 0x93) == 0x12;
                byte[] model = escPos ? await AskAsync(stream, AskModel, 800).ConfigureAwait(false) : new byte[0];
                // The model comes back as "_" + name + NUL.
                string name = model.Length > 1 && model[0] == (byte)'_' ? Encoding.ASCII.GetString(model, 1, model.Length - 1).TrimEnd('\0').Trim() : null;
                return new LanFound(host, string.IsNullOrEmpty(name) ? null : name, escPos, "probe", null, false);
            }
        }

        /// <summary>The hosts where a TCP connection to <paramref name="port"/> opens, 64 tried at once.</summary>
        public static async Task<List<string>> OpenOnAsync(IEnumerable<string> hosts, int port, CancellationToken cancellationToken)
        {
            var open = new List<string>();
            foreach (var batch in hosts.Select((h, i) => (h, i)).GroupBy(x => x.i / 64, x => x.h))
            {
                if (cancellationToken.IsCancellationRequested) break;
                var tries = batch.Select(async h => (Host: h, Up: await CommandHandlers.CanConnectAsync(h, port, 400).ConfigureAwait(false))).ToList();
                open.AddRange((await Task.WhenAll(tries).ConfigureAwait(false)).Where(t => t.Up).Select(t => t.Host));
            }
            return open;
        }

        /// <summary>The printers of the network for the doctor and the tray: <c>{"printers":[{address,name}]}</c>.</summary>
        public static async Task<JObject> ScanNetworkAsync(CancellationToken cancellationToken)
        {
            var result = await FindLanPrintersAsync(new List<string>(), cancellationToken).ConfigureAwait(false);
            return new JObject
            {
                ["printers"] = new JArray(result.Found.Where(f => f.EscPos || f.Name != null)
                                                .Select(f => new JObject { ["address"] = f.Address, ["name"] = f.Name }))
            };
        }

        /// <summary>The paper sensor and cover of an ESC/POS network printer; null when it does not answer.</summary>
        public static async Task<PaperState?> ReadPaperStateAsync(string host)
        {
            using (var client = await ConnectAsync(host, RawPort, 1500).ConfigureAwait(false))
            {
                if (client == null) return null;
                var stream = client.GetStream();
                byte[] cover = await AskAsync(stream, AskCover, 800).ConfigureAwait(false);
                byte[] paper = await AskAsync(stream, AskPaper, 800).ConfigureAwait(false);
                if (cover.Length == 0 || paper.Length == 0) return null;
                if ((cover[0] & 0x04) != 0) return PaperState.CoverOpen;
                if ((paper[0] & 0x60) != 0) return PaperState.Out;
                return (paper[0] & 0x0C) != 0 ? PaperState.NearEnd : PaperState.Ok;
            }
        }

        internal static async Task<TcpClient> ConnectAsync(string host, int port, int timeoutMs)
        {
            var client = new TcpClient();
            try
            {
                Task connect = client.ConnectAsync(host, port);
                if (await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false) == connect && !connect.IsFaulted) return client;
            }
            catch (Exception) { }
            client.Dispose();
            return null;
        }

        /// <summary>Sends a query and reads what comes back within the time (nothing when no answer).</summary>
        private static async Task<byte[]> AskAsync(NetworkStream stream, byte[] query, int timeoutMs)
        {
            try
            {
                await stream.WriteAsync(query, 0, query.Length).ConfigureAwait(false);
                var buffer = new byte[256];
                Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length);
                if (await Task.WhenAny(read, Task.Delay(timeoutMs)).ConfigureAwait(false) != read) return new byte[0];
                return buffer.Take(await read.ConfigureAwait(false)).ToArray();
            }
            catch (Exception) { return new byte[0]; }
        }
    }

    /// <summary>Moves an ESC/POS network printer from another subnet onto the PC's network.</summary>
    public static class PosNetSet
    {
        // The subnets such printers ship on from the factory.
        private static readonly string[] FactorySubnets = { "192.168.123.", "192.168.192.", "192.168.1.", "192.168.0.", "10.0.0." };
        // The set-address command these printers take on 9100: ESC GS 'I' 'P' and the four bytes of the new address.
        private static readonly byte[] SetIp = { 0x1B, 0x1D, 0x49, 0x50 };

        public static bool IsPrivate(string address)
        {
            var p = Octets(address);
            return p != null && (p[0] == 10 || (p[0] == 172 && p[1] >= 16 && p[1] <= 31) || (p[0] == 192 && p[1] == 168));
        }

        public static bool OnOwnSubnet(string address, List<string> ownAddresses)
        {
            return ownAddresses.Any(own => own != null && SubnetOf(own) == SubnetOf(address));
        }

        /// <summary>The "a.b.c." prefix of an address.</summary>
        public static string SubnetOf(string address)
        {
            string a = NetworkAddress.Normalize(address) ?? address ?? string.Empty;
            return a.Substring(0, a.LastIndexOf('.') + 1);
        }

        /// <summary>The private addresses queues print to that lie outside the PC's networks: printers left on an old fixed address.</summary>
        public static List<string> OldFixedHosts(List<string> usedHosts, List<string> ownAddresses)
        {
            return usedHosts.Select(h => NetworkAddress.Normalize(h)).Where(h => h != null && IsPrivate(h) && !OnOwnSubnet(h, ownAddresses))
                            .Distinct().ToList();
        }

        /// <summary>The factory subnets to look on, the PC's own left out.</summary>
        public static IEnumerable<string> SubnetsToTry(List<string> ownAddresses)
        {
            return FactorySubnets.Where(s => !ownAddresses.Any(o => o != null && SubnetOf(o) == s));
        }

        /// <summary>A temporary address on the subnet of <paramref name="host"/>, not the host itself.</summary>
        public static string AliasNear(string host)
        {
            return SubnetOf(host) + (host.EndsWith(".250") ? 249 : 250);
        }

        public static string AliasFor(string subnet)
        {
            return subnet + 250;
        }

        /// <summary>A free address on the PC's subnet, from .200 up, not busy and not the PC's own; null when none.</summary>
        public static string PickFreeAddress(string ownAddress, List<string> busy)
        {
            string subnet = SubnetOf(ownAddress);
            return Enumerable.Range(200, 50).Concat(Enumerable.Range(100, 100)).Select(h => subnet + h)
                             .FirstOrDefault(a => a != ownAddress && !busy.Contains(a));
        }

        /// <summary>Tells the printer at <paramref name="oldAddress"/> to move to <paramref name="newAddress"/>; true when the command was sent.</summary>
        public static async Task<bool> SendSetIpAsync(string oldAddress, string newAddress)
        {
            var target = Octets(newAddress);
            if (target == null) return false;
            using (var client = await PosPrinterScan.ConnectAsync(oldAddress, 9100, 3000).ConfigureAwait(false))
            {
                if (client == null) return false;
                byte[] command = SetIp.Concat(target.Select(o => (byte)o)).ToArray();
                await client.GetStream().WriteAsync(command, 0, command.Length).ConfigureAwait(false);
                return true;
            }
        }

        private static int[] Octets(string address)
        {
            return NetworkAddress.Normalize(address)?.Split('.').Select(int.Parse).ToArray();
        }
    }

    /// <summary>A printer that answered IPP.</summary>
    public sealed class IppPrinter
    {
        public string Url { get; set; }
        public string MakeAndModel { get; set; }
    }

    /// <summary>Asks a network printer for its IPP identity (Get-Printer-Attributes over HTTP on port 631).</summary>
    public static class IppProbe
    {
        /// <summary>The printer's IPP address and make-and-model; null when it does not answer IPP.</summary>
        public static async Task<IppPrinter> ProbeAsync(string address, CancellationToken cancellationToken)
        {
            string url = "http://" + address + ":631/ipp/print";
            var body = new MemoryStream();
            // IPP/2.0, Get-Printer-Attributes (0x000B), request 1, then the operation attributes.
            body.Write(new byte[] { 2, 0, 0, 0x0B, 0, 0, 0, 1, 0x01 }, 0, 9);
            Attribute(body, 0x47, "attributes-charset", "utf-8");
            Attribute(body, 0x48, "attributes-natural-language", "en");
            Attribute(body, 0x45, "printer-uri", "ipp://" + address + ":631/ipp/print");
            Attribute(body, 0x44, "requested-attributes", "printer-make-and-model");
            Attribute(body, 0x44, string.Empty, "printer-uri-supported");
            body.WriteByte(0x03);
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                using (var content = new ByteArrayContent(body.ToArray()))
                {
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/ipp");
                    using (var response = await http.PostAsync(url, content, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        var values = Attributes(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                        values.TryGetValue("printer-make-and-model", out string model);
                        return new IppPrinter { Url = url, MakeAndModel = model };
                    }
                }
            }
            catch (Exception) { return null; }
        }

        private static void Attribute(Stream body, byte tag, string name, string value)
        {
            byte[] n = Encoding.UTF8.GetBytes(name), v = Encoding.UTF8.GetBytes(value);
            body.WriteByte(tag);
            body.Write(new[] { (byte)(n.Length >> 8), (byte)n.Length }, 0, 2);
            body.Write(n, 0, n.Length);
            body.Write(new[] { (byte)(v.Length >> 8), (byte)v.Length }, 0, 2);
            body.Write(v, 0, v.Length);
        }

        /// <summary>The first value of each attribute in an IPP answer.</summary>
        private static Dictionary<string, string> Attributes(byte[] data)
        {
            var values = new Dictionary<string, string>();
            string name = null;
            int at = 8;
            while (at < data.Length && data[at] != 0x03)
            {
                byte tag = data[at++];
                if (tag < 0x10) continue;
                int length = (data[at] << 8) | data[at + 1];
                string key = Encoding.UTF8.GetString(data, at + 2, length);
                at += 2 + length;
                int size = (data[at] << 8) | data[at + 1];
                if (key.Length > 0) name = key;
                if (name != null && !values.ContainsKey(name)) values[name] = Encoding.UTF8.GetString(data, at + 2, size);
                at += 2 + size;
            }
            return values;
        }
    }
}
