/*
 * Tests the printer health logic. PrinterDoctor turns an InstalledPrinter and a HealthFacts
 * snapshot into findings with a code and an optional target. PrinterWatch turns those findings
 * into notices that a WatchState can mark as seen or put off until later. The helpers here give
 * each queue's port a host and write findings as "code>target" strings, so each case reads as one
 * list. The last test runs FixHelper after StandIn.FreshMachine and reads the queue back through
 * CommandHandlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DriverSetup.App;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    public class DoctorTests
    {
        private static InstalledPrinter Printer(string name, string port, string driver = "POS-80 Printer")
        {
            // Builds a printer whose main and only queue share its name; the driver defaults when
            // none is given.
            return new InstalledPrinter { Name = name, MainQueue = name, Queues = { name }, Port = port, Driver = driver };
        }

        private static HealthFacts Facts(params HealthQueue[] queues)
        {
            var facts = new HealthFacts { SpoolerRunning = true, Queues = queues.ToList() };
            foreach (var q in queues) facts.Ports[q.Port] = new HealthPort { Host = q.Port.StartsWith("IP_") ? q.Port.Substring(3) : null };
            return facts;
        }

        private static List<string> Codes(InstalledPrinter printer, HealthFacts facts)
        {
            // Writes each finding as its code, with ">" and the target appended when one is set,
            // e.g. "usb-moved>USB002".
            return PrinterDoctor.Diagnose(printer, facts).Select(f => f.Code + (f.Target != null ? ">" + f.Target : string.Empty)).ToList();
        }

        [Fact]
        public void UsbComAndSpoolerFindings()
        {
            // Four queues cover a plain USB port, an offline USB queue with two jobs, a COM port
            // and a USB queue with a status flag set.
            var facts = Facts(new HealthQueue { Name = "HP", Port = "USB001" }, new HealthQueue { Name = "POS", Port = "USB003", Offline = true, Jobs = 2 },
                              new HealthQueue { Name = "Bếp", Port = "COM2:" }, new HealthQueue { Name = "Kho", Port = "USB004", Status = 0x2 });
            facts.UsbPrinters["USB002"] = new UsbDevice { Name = "HP LaserJet M402", Status = "OK" };
            facts.UsbPrinters["USB003"] = new UsbDevice { Name = "POS-80", Status = "OK" };
            facts.UsbPrinters["USB004"] = new UsbDevice { Name = "Kho", Status = "OK" };
            facts.ComPorts.Add("COM5");
            // USB001 has no device, but a device with the printer's name now sits on USB002, so
            // the finding points at the new port.
            Assert.Equal(new[] { "usb-moved>USB002" }, Codes(Printer("HP LaserJet M402", "USB001", "HP LaserJet Pro M402-M403 PCL 6"), facts));
            Assert.Equal(new[] { "USB002" }, PrinterDoctor.MovedUsbTargets(new List<InstalledPrinter> { Printer("HP LaserJet M402", "USB001") }, facts));
            // An offline queue holding two jobs reports both, with offline first.
            Assert.Equal(new[] { "offline", "jobs-stuck" }, Codes(Printer("POS", "USB003"), facts));
            // COM2: has vanished while COM5 exists, so the target is COM5 with the colon added.
            Assert.Equal(new[] { "com-moved>COM5:" }, Codes(Printer("Bếp", "COM2:"), facts));
            // Status 0x2 on a queue whose USB device is OK yields driver-error aimed at the driver
            // name.
            Assert.Equal(new[] { "driver-error>POS-80 Printer" }, Codes(Printer("Kho", "USB004"), facts));
            // A port with neither a queue nor a device is reported gone.
            Assert.Equal(new[] { "usb-gone>USB009" }, Codes(Printer("Rút dây", "USB009"), facts));
            // Once the device itself reports Error, device-error joins the findings.
            facts.UsbPrinters["USB003"].Status = "Error";
            Assert.Contains("device-error", PrinterDoctor.Diagnose(Printer("POS", "USB003"), facts).Select(f => f.Code));
            // QuickStatus returns null for a printer on USB002, where a device reports OK.
            Assert.Null(PrinterDoctor.QuickStatus(Printer("HP", "USB002"), facts));
            facts.SpoolerRunning = false;
            // A stopped spooler replaces every other finding.
            Assert.Equal(new[] { "spooler-stopped" }, Codes(Printer("POS", "USB003"), facts));
        }

        [Fact]
        public void NetworkAndBluetoothFindings()
        {
            var facts = Facts(new HealthQueue { Name = "Bếp - POS80", Port = "IP_192.168.10.50", Jobs = 1 });
            var printer = Printer("Bếp - POS80", "IP_192.168.10.50");
            // An IP_ port resolves to its host with port 9100.
            Assert.Equal(("192.168.10.50", 9100), PrinterDoctor.NetworkTarget(printer, facts));
            Assert.Empty(Codes(printer, facts));
            // Marking that host and port unreachable adds lan-silent, and the waiting job now
            // counts as stuck too.
            facts.Reachable[PrinterDoctor.Key("192.168.10.50", 9100)] = false;
            Assert.Equal(new[] { "lan-silent>192.168.10.50", "jobs-stuck" }, Codes(printer, facts));
            facts.NetworkUp = false;
            // With the PC's own network down, pc-offline comes first.
            Assert.Equal("pc-offline", Codes(printer, facts)[0]);
            facts.NetworkUp = true;
            facts.Lan.Add(new LanPrinter("192.168.1.51", "POS-80"));
            // A printer found on the LAN at another address comes first and is reported as moved
            // there.
            Assert.Equal("lan-moved>192.168.1.51", Codes(printer, facts)[0]);
            // For a URL port, the host and port come from the URL.
            Assert.Equal(("printer.local", 631), PrinterDoctor.ReachTarget(Printer("IPP", "http://printer.local:631/ipp/print"), facts));
            facts.BluetoothQueues["BT"] = "66:22:B3:C4:D5:E6";
            // A COM port whose queue is listed in BluetoothQueues is reported as bt-gone with that
            // address.
            Assert.Equal(new[] { "bt-gone>66:22:B3:C4:D5:E6" }, Codes(Printer("BT", "COM7:"), facts));
        }
    }

    public class WatchRulesTests
    {
        /// <summary>
        /// POS sits on a connected but offline queue, and Tắt on USB009, where no device is
        /// attached.
        /// </summary>
        private readonly List<InstalledPrinter> _printers = new List<InstalledPrinter>
        {
            new InstalledPrinter { Name = "POS", MainQueue = "POS", Queues = { "POS" }, Port = "USB003" },
            new InstalledPrinter { Name = "Tắt", MainQueue = "Tắt", Queues = { "Tắt" }, Port = "USB009" },
        };
        private readonly HealthFacts _facts = new HealthFacts
        {
            SpoolerRunning = true,
            Queues = { new HealthQueue { Name = "POS", Port = "USB003", Offline = true }, new HealthQueue { Name = "Tắt", Port = "USB009" } },
        };

        public WatchRulesTests()
        {
            // Only USB003 gets a device, so Tắt's USB009 counts as unplugged.
            _facts.UsbPrinters["USB003"] = new UsbDevice { Name = "POS", Status = "OK" };
        }

        [Fact]
        public void NoticesPopOnceAndLaterHoldsThemBack()
        {
            // A fixed UTC time lets the test check the hold one hour and three hours later.
            var now = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
            var state = new WatchState();
            var first = PrinterWatch.Notices(_printers, _facts, state, now);
            // A printer that is only switched off is no notice while no job waits for it.
            Assert.Equal(new[] { "POS|offline" }, first.Select(n => n.Key));
            // Offline can be fixed from here.
            Assert.True(first[0].FixHere);
            // Overview states follow the order of the printers: POS needs a fix and Tắt is Off.
            Assert.Equal("NeedsFix Off", string.Join(" ", PrinterWatch.Overview(_printers, _facts).Select(o => o.State)));
            // Seen suppresses the key in this state only; a fresh WatchState shows the notice
            // again.
            state.Seen("POS|offline");
            Assert.Empty(PrinterWatch.Notices(_printers, _facts, state, now));
            Assert.Single(PrinterWatch.Notices(_printers, _facts, new WatchState(), now));
            // Once a job waits for Tắt, it raises usb-gone and jobs-stuck, while POS|offline stays
            // seen.
            _facts.Queues[1].Jobs = 1;
            var later = PrinterWatch.Notices(_printers, _facts, state, now);
            Assert.Equal(new[] { "Tắt|usb-gone", "Tắt|jobs-stuck" }, later.Select(n => n.Key));
            // Later holds each key back: nothing shows one hour on, and both are back three hours
            // on.
            foreach (var notice in later) state.Later(notice.Key, now);
            Assert.Empty(PrinterWatch.Notices(_printers, _facts, state, now.AddHours(1)));
            Assert.Equal(2, PrinterWatch.Notices(_printers, _facts, state, now.AddHours(3)).Count);
        }

        [Fact]
        public void WhatMayBeFixedAndWhenToStayQuiet()
        {
            // Clearing jobs can be done here; reinstalling a driver cannot.
            Assert.True(PrinterWatch.FixableHere(FixKind.ClearJobs) && !PrinterWatch.FixableHere(FixKind.ReinstallDriver));
            // Of these three, only SetOnline is fixed automatically.
            Assert.True(PrinterWatch.AutoFixable(new Finding { Fix = FixKind.SetOnline }));
            Assert.False(PrinterWatch.AutoFixable(new Finding { Fix = FixKind.ClearJobs }));
            Assert.False(PrinterWatch.AutoFixable(new Finding { Fix = FixKind.PairBluetooth }));
            // The user away from the keyboard for minutes would not see a box before it times out.
            Assert.True(PrinterWatch.ShouldStayQuiet(TimeSpan.FromMinutes(5), false));
            // With the second flag true, ten idle seconds are already enough to stay quiet;
            // without it they are not.
            Assert.True(PrinterWatch.ShouldStayQuiet(TimeSpan.FromSeconds(10), true));
            Assert.False(PrinterWatch.ShouldStayQuiet(TimeSpan.FromSeconds(10), false));
        }

        [Fact]
        public async Task FixHelperPutsTheOfflineQueueBackAndPrintsItsProof()
        {
            // Starts from StandIn.FreshMachine so the queue state begins the same on every run.
            StandIn.FreshMachine();
            string request = Path.GetTempFileName();
            try
            {
                // The request asks for SetOnline on one queue; FixHelper writes its answer beside
                // the request file with an .out suffix.
                File.WriteAllText(request, "{\"fix\":\"SetOnline\",\"queues\":[\"Quầy thu ngân\"],\"driver\":\"POS-80 Printer\"}");
                // Exit code 0 and printOk true show that the fix ran and its test print succeeded.
                Assert.Equal(0, FixHelper.Run(request));
                var answer = JObject.Parse(File.ReadAllText(request + ".out"));
                Assert.True((bool)answer["printOk"]);
                // Health is read back through CommandHandlers to confirm the queue is no longer
                // offline.
                var facts = await new CommandHandlers(new PowerShellRunner()).ReadPrinterHealthAsync(false);
                Assert.False(facts.Queues.Single(q => q.Name == "Quầy thu ngân").Offline);
            }
            finally
            {
                // Both the request and the answer file are removed even if an assert fails.
                File.Delete(request);
                File.Delete(request + ".out");
            }
        }
    }
}
