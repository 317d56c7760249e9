/*
 * Tests StandaloneSetup, which turns a printer survey (the "candidates" JSON of
 * DiscoverPrintersAsync) plus PlanInputs into a list of SetupProposal entries. Drivers are matched
 * from local .inf models, cloud matches, serial devices and installers, and each entry gets a
 * state and a preselection. Other tests cover LocalDriverScan reading .inf files, the
 * hidden-device list and LAN rows added to a survey. The last two tests run the whole path on the
 * StandIn machine, from survey to plan to an install through SetupWindow.
 */
using System.Collections.Generic;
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
    public class PlanRulesTests
    {
        /// <summary>
        /// Builds a survey in the same shape as DiscoverPrintersAsync's answer, so Plan sees what
        /// it would see at run time.
        /// </summary>
        private static JObject Survey(params JObject[] rows)
        {
            return new JObject { ["candidates"] = new JArray(rows) };
        }

        /// <summary>
        /// Builds a USB survey row. A null name or port is kept as is, to test rows from unnamed or
        /// unplugged devices.
        /// </summary>
        private static JObject Usb(string name, string port, params string[] ids)
        {
            return new JObject { ["source"] = "usb", ["name"] = name, ["port"] = port, ["hardwareIds"] = new JArray(ids) };
        }

        [Fact]
        public void DriversAreSureUncertainOrMissing()
        {
            // Sources for the inputs: one local model matched by hardware ID, two cloud matches
            // keyed by the surveyed name, and USB009 marked as already used by a queue.
            var inputs = new PlanInputs
            {
                Models = { new LocalModel { Name = "Xprinter XP-80C", InfPath = "x.inf", Source = "folder", HardwareIds = { "USBPRINT\\XprinterXP-80C7A2B" } } },
                Cloud = new Dictionary<string, CloudMatch>
                {
                    ["TSC TTP-244 Pro"] = new CloudMatch { DisplayName = "TSC TTP-244", Score = 0.7, Choices = { "TSC TTP-244 Pro" } },
                    ["POS-58"] = new CloudMatch { DisplayName = "Generic 58mm", GenericReceipt = 58, IsGeneric = true },
                },
                UsedPorts = { "USB009" },
            };
            // Six rows give five proposals, because one row yields none. The first is matched by
            // hardware ID even though its reported name differs from the model.
            var plan = StandaloneSetup.Plan(Survey(Usb("Máy lạ", "USB005", "USBPRINT\\XprinterXP-80C7A2B"), Usb("TSC TTP-244 Pro", "USB006"),
                Usb("POS-58", "USB008"), Usb(null, "USB007", "USBPRINT\\Printer5C3E"), Usb("HP", "USB009"), Usb("Đã rút", null)), inputs);
            Assert.Equal(5, plan.Count);
            Assert.Equal((SetupState.Ready, true, "folder", "x.inf"), (plan[0].State, plan[0].Preselected, plan[0].DriverSource, plan[0].InfPath));
            // A name-only cloud match with score 0.7 stays a Candidate and is not preselected, so
            // the user has to confirm it.
            Assert.Equal((SetupState.Candidate, false, "cloud"), (plan[1].State, plan[1].Preselected, plan[1].DriverSource));
            Assert.Equal(SetupState.Ready, plan[2].State);
            // An unnamed device with no driver match is shown under its port in brackets,
            // "[USB007]".
            Assert.Equal((SetupState.NeedsDriver, "[USB007]"), (plan[3].State, plan[3].PrinterName));
            Assert.True(StandaloneSetup.IsUnidentified(plan[3].PrinterName) && !plan[3].Unidentified);
            Assert.Equal(SetupState.NeedsPort, plan[4].State);
            // A printer that gave no name, matched by its hardware ID, is installed under the driver's name.
            Assert.Equal("Xprinter XP-80C", StandaloneSetup.Plan(Survey(Usb(null, "USB005", "USBPRINT\\XprinterXP-80C7A2B")), inputs).Single().PrinterName);
        }

        [Fact]
        public void ComPortsSerialCablesInstallersAndNetworkDevices()
        {
            // A driver model whose hardware ID matches the serial cable, and one vendor installer
            // found in a folder.
            var inputs = new PlanInputs
            {
                Models = { new LocalModel { Name = "USB-SERIAL CH340", InfPath = "ch340.inf", Source = "usb", HardwareIds = { "USB\\VID_1A86&PID_7523" } } },
                Serial = { new SerialDevice { Name = "USB2.0-Serial", HardwareIds = { "USB\\VID_1A86&PID_7523" } } },
                Installers = { new LocalInstaller { Path = Path.Combine("d", "Setup.exe"), Source = "folder" } },
            };
            var survey = Survey(new JObject { ["source"] = "com", ["port"] = "COM1", ["onboard"] = true },
                                new JObject { ["source"] = "com", ["port"] = "COM3", ["onboard"] = false });
            var used = new List<string> { "192.168.1.20" };
            int added = StandaloneSetup.AddLanPrinters(survey, new[]
            {
                new LanFound("192.168.001.077", null, false, "sweep", null, false),
                new LanFound("192.168.1.50", null, true, "sweep", null, false),
                new LanFound("192.168.1.20", "HP LaserJet", false, "sweep", null, false),
                new LanFound("192.168.1.77", null, false, "arp", null, false),
            }, used);
            Assert.Equal(2, added);
            var plan = StandaloneSetup.Plan(survey, inputs);
            var onboard = plan.Single(p => p.PortName == "COM1:");
            // An onboard COM port is offered but not preselected. An added port such as COM3 is
            // preselected.
            Assert.True(onboard.Onboard && !onboard.Preselected);
            Assert.True(plan.Single(p => p.PortName == "COM3:").Preselected);
            // The serial cable's hardware ID matches the local model, so its driver proposal is
            // Ready with that .inf.
            var cable = plan.Single(p => p.Kind == SetupKind.SerialDriver);
            Assert.Equal((SetupState.Ready, "ch340.inf"), (cable.State, cable.InfPath));
            // An installer proposal is named after its file, without the folder.
            Assert.Equal("Setup.exe", plan.Single(p => p.Kind == SetupKind.VendorInstaller).PrinterName);
            var unknown = plan.Single(p => p.Unidentified);
            Assert.Equal(("192.168.1.77", SetupState.NeedsDriver), (unknown.Address, unknown.State));
            // An unnamed device that answers ESC/POS is named as an 80 mm receipt printer, with
            // its address in brackets.
            Assert.Equal("Máy in hóa đơn 80mm (192.168.1.50)", plan.Single(p => p.Address == "192.168.1.50").PrinterName);
            // Only that ESC/POS device gives a cloud query, under a generic receipt-printer name.
            Assert.Equal(new[] { "ESC/POS receipt printer" }, StandaloneSetup.CloudQueries(survey).Select(q => q.Name));
        }

        [Fact]
        public void HiddenDevicesStayHidden()
        {
            string path = Path.GetTempFileName();
            try
            {
                var ignored = new IgnoredLanDevices(path);
                // The address is stored with leading zeros but still hides the .77 device, so
                // addresses are compared in normalized form.
                ignored.Add(new[] { "192.168.1.077" });
                var visible = ignored.Visible(new[] { new LanFound("192.168.1.77", null, false, "sweep", null, false), new LanFound("192.168.1.50", "XP-80C", true, "sweep", null, false) });
                Assert.Equal(new[] { "192.168.1.50" }, visible.Select(f => f.Address));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void LocalScanReadsModelsOfThisArchitecture()
        {
            // A unique folder under the temp path, so parallel or leftover runs do not mix files.
            string folder = Path.Combine(Path.GetTempPath(), "caimayin-inf-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "x64"));
            try
            {
                // The .inf decorates its models for amd64. Only that section is read, and the
                // 32-bit section is skipped. %Label% is resolved from [Strings], and the text
                // after ";" is dropped from the hardware ID.
                File.WriteAllText(Path.Combine(folder, "x64", "pos.inf"),
                    "[Manufacturer]\n%Maker% = Models, NTamd64\n\n[Models.NTamd64]\n\"POS-80C\" = Install, USBPRINT\\POS-80C1A2 ; receipt\n%Label% = Install, USBPRINT\\LABEL1\n\n[Models.NTx86]\n\"Old 32-bit\" = Install, USBPRINT\\OLD\n\n[Strings]\nMaker = \"Acme\"\nLabel = \"Acme Label 1\"\n");
                File.WriteAllText(Path.Combine(folder, "Setup.exe"), "");
                var scan = LocalDriverScan.Scan(folder, true);
                // The empty Setup.exe is not an .inf file, so it is counted as an installer
                // instead.
                Assert.Equal(1, scan.InfFiles);
                Assert.Equal(new[] { "POS-80C", "Acme Label 1" }, scan.Models.Select(m => m.Name));
                Assert.Equal(new[] { "USBPRINT\\POS-80C1A2" }, scan.Models[0].HardwareIds);
                Assert.Equal(("Acme", "folder"), (scan.Models[0].Vendor, scan.Models[0].Source));
                Assert.Single(scan.Installers);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public async Task ScanOfTheStandInPlansTheNewPrinters()
        {
            StandIn.FreshMachine();
            var handlers = new CommandHandlers(new PowerShellRunner());
            var survey = await handlers.DiscoverPrintersAsync();
            var printers = (await handlers.DetectPrintersAsync())["printers"];
            var health = await handlers.ReadPrinterHealthAsync(false);
            // The inputs are built from the handlers' own answers, as the setup window builds
            // them.
            var inputs = new PlanInputs
            {
                Serial = await handlers.ListSerialDevicesAsync(),
                HardwareIds = await handlers.ReadPrinterHardwareIdsAsync(),
                UsedPorts = printers.Select(p => (string)p["PortName"]).ToList(),
            };
            // As the window does: a USB port an installed printer was moved to brings no new printer.
            var moved = PrinterDoctor.MovedUsbTargets(InstalledPrinters.From(printers), health);
            var plan = StandaloneSetup.Plan(survey, inputs).Where(p => !moved.Contains(p.PortName)).ToList();
            // The COM1 proposal carries the port with a colon, and the serial driver proposal has
            // no port at all.
            Assert.Equal(new[] { "USB005", "USB006", "USB007", "COM1:", null }, plan.Select(p => p.PortName));
            Assert.Equal((SetupKind.SerialDriver, SetupState.NeedsDriver), (plan[4].Kind, plan[4].State));
            Assert.Equal(new[] { "Xprinter XP-80C", "TSC TTP-244 Pro", "[USB007]" }, plan.Take(3).Select(p => p.PrinterName));
            Assert.Equal(new[] { "USB002" }, moved);
        }

        [Fact]
        public async Task DiskDriverOfANetworkPrinterIsStoredThenItsQueueAdded()
        {
            string machine = StandIn.FreshMachine();
            // The driver disk's .inf for the network printer matches no present device: pnputil stores it with 259.
            var disk = LocalDriverScan.Scan(Path.Combine(StandIn.Root, "stubs", "drivers"), true);
            // A LAN row with a name, whose model is supplied only by the scanned driver folder.
            var lan = new JObject { ["source"] = "lan", ["address"] = "192.168.1.200", ["name"] = "XP-Q200" };
            SetupProposal proposal = StandaloneSetup.Plan(Survey(lan), new PlanInputs { Models = disk.Models }).Single();
            var window = new SetupWindow(preview: true);
            // Making the window gave this thread a WinForms context, whose awaits wait for a message loop no test runs.
            SynchronizationContext.SetSynchronizationContext(null);
            // DoAsync is private, so it is called by reflection. It returns a Task whose result
            // type is not public, so Result and Ok are also read by reflection.
            var install = (Task)typeof(SetupWindow).GetMethod("DoAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { proposal });
            await install;
            object outcome = install.GetType().GetProperty("Result").GetValue(install);
            Assert.True((bool)outcome.GetType().GetProperty("Ok").GetValue(outcome));
            // A new handlers object reads the machine's state fresh, showing that the queue exists
            // with the disk driver and an IP port for the address.
            var queue = (await new CommandHandlers(new PowerShellRunner()).DetectPrintersAsync())["printers"].Single(p => (string)p["Name"] == "XP-Q200");
            Assert.Equal(("XP-Q200", "IP_192.168.1.200"), ((string)queue["DriverName"], (string)queue["PortName"]));
            // The install ends with a test print, whose header line names the new queue.
            Assert.Contains(" · XP-Q200 · ", File.ReadAllText(Path.Combine(Path.GetDirectoryName(machine), "printed.txt")));
        }
    }
}
