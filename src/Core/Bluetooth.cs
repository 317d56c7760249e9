using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SupportAgent.Core
{
    public enum BluetoothKind
    {
        Printer,
        /// <summary>Maybe a printer: not enough known to say.</summary>
        Maybe,
        Other
    }

    /// <summary>Tells Bluetooth printers from other devices, and finds the COM port Windows made for one.</summary>
    public static class BluetoothPrinters
    {
        // What printers put in their Bluetooth name: a printer word, a paper width ("58mm"), or a receipt-printer
        // model such as "PT-210", "XP-P300", "MTP-3", "RPP02" or "ZJ-5802".
        private static readonly Regex PrinterName = new Regex(
            @"printer|receipt|thermal|máy in|\b(pos|print|label|bill)\b|\b(58|80)\s?mm\b|\b(xp|pt|mtp|mpt|rpp|zj|gp|hm)-?[a-z]?\d{2,4}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex PortInName = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Printer by its name or by the imaging class (major 6); Other for the classes that are never printers
        /// (computer, phone, network, audio, peripheral, wearable, toy, health); a device of unknown class
        /// (none, 0 miscellaneous, 31 uncategorised) is Maybe unless it is known to have no serial-port service.
        /// </summary>
        public static BluetoothKind Classify(string name, int? major, bool? hasSerialPort)
        {
            if (PrinterName.IsMatch(name ?? string.Empty) || major == 6) return BluetoothKind.Printer;
            if (major != null && major != 0 && major != 31) return BluetoothKind.Other;
            return hasSerialPort == false ? BluetoothKind.Other : BluetoothKind.Maybe;
        }

        /// <summary>The address as 12 hex digits, no separators, upper case; anything else without its separators.</summary>
        public static string CompactAddress(string address)
        {
            string compact = Regex.Replace(address ?? string.Empty, @"[\s:.\-]", string.Empty);
            return Regex.IsMatch(compact, "^[0-9A-Fa-f]{12}$") ? compact.ToUpperInvariant() : compact;
        }

        /// <summary>
        /// The COM port ("COM5") of the device at <paramref name="address"/>: Windows' outgoing Bluetooth port carries
        /// the remote address in its device ID (…&amp;0&amp;001122AABBCC_C00000000) and the port in its name
        /// ("Standard Serial over Bluetooth link (COM5)"). Null when no port is the device's.
        /// </summary>
        public static string ComPortFor(string address, List<(string FriendlyName, string DeviceId)> ports)
        {
            string compact = CompactAddress(address);
            if (compact.Length != 12) return null;
            foreach (var (friendlyName, deviceId) in ports)
            {
                Match port = PortInName.Match(friendlyName ?? string.Empty);
                if (port.Success && (deviceId ?? string.Empty).IndexOf("&" + compact + "_", StringComparison.OrdinalIgnoreCase) >= 0)
                    return port.Groups[1].Value.ToUpperInvariant();
            }
            return null;
        }
    }

    /// <summary>A Bluetooth device that may be a printer.</summary>
    public sealed class BluetoothPrinterInfo
    {
        public BluetoothPrinterInfo(string id, string name, string address, bool paired, int? major, bool? hasSerialPort)
        {
            Id = id;
            Name = name;
            Address = address;
            Paired = paired;
            Major = major;
            HasSerialPort = hasSerialPort;
            Kind = BluetoothPrinters.Classify(name, major, hasSerialPort);
        }

        public string Id { get; }
        public string Name { get; }
        public string Address { get; }
        public bool Paired { get; }
        /// <summary>The major class of device, when known.</summary>
        public int? Major { get; }
        public bool? HasSerialPort { get; }
        public BluetoothKind Kind { get; }
    }
}
