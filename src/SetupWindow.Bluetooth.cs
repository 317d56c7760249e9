using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>Bluetooth printers: found in the background after a scan and joined to the plan.</summary>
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
                Log("Bluetooth: " + string.Join(", ", _btFound.Select(d => d.Name + " (" + d.Kind + (d.Paired ? ", đã ghép" : string.Empty) + ")")) + ".");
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
    }
}
