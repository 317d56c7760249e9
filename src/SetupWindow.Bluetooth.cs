using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>
    /// Bluetooth printers: found in the background after a scan and joined to the plan, or from the Bluetooth menu;
    /// installed on the outgoing COM port Windows makes when the user pairs one, and paired again by the doctor.
    /// </summary>
    internal sealed partial class SetupWindow : Form
    {
        /// <summary>
        /// Scans Bluetooth in the background after the main scan (one round when quick); the printers found join
        /// the plan at once when the window is idle, else at its next replan, as the late network result does.
        /// </summary>
        private async void StartBluetooth(bool quick)
        {
            try
            {
                _btRadio = await BluetoothRadio.StateAsync();
                if (_btRadio != "on") return;
                _btFound = await BluetoothRadio.ScanAsync(quick ? 1 : 3, CancellationToken.None);
                _btAlreadyInstalled.Clear();
                _btAlreadyInstalled.UnionWith(_btChoices.Queues().Values.Select(BluetoothPrinters.CompactAddress));
                var ask = _btFound.Where(d => d.Paired && !_btCloud.ContainsKey(d.Address))
                                  .Select(d => new CloudQuery(d.Address, d.Name, new string[0], "bluetooth")).ToList();
                if (ask.Count > 0)
                    foreach (var hit in await DriverCloud.LookupAsync(CatalogBaseUrl, ask)) _btCloud[hit.Key] = hit.Value;
                LogBluetooth();
                if (BluetoothProposals().Count == 0 || _busy || _installRunning || _askOpen || !_cardsPanel.Visible) return;
                _plan = await ReplanAsync();
                ShowIdle();
            }
            catch (Exception ex) { Log("Bluetooth lỗi: " + ex.Message); }
        }

        /// <summary>One proposal per paired Bluetooth printer not installed yet, with the catalogue's match for its name.</summary>
        private List<SetupProposal> BluetoothProposals()
        {
            var proposals = new List<SetupProposal>();
            foreach (var device in _btFound.Where(d => d.Paired && d.Kind == BluetoothKind.Printer
                                                      && !_btAlreadyInstalled.Contains(BluetoothPrinters.CompactAddress(d.Address))))
            {
                _btCloud.TryGetValue(device.Address, out CloudMatch cloud);
                _btByQueue[device.Name] = device;
                proposals.Add(new SetupProposal(SetupKind.Printer, device.Name, "bluetooth", null, null, null,
                    cloud != null ? new DriverCandidate(cloud.DisplayName, cloud.Vendor, cloud.Score, bundled: false)
                                  : new DriverCandidate(StandaloneSetup.TextDriver, null, 1, bundled: true),
                    cloud != null ? "cloud" : "windows", null, device.Address, SetupState.Ready, true, null, cloud));
            }
            return proposals;
        }

        /// <summary>
        /// The Bluetooth menu: why nothing can be found when the radio is off or missing, else the printers and
        /// maybe-printers found (scanned for again when none). A paired one is installed; for an unpaired one the
        /// user is told how to pair it in Windows' settings, and it is looked for again.
        /// </summary>
        private async Task BluetoothMenuAsync()
        {
            _btRadio = await BluetoothRadio.StateAsync();
            if (_btRadio != "on") { Inform(L.T(_btRadio == "off" ? "bt.radio-tat" : "bt.khong-co-radio")); return; }
            for (bool scan = _btFound.Count == 0; ; scan = true)
            {
                if (scan) await ScanBluetoothAsync();
                var options = _btFound.Select(d => L.F(d.Paired ? "bt.muc-da-ghep" : "bt.muc-chua-ghep", d.Name)
                                                   + (d.Kind == BluetoothKind.Maybe ? L.T("bt.co-the") : string.Empty)).ToList();
                options.AddRange(new[] { L.T("quet-lai"), L.T("flow.quay-lai") });
                int pick = Ask(L.T("bt.menu"), L.T(_btFound.Count > 0 ? "bt.chon-may" : "bt.khong-thay-may"), options);
                if (pick < 0 || pick == options.Count - 1) return;
                if (pick == _btFound.Count) continue;
                BluetoothPrinterInfo device = _btFound[pick];
                if (!device.Paired)
                {
                    if (!AskToPair(device.Name)) return;
                    continue;
                }
                // A maybe-printer chosen here is taken for a printer; the install's test line proves it.
                if (device.Kind != BluetoothKind.Printer)
                    _btFound[pick] = new BluetoothPrinterInfo(device.Id, device.Name, device.Address, true, 6, device.HasSerialPort);
                _btAlreadyInstalled.UnionWith(_btChoices.Queues().Values.Select(BluetoothPrinters.CompactAddress));
                SetupProposal proposal = BluetoothProposals().FirstOrDefault(p => p.Hint == device.Address);
                if (proposal == null) Inform(L.F("bt.da-cai-roi", device.Name));
                else await InstallListAsync(new List<SetupProposal> { proposal });
                return;
            }
        }

        private async Task ScanBluetoothAsync()
        {
            _activity.Title = L.T("bt.dang-tim");
            Status(L.T("vui-long-cho-co-the-mat"));
            SetBusy(true);
            try { _btFound = await BluetoothRadio.ScanAsync(2, CancellationToken.None); }
            finally { SetBusy(false); }
            LogBluetooth();
        }

        private void LogBluetooth()
        {
            Log("Bluetooth: " + string.Join(", ", _btFound.Select(d => d.Name + " (" + d.Kind + (d.Paired ? ", đã ghép" : string.Empty) + ")")) + ".");
        }

        /// <summary>Windows pairs a device only in its own settings: tells the user how; true when they say it is done.</summary>
        private bool AskToPair(string name)
        {
            return Ask(L.T("bt.ghep-tieu-de"), L.F("bt.cach-ghep", name), new[] { L.T("bt.da-ghep-xong"), L.T("de-sau") }) == 0;
        }

        /// <summary>
        /// Once the device is paired, proves its COM port with a test line and returns the printer port ("COM5:", with
        /// the colon of Windows' COM printer ports); null when the same model is plugged in by USB.
        /// </summary>
        private async Task<string> PrepareBluetoothAsync(SetupProposal proposal)
        {
            bool Same(string name) => string.Equals(name, proposal.PrinterName, StringComparison.OrdinalIgnoreCase);
            if (_plan.Any(p => p.Connection == "usb" && Same(p.PrinterName))
                || _installed.Any(p => (p.Port ?? string.Empty).StartsWith("USB", StringComparison.OrdinalIgnoreCase) && (Same(p.Name) || Same(p.Driver))))
                return null;
            string port = await BluetoothPortAsync(proposal.Hint, proposal.PrinterName);
            if (!await BluetoothRadio.PrintLineAsync(port, L.F("bt.dong-thu", proposal.PrinterName)))
                throw new CommandException(L.F("bt.khong-in-duoc", proposal.PrinterName, port), "PORT_NOT_FOUND");
            Log("Bluetooth: " + proposal.PrinterName + " in dòng thử qua " + port + ".");
            return port + ":";
        }

        /// <summary>
        /// Did the test line come out on the user's printer? Yes remembers the queue's device; no unpairs the device
        /// (a neighbour's) and removes the queue. Null when the question was closed unanswered.
        /// </summary>
        private async Task<bool?> ConfirmBluetoothMineAsync(SetupProposal proposal)
        {
            int answer = Ask(L.T("bt.tieu-de"), L.F("bt.co-in-ra-khong", proposal.PrinterName), new[] { L.T("bt.co-ra-giay"), L.T("bt.khong-ra-giay") });
            if (answer < 0) return null;
            if (answer == 0)
            {
                _btChoices.RememberQueue(proposal.PrinterName, proposal.Hint);
                // No later plan of this run offers it again.
                _btAlreadyInstalled.Add(BluetoothPrinters.CompactAddress(proposal.Hint));
                return true;
            }
            BluetoothPrinterInfo device = await BluetoothRadio.FindAsync(proposal.Hint);
            Log("Bluetooth: " + proposal.PrinterName + " không phải máy của người dùng; gỡ ghép đôi: "
                + (device != null && await BluetoothRadio.UnpairAsync(device.Id)) + ".");
            await _handlers.RemovePrinterAsync(proposal.PrinterName);
            return false;
        }

        /// <summary>The PairBluetooth fix: finds the device again by its address, has it paired and returns its COM port.</summary>
        private Task<string> RepairBluetoothAsync(string target) => BluetoothPortAsync(target, null);

        /// <summary>
        /// The COM port ("COM5") of the device at <paramref name="address"/> once it is paired, which the user is
        /// asked to do when it is not. CommandException when the device or its port cannot be had.
        /// </summary>
        private async Task<string> BluetoothPortAsync(string address, string name)
        {
            while (true)
            {
                BluetoothPrinterInfo device = await BluetoothRadio.FindAsync(address)
                    ?? throw new CommandException(L.F("bt.khong-thay-thiet-bi", name ?? address), "DEVICE_NOT_FOUND");
                if (!device.Paired)
                {
                    if (!AskToPair(device.Name)) throw new CommandException(L.F("bt.chua-ghep", device.Name), "PORT_NOT_FOUND");
                    continue;
                }
                Status(L.F("bt.dang-cho-cong-com", device.Name));
                return await ComPortOfAsync(address, TimeSpan.FromSeconds(20))
                       ?? throw new CommandException(L.F("bt.chua-co-cong-com", device.Name), "PORT_NOT_FOUND");
            }
        }

        /// <summary>
        /// Waits for the COM port Windows makes for a paired device. BluetoothRadio reads ports through WMI, which Mono
        /// lacks, so Windows' device list (Get-PnpDevice) is read too: the same ports and device IDs.
        /// </summary>
        private async Task<string> ComPortOfAsync(string address, TimeSpan wait)
        {
            for (DateTime until = DateTime.UtcNow + wait; ; await Task.Delay(1000))
            {
                string port = await BluetoothRadio.WaitForComPortAsync(address, TimeSpan.Zero)
                              ?? BluetoothPrinters.ComPortFor(address, (await _handlers.ListSerialDevicesAsync()).Select(d => (d.Name, d.Device)).ToList());
                if (port != null || DateTime.UtcNow >= until) return port;
            }
        }
    }
}
