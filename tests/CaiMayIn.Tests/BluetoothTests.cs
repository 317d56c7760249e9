using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriverSetup.App;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    /// <summary>Bluetooth printers: telling them apart, their COM port, and the install and repair path over the stand-in.</summary>
    public class BluetoothTests
    {
        [Fact]
        public void ClassifyByNameClassAndSerialService()
        {
            var cases = new (string Name, int? Major, bool? Serial, BluetoothKind Kind)[]
            {
                ("Xprinter XP-P300", 31, null, BluetoothKind.Printer), ("POS-5802DD", null, false, BluetoothKind.Printer),
                ("Thermal 58mm", 0, null, BluetoothKind.Printer), ("PT-210_4A2B", null, null, BluetoothKind.Printer),
                ("BT-0A3F", 6, null, BluetoothKind.Printer), ("MPT-II", 31, true, BluetoothKind.Maybe),
                ("BT-0A3F", null, null, BluetoothKind.Maybe), ("BT-0A3F", 31, false, BluetoothKind.Other),
                ("JBL Tune 510BT", 4, true, BluetoothKind.Other), ("Galaxy A54", 2, null, BluetoothKind.Other),
                ("DESKTOP-7QK2", 1, true, BluetoothKind.Other),
            };
            foreach (var c in cases) Assert.True(c.Kind == BluetoothPrinters.Classify(c.Name, c.Major, c.Serial), c.Name + " " + c.Major + " " + c.Serial);
        }

        [Fact]
        public void AddressesCompactAndFindTheirComPort()
        {
            Assert.Equal("DC0D308A415C", BluetoothPrinters.CompactAddress("dc:0d:30:8a:41:5c"));
            Assert.Equal("DC0D308A415C", BluetoothPrinters.CompactAddress(" DC-0D-30-8A-41-5C "));
            Assert.Equal("notanaddress", BluetoothPrinters.CompactAddress("not an address"));
            var ports = new List<(string, string)>
            {
                ("Communications Port (COM1)", "ACPI\\PNP0501\\1"),
                ("Standard Serial over Bluetooth link (COM4)", "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0000\\7&1B2C3D4E&0&000000000000_00000003"),
                ("Standard Serial over Bluetooth link (COM5)", "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\7&1B2C3D4E&0&DC0D308A415C_C00000000"),
            };
            Assert.Equal("COM5", BluetoothPrinters.ComPortFor("dc:0d:30:8a:41:5c", ports));
            Assert.Null(BluetoothPrinters.ComPortFor("66:12:0F:3B:90:A2", ports));
            Assert.Null(BluetoothPrinters.ComPortFor("not an address", ports));
        }

        [Fact]
        public async Task PairedPrinterPrintsOnItsPortAndIsFoundAgainAfterUnpairing()
        {
            string state = StandIn.FreshBluetooth();
            var handlers = new CommandHandlers(new PowerShellRunner());
            Assert.Equal("on", await BluetoothRadio.StateAsync());
            var found = await BluetoothRadio.ScanAsync(1, CancellationToken.None);
            // The headset is no printer; the unpaired device of unknown class offers a serial port, so it may be one.
            Assert.Equal(new[] { "MPT-II Maybe", "Xprinter XP-P300 Printer" }, found.Select(d => d.Name + " " + d.Kind).OrderBy(n => n));
            var printer = found.Single(d => d.Paired);
            // WMI is missing under Mono, so the port is read as the window reads it, from Windows' device list.
            async Task<string> Port() => BluetoothPrinters.ComPortFor(printer.Address, (await handlers.ListSerialDevicesAsync()).Select(d => (d.Name, d.Device)).ToList());
            Assert.Equal("COM5", await Port());

            // The line goes to the pseudo-terminal COM5 in the working folder, which test.sh keeps in run/COM5.txt.
            string line = "test " + Guid.NewGuid().ToString("N");
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = StandIn.Root;
            try { Assert.True(await BluetoothRadio.PrintLineAsync("COM5", line)); }
            finally { Environment.CurrentDirectory = folder; }
            string output = Path.Combine(StandIn.Root, "run", "COM5.txt");
            for (int i = 0; i < 30 && !(File.Exists(output) && File.ReadAllText(output).Contains(line)); i++) await Task.Delay(100);
            Assert.Contains(line, File.ReadAllText(output));

            // Installed on COM5:, then unpaired: the doctor finds the queue's port gone and names the device to pair again.
            await handlers.EnsureComPortAsync("COM5:");
            await handlers.AddPrinterAsync(printer.Name, "COM5:", StandaloneSetup.TextDriver, null);
            Assert.True(await BluetoothRadio.UnpairAsync(printer.Id));
            Assert.Null(await Port());
            var facts = await handlers.ReadPrinterHealthAsync(false);
            facts.BluetoothQueues[printer.Name] = printer.Address;
            var installed = InstalledPrinters.From((await handlers.DetectPrintersAsync())["printers"]).Single(p => p.Name == printer.Name);
            var finding = PrinterDoctor.Diagnose(installed, facts).Single(f => f.Code == "bt-gone");
            Assert.Equal((FixKind.PairBluetooth, printer.Address), (finding.Fix, finding.Target));

            // A person pairs it again; Windows keeps COM5 for the queue that still names it, so the new port is COM6.
            JObject bluetooth = JObject.Parse(File.ReadAllText(state));
            bluetooth["devices"][0]["paired"] = true;
            File.WriteAllText(state, bluetooth.ToString());
            Assert.True((await BluetoothRadio.FindAsync(finding.Target)).Paired);
            Assert.Equal("COM6", await Port());
        }
    }
}
