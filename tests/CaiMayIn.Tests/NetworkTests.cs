/*
 * Checks the network rules of NetworkAddress and PosNetSet as pure functions, then runs a live LAN
 * sweep and an address change against printers on a test network. The LAN tests refuse to run
 * unless the machine's only address is the test PC's, so no sweep reaches a real network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    public class AddressRulesTests
    {
        [Fact]
        public void AddressesAndSubnets()
        {
            Assert.Equal("192.168.1.50", NetworkAddress.Normalize(" 192.168.001.050:9100 "));
            Assert.Null(NetworkAddress.Normalize("abc"));
            // An octet above 255 makes the whole address invalid, and Normalize returns null.
            Assert.Null(NetworkAddress.Normalize("192.168.1.300"));
            Assert.True(PosNetSet.IsPrivate("172.20.1.1") && !PosNetSet.IsPrivate("8.8.8.8"));
            var own = new List<string> { "192.168.1.10" };
            Assert.True(PosNetSet.OnOwnSubnet("192.168.1.99", own) && !PosNetSet.OnOwnSubnet("192.168.10.50", own));
            Assert.Equal("192.168.10.", PosNetSet.SubnetOf("192.168.10.50"));
            Assert.Equal(new[] { "192.168.10.50" }, PosNetSet.OldFixedHosts(new List<string> { "192.168.10.50", "192.168.1.40", "8.8.4.4" }, own));
            Assert.DoesNotContain("192.168.1.", PosNetSet.SubnetsToTry(own));
            Assert.Contains("192.168.123.", PosNetSet.SubnetsToTry(own));
            // Both pairs are traced: .50 gives .250, and .250, which is itself the first choice,
            // gives .249.
            Assert.Equal("192.168.10.250", PosNetSet.AliasNear("192.168.10.50"));
            Assert.Equal("192.168.10.249", PosNetSet.AliasNear("192.168.10.250"));
            // With .200 and .201 taken, the first free address in that range is .202.
            Assert.Equal("192.168.1.202", PosNetSet.PickFreeAddress("192.168.1.10", new List<string> { "192.168.1.200", "192.168.1.201" }));
        }
    }

    /// <summary>Against the printer stand-ins of the test network; only inside the caimayin-pc namespace.</summary>
    public class LanPrinterTests
    {
        public LanPrinterTests()
        {
            // A sweep must never reach this machine's real network: the only address must be the test network's PC.
            var own = PosPrinterScan.LocalNetworks(10).Keys.ToList();
            if (!own.SequenceEqual(new[] { "192.168.1.10" }))
                throw new InvalidOperationException("Not on the test network (addresses: " + string.Join(", ", own) + "): run ./test.sh.");
        }

        [Fact]
        public async Task SweepFindsThePrintersAndReportsTheDeviceThatIsNone()
        {
            // An empty list of extra hosts leaves the sweep to the machine's own /24.
            var result = await PosPrinterScan.FindLanPrintersAsync(new List<string>(), CancellationToken.None);
            Assert.Equal(new[] { "192.168.1.0/24" }, result.Networks);
            var receipt = result.Found.Single(f => f.Address == "192.168.1.50");
            Assert.True(receipt.EscPos);
            Assert.Equal("Xprinter XP-N160II", receipt.Name);
            Assert.Equal("HP LaserJet Pro M404dn", result.Found.Single(f => f.Address == "192.168.1.60").Name);
            var none = result.Found.Single(f => f.Address == "192.168.1.77");
            // A host that answers but gives no name and no ESC/POS reply is still reported, so the
            // user can see it.
            Assert.True(none.Name == null && !none.EscPos);
            Assert.DoesNotContain(result.Found, f => f.Address == "192.168.10.50");
            Assert.Equal(PaperState.Ok, await PosPrinterScan.ReadPaperStateAsync("192.168.1.50"));
            Assert.Null(await PosPrinterScan.ReadPaperStateAsync("192.168.1.77"));
        }

        [Fact]
        public async Task SetAddressMovesThePrinter()
        {
            // The printer takes a moment to come up at its new address, so it is polled up to 20
            // times every 250 ms, about five seconds.
            Assert.True(await PosNetSet.SendSetIpAsync("192.168.1.41", "192.168.1.45"));
            LanFound moved = null;
            for (int i = 0; i < 20 && moved == null; i++)
            {
                await Task.Delay(250);
                moved = await PosPrinterScan.ProbeHostAsync("192.168.1.45", CancellationToken.None);
            }
            Assert.Equal("POS-58", moved?.Name);
            Assert.Null(await PosPrinterScan.ProbeHostAsync("192.168.1.41", CancellationToken.None));
            // The printer is moved back so the next run finds it at .41 again.
            Assert.True(await PosNetSet.SendSetIpAsync("192.168.1.45", "192.168.1.41"));
        }
    }
}
