/*
 * Checks the update path end to end. Decide turns a current version and a manifest into UpToDate,
 * Optional, Required or Skip. A real check against a local feed downloads the installer and
 * verifies it. The replace step copies a downloaded build over its target. The telemetry queue
 * caps itself at two hundred events and empties only after a send succeeds. The network tests need
 * CAIMAYIN_UPDATES and CAIMAYIN_TELEMETRY set, change shared files or static state, and restore
 * them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DriverSetup.App;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void DecisionRules()
        {
            // A feed version older than 1.2.0 means UpToDate.
            Assert.Equal(UpdateAction.UpToDate, UpdateClient.Decide("1.2.0", JObject.Parse("{\"version\":\"1.1.9\"}")).Action);
            // Equal versions also stay UpToDate, and HasDownload is false even though a url is
            // present.
            var same = UpdateClient.Decide("1.2.0", JObject.Parse("{\"version\":\"1.2.0\",\"url\":\"x\"}"));
            Assert.Equal((UpdateAction.UpToDate, false), (same.Action, same.HasDownload));
            // A newer version with a url gives Optional, and the size comes from sizeBytes.
            var optional = UpdateClient.Decide("1.2.0", JObject.Parse("{\"version\":\"1.3.0\",\"url\":\"x\",\"sizeBytes\":5}"));
            Assert.Equal((UpdateAction.Optional, true, 5L), (optional.Action, optional.HasDownload, optional.SizeBytes));
            // Required comes either from an explicit required flag or from a minimum above the
            // current version (1.2.5 > 1.2.0).
            Assert.Equal(UpdateAction.Required, UpdateClient.Decide("1.2.0", JObject.Parse("{\"version\":\"1.3.0\",\"required\":true}")).Action);
            Assert.Equal(UpdateAction.Required, UpdateClient.Decide("1.2.0", JObject.Parse("{\"version\":\"1.3.0\",\"minimum\":\"1.2.5\"}")).Action);
            // Both offer:false and a manifest with no version at all yield Skip.
            Assert.Equal(UpdateAction.Skip, UpdateClient.Decide("1.2.0", JObject.Parse("{\"version\":\"1.3.0\",\"offer\":false}")).Action);
            Assert.Equal(UpdateAction.Skip, UpdateClient.Decide("1.2.0", JObject.Parse("{\"notes\":\"no version\"}")).Action);
        }

        [Fact]
        public async Task DownloadIsCheckedAgainstTheFeed()
        {
            // Throws when the feed variable is missing, so the test fails instead of passing
            // without a feed.
            string feed = Environment.GetEnvironmentVariable("CAIMAYIN_UPDATES") ?? throw new InvalidOperationException("run ./test.sh");
            string edited = Path.Combine(StandIn.Root, "run", "update.json");
            try
            {
                // Rewrites the feed's manifest with a newer version and no sha256, so the check
                // should download the installer and report Optional.
                File.WriteAllText(edited, "{\"version\":\"9.0.0\",\"notes\":\"mới\"}");
                using (var client = new UpdateClient(20000))
                {
                    var good = await client.CheckAsync("1.0.0", true, CancellationToken.None, feed, "test-");
                    Assert.Equal(UpdateAction.Optional, good.Decision.Action);
                    // The saved installer's length must equal the size the decision reports.
                    Assert.Equal(good.Decision.SizeBytes, new FileInfo(good.InstallerPath).Length);
                    File.Delete(good.InstallerPath);
                    // A sha256 the download cannot match must leave no installer path and set
                    // Failure.
                    File.WriteAllText(edited, "{\"version\":\"9.0.0\",\"sha256\":\"00\"}");
                    var bad = await client.CheckAsync("1.0.0", true, CancellationToken.None, feed, "test-");
                    Assert.Null(bad.InstallerPath);
                    Assert.NotNull(bad.Failure);
                    // An address where nothing answers turns into Skip rather than an exception.
                    var down = await client.CheckAsync("1.0.0", false, CancellationToken.None, "http://127.0.0.1:9/manifest.json");
                    Assert.Equal(UpdateAction.Skip, down.Decision.Action);
                }
            }
            finally { File.Delete(edited); }
        }
    }

    public class ReplaceTests
    {
        [Fact]
        public void DownloadedBuildAloneReplacesItsTarget()
        {
            // A unique temp folder keeps repeated runs apart; finally deletes it with everything
            // in it.
            string folder = Path.Combine(Path.GetTempPath(), "caimayin-replace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The downloaded build sits alone in the temp folder, without the libraries beside the program.
                string program = typeof(SelfUpdate).Assembly.Location;
                string installer = Path.Combine(folder, "PrileZa-Setup-1.0.1.exe"), target = Path.Combine(folder, "CaiMayIn.exe");
                // The test assembly itself is copied in to act as the downloaded installer.
                File.Copy(program, installer);
                File.WriteAllText(target, "old build");
                // Starts the copy with ReplaceArg, the number 999999, the quoted target path and
                // the version; the quotes keep a temp path that contains spaces as one argument.
                var start = new ProcessStartInfo(installer, SelfUpdate.ReplaceArg + " 999999 \"" + target + "\" 1.0.1")
                {
                    // The target it starts has no libraries beside it either and ends at once, saying so on this pipe.
                    UseShellExecute = false, RedirectStandardError = true
                };
                // Waits up to sixty seconds for the side process; afterwards the target must hold
                // exactly the program's bytes instead of "old build".
                using (Process side = Process.Start(start)) Assert.True(side.WaitForExit(60000));
                Assert.Equal(File.ReadAllBytes(program), File.ReadAllBytes(target));
            }
            finally { Directory.Delete(folder, true); }
        }
    }

    public class TelemetryQueueTests
    {
        private static List<JObject> Pending()
        {
            // Reads the private static Pending list by reflection; the test clears it before and
            // after because every test shares it.
            return (List<JObject>)typeof(Telemetry).GetField("Pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public async Task KeptWhenTheSendFailsSentWhenItWorksNewestTwoHundredKept()
        {
            string sink = Environment.GetEnvironmentVariable("CAIMAYIN_TELEMETRY") ?? throw new InvalidOperationException("run ./test.sh");
            string before = Telemetry.Endpoint;
            Pending().Clear();
            try
            {
                // Recording 205 events keeps only the newest 200, so the first one left is n = 5
                // (0 to 4 dropped).
                for (int i = 0; i < 205; i++) Telemetry.Record("test", new JObject { ["n"] = i });
                Assert.Equal(200, Pending().Count);
                Assert.Equal(5, (int)Pending()[0]["data"]["n"]);
                // A flush that fails against this endpoint must keep all 200 events queued.
                Telemetry.Endpoint = "http://127.0.0.1:9/events";
                await Telemetry.FlushAsync(2000);
                Assert.Equal(200, Pending().Count);
                Telemetry.Endpoint = sink;
                // Against the sink the queue empties, and the last event, n = 204, shows up in
                // telemetry.jsonl.
                await Telemetry.FlushAsync(10000);
                Assert.Empty(Pending());
                string kept = File.ReadAllText(Path.Combine(StandIn.Root, "run", "telemetry.jsonl"));
                Assert.Contains("\"n\":204", kept);
            }
            finally
            {
                // Restores the endpoint and clears the queue so other tests see the static state
                // as it was.
                Telemetry.Endpoint = before;
                Pending().Clear();
            }
        }
    }
}
