/*
 * Exercises the online driver catalogue through DriverCloud and the driver installs that follow
 * it. A lookup returns a CloudMatch per query id. A catalogue package can be installed only with a
 * grant from GrantAsync, while a maker's package is downloaded and checked against its size and
 * SHA-256 before install. Each test resets the StandIn machine, because installed drivers and
 * queues persist on it. Every install records one publisher note on the handlers, which the tests
 * read back.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    /// <summary>The driver catalogue and driver installs, through the catalogue stand-in and the Windows stand-in.</summary>
    public class DriverCatalogTests
    {
        private readonly CommandHandlers _handlers = new CommandHandlers(new PowerShellRunner());

        public DriverCatalogTests()
        {
            StandIn.FreshMachine();
        }

        /// <summary>
        /// Sends one USB query under the id "q" to the StandIn catalogue and returns the match
        /// stored under that same id.
        /// </summary>
        private static async Task<CloudMatch> LookupAsync(string name, params string[] hardwareIds)
        {
            return (await DriverCloud.LookupAsync(StandIn.Catalog, new[] { new CloudQuery("q", name, hardwareIds, "usb") }))["q"];
        }

        [Fact]
        public async Task UnreachableCatalogueIsTriedAgainThenReported()
        {
            // A port that was free a moment ago: nothing listens there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the system pick a free port. Stopping the listener right away
            // leaves a port that refuses connections.
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The callback receives the number of each attempt that follows a failure. The
            // expected list {2, 3} means three attempts in all before CATALOG_UNREACHABLE.
            var retries = new List<int>();
            var down = await Assert.ThrowsAsync<CommandException>(() => DriverCloud.LookupAsync("http://127.0.0.1:" + port + "/catalog",
                new[] { new CloudQuery("q", "POS-80", new string[0], "usb") }, CancellationToken.None, (attempt, why) => retries.Add(attempt)));
            Assert.Equal("CATALOG_UNREACHABLE", down.ErrorCode);
            Assert.Equal(new[] { 2, 3 }, retries);
            // A maker's site is no catalogue.
            var wrong = await Assert.ThrowsAsync<CommandException>(() => DriverCloud.LookupAsync(StandIn.Catalog.Replace("/catalog", "/vendor/xprinter"), new CloudQuery[0]));
            Assert.Equal("CATALOG_BAD_ANSWER", wrong.ErrorCode);
        }

        [Fact]
        public async Task CataloguePackageNeedsAGrantThenItsDriverIsInWindows()
        {
            CloudMatch match = await LookupAsync("TSC TTP-244 Pro", "USBPRINT\\TSCTTP-244_Pro8E2F");
            // Matched by name only: not certain, with the close models as choices.
            Assert.False(match.Certain);
            Assert.Contains("TSC TTP-247", match.Choices);
            // Installing with a grant the catalogue did not issue is refused before anything is
            // installed.
            var refused = await Assert.ThrowsAsync<CommandException>(() =>
                _handlers.InstallPrinterDriverFromServerAsync(match.DisplayName, match.PackageId, "no-grant", StandIn.Catalog, CancellationToken.None));
            Assert.Equal("GRANT_REFUSED", refused.ErrorCode);
            // A real grant is requested for this exact package id and passed to the install below.
            string grant = await DriverCloud.GrantAsync(StandIn.Catalog, match.PackageId, CancellationToken.None);
            // The package declares the model family's ID, not this device's: stored, no device matched (259).
            var stored = await Assert.ThrowsAsync<CommandException>(() =>
                _handlers.InstallPrinterDriverFromServerAsync(match.DisplayName, match.PackageId, grant, StandIn.Catalog, CancellationToken.None));
            Assert.Equal("DRIVER_INSTALL_FAILED", stored.ErrorCode);
            // The Windows exit code appears in the message in the Vietnamese form "(mã N)".
            Assert.Contains("(mã 259)", stored.Message);
            // Although the install call reported failure, the driver was stored, so a queue can
            // use it by name.
            Assert.False((bool)(await _handlers.AddPrinterAsync("Tem kho", "IP_192.168.1.70", "TSC TTP-244 Pro", "192.168.1.70"))["alreadyPresent"]);
            // Exactly one publisher note is recorded per driver installed, and it starts with the
            // driver name and the signer's subject.
            Assert.StartsWith("TSC TTP-244 Pro: CN=TSC", Assert.Single(_handlers.PublisherNotes));
            // The catalogue grants nothing for a package that it points to only as a direct
            // download.
            var site = await Assert.ThrowsAsync<CommandException>(() => DriverCloud.GrantAsync(StandIn.Catalog, "xprinter-xp80c", CancellationToken.None));
            Assert.Equal("GRANT_REFUSED", site.ErrorCode);
        }

        [Fact]
        public async Task MakersPackageIsCheckedThenInstalled()
        {
            CloudMatch match = await LookupAsync("Xprinter XP-80C", "USBPRINT\\XprinterXP-80C7A2B");
            Assert.True(match.Certain);
            CloudDownload download = match.Download;
            // Only the URL and the checksum vary between the three calls. The name, size and .inf
            // name come from the match.
            Task<Newtonsoft.Json.Linq.JObject> Install(string url, string sha256) => _handlers.InstallPrinterDriverFromPackageAsync(
                match.DisplayName, url, sha256, match.SizeBytes, CancellationToken.None, download.InfName);
            // A checksum that differs from the downloaded bytes' SHA-256 stops the install with
            // CHECKSUM_MISMATCH.
            Assert.Equal("CHECKSUM_MISMATCH", (await Assert.ThrowsAsync<CommandException>(() => Install(download.Url, new string('0', 64)))).ErrorCode);
            // A URL the server does not serve fails with DOWNLOAD_FAILED before any checksum is
            // taken.
            Assert.Equal("DOWNLOAD_FAILED", (await Assert.ThrowsAsync<CommandException>(() => Install(download.Url + ".old", download.Sha256))).ErrorCode);
            var installed = await Install(download.Url, download.Sha256);
            // Exit code 0 here, unlike the 259 above, means that Windows also matched the driver
            // to a present device.
            Assert.True((bool)installed["installed"]);
            Assert.Equal(0, (int)installed["exitCode"]);
            Assert.Equal("Xprinter XP-80C", (string)installed["driverName"]);
            Assert.Contains("O=Xprinter", Assert.Single(_handlers.PublisherNotes));
            // The device got its driver, so its USB port is there for the queue.
            Assert.False((bool)(await _handlers.AddPrinterAsync("Bill quầy 2", "USB005", "Xprinter XP-80C", null))["alreadyPresent"]);
        }
    }
}
