/*
 * Finds classic Bluetooth printers through the Windows device and radio APIs, then supports
 * pairing follow-up: waiting for the matching COM port, unpairing, and sending a test line over
 * serial. ScanAsync merges repeated enumerations by device id, classifies each device with
 * BluetoothPrinters.Classify, and probes RFCOMM serial service only for candidates. FindAsync
 * builds the same BluetoothPrinterInfo from a textual address. WaitForComPortAsync polls the WMI
 * port list through BluetoothPrinters.ComPortFor. StateAsync, FindAsync, UnpairAsync and
 * PrintLineAsync turn any exception into "none", null or false.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using SupportAgent.Core;

namespace DriverSetup.App
{
    internal static class BluetoothRadio
    {
        /// <summary>
        /// AQS filter passed to FindAllAsync in ScanAsync, limiting enumeration to association
        /// endpoints with this protocol id.
        /// </summary>
        private const string ClassicAqs = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";
        /// <summary>
        /// Requested with each enumeration so Major, Address and the pairing check can read these
        /// values from device.Properties without another query.
        /// </summary>
        private static readonly string[] Props = {
            "System.Devices.Aep.IsPaired",
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.Bluetooth.Cod.Major"
        };

        /// <summary>
        /// Returns "none" when no Bluetooth radio exists or the radio query throws, "on" if at
        /// least one Bluetooth radio is on, otherwise "off".
        /// </summary>
        public static async Task<string> StateAsync()
        {
            try
            {
                var radios = await Radio.GetRadiosAsync();
                var bt = radios.Where(r => r.Kind == RadioKind.Bluetooth).ToList();
                if (bt.Count == 0) return "none";
                return bt.Any(r => r.State == RadioState.On) ? "on" : "off";
            }
            catch (Exception)
            {
                return "none";
            }
        }

        public static async Task<List<BluetoothPrinterInfo>> ScanAsync(int rounds, CancellationToken cancellationToken)
        {
            // Case-insensitive id keys keep a device seen in several rounds once, with the latest
            // round's DeviceInformation winning.
            var byId = new Dictionary<string, DeviceInformation>(StringComparer.OrdinalIgnoreCase);
            // Zero or negative rounds gives an empty list; cancellation stops further rounds but
            // still classifies what was already collected.
            for (var round = 0; round < rounds && !cancellationToken.IsCancellationRequested; round++)
            {
                var found = await DeviceInformation.FindAllAsync(ClassicAqs, Props, DeviceInformationKind.AssociationEndpoint);
                foreach (var device in found)
                {
                    if (!string.IsNullOrWhiteSpace(device.Name)) byId[device.Id] = device;
                }

                // Waits only between rounds; cancellation during the delay throws
                // OperationCanceledException out of ScanAsync instead of returning partial
                // results.
                if (round + 1 < rounds) await Task.Delay(1500, cancellationToken).ConfigureAwait(true);
            }

            var result = new List<BluetoothPrinterInfo>();
            foreach (var device in byId.Values)
            {
                var major = Major(device);
                var kind = BluetoothPrinters.Classify(device.Name, major, null);

                bool? hasPort = null;
                // Only non-Other candidates whose major class is unknown, 6 or 31 get the slower
                // serial probe; the rest keep hasPort null.
                if (kind != BluetoothKind.Other && (major == null || major == 6 || major == 31))
                {
                    hasPort = await HasSerialPortAsync(device.Id);
                }

                var info = new BluetoothPrinterInfo(device.Id, device.Name.Trim(), Address(device), device.Pairing.IsPaired, major, hasPort);
                // Filters on the Kind computed by BluetoothPrinterInfo, which receives hasPort and
                // major, not on the local kind.
                if (info.Kind != BluetoothKind.Other) result.Add(info);
            }

            return result;
        }

        private static int? Major(DeviceInformation device)
        {
            // A missing or null property yields null; a value Convert.ToInt32 cannot handle
            // throws, and ScanAsync does not catch it.
            return device.Properties.TryGetValue("System.Devices.Aep.Bluetooth.Cod.Major", out var value) && value != null
                ? Convert.ToInt32(value)
                : (int?)null;
        }

        private static string Address(DeviceInformation device)
        {
            return device.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out var value)
                ? value?.ToString() ?? string.Empty
                : string.Empty;
        }

        private static async Task<bool?> HasSerialPortAsync(string id)
        {
            try
            {
                using var device = await BluetoothDevice.FromIdAsync(id);
                if (device == null) return null;
                var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort, BluetoothCacheMode.Uncached);
                // Null means the lookup failed and the answer is unknown; false means the device
                // answered with no serial service. Uncached forces a fresh query of the device.
                return services.Error != BluetoothError.Success ? null : services.Services.Count > 0;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task<BluetoothPrinterInfo> FindAsync(string address)
        {
            try
            {
                var compact = BluetoothPrinters.CompactAddress(address);
                // The compact form must be exactly 12 characters to fit a 48-bit address; non-hex
                // characters make Convert.ToUInt64 throw, which the catch turns into null.
                if (compact.Length != 12) return null;

                using var device = await BluetoothDevice.FromBluetoothAddressAsync(Convert.ToUInt64(compact, 16));
                if (device == null || string.IsNullOrWhiteSpace(device.Name)) return null;
                // Major 6 and hasPort true are fixed here, not read from the device.
                return new BluetoothPrinterInfo(device.DeviceInformation.Id, device.Name.Trim(), compact, device.DeviceInformation.Pairing.IsPaired, 6, true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task<string> WaitForComPortAsync(string address, TimeSpan wait)
        {
            // Checks at least once even when wait is zero, then once per second; returns null if
            // no port appears before the deadline.
            var until = DateTime.UtcNow + wait;
            while (true)
            {
                var port = BluetoothPrinters.ComPortFor(address, Ports());
                if (port != null || DateTime.UtcNow >= until) return port;
                await Task.Delay(1000);
            }
        }

        private static List<(string FriendlyName, string DeviceId)> Ports()
        {
            var result = new List<(string FriendlyName, string DeviceId)>();
            try
            {
                // Any WMI failure leaves the list empty, which ComPortFor sees the same as no
                // ports present.
                using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Ports'");
                foreach (ManagementBaseObject port in searcher.Get())
                {
                    result.Add((port["Name"]?.ToString() ?? string.Empty, port["PNPDeviceID"]?.ToString() ?? string.Empty));
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        public static async Task<bool> UnpairAsync(string id)
        {
            try
            {
                var device = await DeviceInformation.CreateFromIdAsync(id, Props, DeviceInformationKind.AssociationEndpoint);
                // A device that is already unpaired counts as success without calling UnpairAsync.
                if (!device.Pairing.IsPaired) return true;
                var result = await device.Pairing.UnpairAsync();
                return result.Status == DeviceUnpairingResultStatus.Unpaired || result.Status == DeviceUnpairingResultStatus.AlreadyUnpaired;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<bool> PrintLineAsync(string comPort, string text)
        {
            // Runs the blocking Open, Write and Sleep on the thread pool so the caller is not
            // blocked.
            return await Task.Run(() =>
            {
                try
                {
                    using (var port = new SerialPort(comPort))
                    {
                        port.WriteTimeout = 8000;
                        port.Open();
                        // ASCII encoding turns non-ASCII characters into '?'; the trailing
                        // newlines feed paper past the text.
                        var data = System.Text.Encoding.ASCII.GetBytes("\n" + text + "\n\n\n\n");
                        port.Write(data, 0, data.Length);
                        // Keeps the port open 500 ms after Write returns, before disposal closes
                        // it.
                        Thread.Sleep(500);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }
}
