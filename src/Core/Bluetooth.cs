using System;
using System.Collections.Generic;

namespace SupportAgent.Core
{
    public enum BluetoothKind
    {
        Printer,
        /// <summary>Maybe a printer: not enough known to say.</summary>
        Maybe,
        Other
    }

    public static class BluetoothPrinters
    {
        public static BluetoothKind Classify(string name, int? major, bool? hasSerialPort) => throw new NotImplementedException("bt");

        /// <summary>The address as 12 hex digits, no separators.</summary>
        public static string CompactAddress(string address) => throw new NotImplementedException("bt");

        public static string ComPortFor(string address, List<(string FriendlyName, string DeviceId)> ports) => throw new NotImplementedException("bt");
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
