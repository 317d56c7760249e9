/*
 * Drives the printer-management commands of CommandHandlers against a simulated Windows machine
 * that StandIn.FreshMachine resets before every test. The tests cover listing queues, adding,
 * renaming, copying and removing them, queue health, the default printer, error codes and the
 * hardware survey. Queue counts, names and states all assume the fresh machine's contents, so each
 * test reads back what it changed through the same handlers.
 */
using System.Linq;
using System.Threading.Tasks;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    /// <summary>The Windows command layer, through CommandHandlers and the Windows stand-in.</summary>
    public class CommandHandlersTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this field and the constructor's reset
        /// run once per test and no test sees another's changes.
        /// </summary>
        private readonly CommandHandlers _handlers = new CommandHandlers(new PowerShellRunner());

        public CommandHandlersTests()
        {
            // Every count and name asserted below comes from this reset state, for example seven
            // queues and the default printer.
            StandIn.FreshMachine();
        }

        [Fact]
        public async Task DetectListsTheQueuesAndTheDualPairIsOnePrinter()
        {
            // DetectPrintersAsync answers with a JSON object whose "printers" array holds one row
            // per Windows queue.
            var rows = (await _handlers.DetectPrintersAsync())["printers"];
            Assert.Equal(7, rows.Count());
            // InstalledPrinters.From merges the dual device's label and receipt queues into one
            // printer, so seven rows give six printers.
            var printers = InstalledPrinters.From(rows);
            Assert.Equal(6, printers.Count);
            var dual = printers.Single(p => p.IsDualPair);
            Assert.Equal("Xprinter XP-365B", dual.Name);
            Assert.Equal("Xprinter XP-365B (Tem)", dual.LabelQueue);
            Assert.Equal("Xprinter XP-365B (Bill)", dual.ReceiptQueue);
            Assert.Equal("Offline", printers.Single(p => p.Name == "Quầy thu ngân").StatusText);
            // PortText shows an IP port as "LAN" followed by the host, so the kitchen printer's
            // TCP port reads as its address.
            Assert.Equal("LAN 192.168.10.50", InstalledPrinters.PortText(printers.Single(p => p.Name == "Bếp - POS80").Port));
        }

        [Fact]
        public async Task AddRenameDuplicateRemoveRoundTrip()
        {
            // The name carries quotes, a dollar sign and Vietnamese letters: values go to the script as data.
            string name = "Máy \"in\" 'bếp' $x";
            // The first add creates the queue and reports alreadyPresent false. The identical
            // second add reports true, so adding is safe to repeat.
            var added = await _handlers.AddPrinterAsync(name, "IP_192.168.1.60", "POS-80 Printer", "192.168.1.60");
            Assert.False((bool)added["alreadyPresent"]);
            Assert.True((bool)(await _handlers.AddPrinterAsync(name, "IP_192.168.1.60", "POS-80 Printer", "192.168.1.60"))["alreadyPresent"]);
            await _handlers.RenamePrinterAsync(name, name + " 2");
            await _handlers.DuplicatePrinterAsync(name + " 2", name + " 3");
            var rows = (await _handlers.DetectPrintersAsync())["printers"];
            var copy = rows.Single(r => (string)r["Name"] == name + " 3");
            Assert.Equal("IP_192.168.1.60", (string)copy["PortName"]);
            // After the rename and the copy, no row is left under the original name, while the
            // copy keeps the renamed queue's port.
            Assert.DoesNotContain(rows, r => (string)r["Name"] == name);
            await _handlers.RemovePrinterAsync(name + " 2");
            await _handlers.RemovePrinterAsync(name + " 3");
            // Removing both queues brings the list back to the fresh machine's seven.
            Assert.Equal(7, (await _handlers.DetectPrintersAsync())["printers"].Count());
        }

        [Fact]
        public async Task OnlineAndClearShowInTheHealth()
        {
            // The fresh cashier queue starts offline with three waiting jobs, which gives the two
            // commands below something to change.
            var before = (await _handlers.ReadPrinterHealthAsync(false)).Queues.Single(q => q.Name == "Quầy thu ngân");
            Assert.True(before.Offline);
            Assert.Equal(3, before.Jobs);
            await _handlers.SetPrinterOnlineAsync("Quầy thu ngân");
            await _handlers.ClearPrintQueueAsync("Quầy thu ngân");
            // Health is read again rather than reused, because Offline and Jobs are snapshots
            // taken when it is read.
            var facts = await _handlers.ReadPrinterHealthAsync(false);
            var after = facts.Queues.Single(q => q.Name == "Quầy thu ngân");
            Assert.False(after.Offline);
            Assert.Equal(0, after.Jobs);
            Assert.True(facts.SpoolerRunning);
            // The moved office printer: its queue's port has no device, the device sits on another USB port.
            Assert.False(facts.Ports["USB001"].DevicePresent);
            Assert.True(facts.UsbPrinters.ContainsKey("USB002"));
            Assert.Equal("192.168.10.50", facts.Ports["IP_192.168.10.50"].Host);
        }

        [Fact]
        public async Task DefaultPrinterSetThenRead()
        {
            // On the fresh machine the default is the office laser printer. Setting it and reading
            // it back checks both directions.
            Assert.Equal("HP LaserJet M402", await _handlers.ReadDefaultPrinterAsync());
            await _handlers.SetDefaultPrinterAsync("Bếp - POS80");
            Assert.Equal("Bếp - POS80", await _handlers.ReadDefaultPrinterAsync());
        }

        [Fact]
        public async Task FailuresCarryTheirCode()
        {
            // Failures surface as CommandException, and its ErrorCode carries a fixed code a
            // caller can branch on.
            var missing = await Assert.ThrowsAsync<CommandException>(() => _handlers.RemovePrinterAsync("Không có máy này"));
            Assert.Equal("PRINTER_NOT_FOUND", missing.ErrorCode);
            // A driver name Windows does not have fails before any queue is made.
            var noDriver = await Assert.ThrowsAsync<CommandException>(() => _handlers.AddPrinterAsync("Mới", "USB002", "No Such Driver", null));
            Assert.Equal("DRIVER_NOT_FOUND", noDriver.ErrorCode);
        }

        [Fact]
        public async Task SurveyListsUsbPrintersAndComPorts()
        {
            var candidates = (await _handlers.DiscoverPrintersAsync())["candidates"];
            // A USB device that reports no model name still shows up as a candidate, with a null
            // name and its port.
            var unnamed = candidates.Single(c => (string)c["port"] == "USB007");
            Assert.Equal("usb", (string)unnamed["source"]);
            Assert.Null((string)unnamed["name"]);
            // Onboard COM ports are flagged, so planning can tell them apart from added serial
            // adapters.
            Assert.True((bool)candidates.Single(c => (string)c["port"] == "COM1")["onboard"]);
            // The USB-serial cable has no driver yet: no COM port, a serial device that does not work.
            Assert.DoesNotContain(candidates, c => (string)c["port"] == "COM3");
            var cable = (await _handlers.ListSerialDevicesAsync()).Single(d => d.Name == "USB2.0-Serial");
            Assert.False(cable.Working || cable.Onboard);
            // ReadPrinterHardwareIdsAsync maps each USB port to its device's hardware IDs, most
            // specific first.
            Assert.Equal("USBPRINT\\XprinterXP-80C7A2B", (await _handlers.ReadPrinterHardwareIdsAsync())["USB005"][0]);
        }
    }
}
