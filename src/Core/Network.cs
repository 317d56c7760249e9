using System;
using System.Collections.Generic;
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

    /// <summary>Finds receipt printers on the network (TCP 9100, ESC/POS).</summary>
    public static class PosPrinterScan
    {
        /// <summary>The PC's own IPv4 addresses (address → adapter name), loopback left out.</summary>
        public static Dictionary<string, string> LocalNetworks(int max) => throw new NotImplementedException("lan");

        public static Task<LanScanResult> FindLanPrintersAsync(List<string> arpHosts, CancellationToken cancellationToken) => throw new NotImplementedException("lan");

        public static Task<LanFound> ProbeHostAsync(string host, CancellationToken cancellationToken) => throw new NotImplementedException("lan");

        public static Task<List<string>> OpenOnAsync(IEnumerable<string> hosts, int port, CancellationToken cancellationToken) => throw new NotImplementedException("lan");

        public static Task<JObject> ScanNetworkAsync(CancellationToken cancellationToken) => throw new NotImplementedException("lan");

        public static Task<PaperState?> ReadPaperStateAsync(string host) => throw new NotImplementedException("lan");
    }

    /// <summary>Moves an ESC/POS network printer onto the PC's network.</summary>
    public static class PosNetSet
    {
        public static bool IsPrivate(string address) => throw new NotImplementedException("lan");

        public static bool OnOwnSubnet(string address, List<string> ownAddresses) => throw new NotImplementedException("lan");

        /// <summary>The "a.b.c." prefix of an address.</summary>
        public static string SubnetOf(string address) => throw new NotImplementedException("lan");

        public static List<string> OldFixedHosts(List<string> usedHosts, List<string> ownAddresses) => throw new NotImplementedException("lan");

        public static IEnumerable<string> SubnetsToTry(List<string> ownAddresses) => throw new NotImplementedException("lan");

        public static string AliasNear(string host) => throw new NotImplementedException("lan");

        public static string AliasFor(string subnet) => throw new NotImplementedException("lan");

        public static string PickFreeAddress(string ownAddress, List<string> busy) => throw new NotImplementedException("lan");

        public static Task<bool> SendSetIpAsync(string oldAddress, string newAddress) => throw new NotImplementedException("lan");
    }

    /// <summary>A printer that answered IPP.</summary>
    public sealed class IppPrinter
    {
        public string Url { get; set; }
        public string MakeAndModel { get; set; }
    }

    public static class IppProbe
    {
        public static Task<IppPrinter> ProbeAsync(string address, CancellationToken cancellationToken) => throw new NotImplementedException("lan");
    }
}
