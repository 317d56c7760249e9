using System;
using System.Collections.Generic;
using System.IO;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>Network addresses the user said are not printers; later scans leave them out.</summary>
    internal sealed class IgnoredLanDevices
    {
        private readonly string _path;

        public IgnoredLanDevices(string path)
        {
            _path = path;
        }

        public static string DefaultPath { get { return Store.PathOf("an-thiet-bi.json"); } }

        public void Add(IEnumerable<string> addresses) => throw new NotImplementedException("lan");

        public List<LanFound> Visible(IEnumerable<LanFound> found) => throw new NotImplementedException("lan");
    }

    /// <summary>The print direction the user confirmed for each printer.</summary>
    internal sealed class OrientationChoices
    {
        private readonly string _path;

        public OrientationChoices(string path)
        {
            _path = path;
        }

        public static string DefaultPath { get { return Store.PathOf("huong-in.json"); } }

        /// <summary>The remembered orientation, or null.</summary>
        public string Get(string printer) => throw new NotImplementedException("paper");
    }

    /// <summary>The dual label/receipt printers whose use the user has already chosen.</summary>
    internal sealed class DualUseChoices
    {
        private readonly string _path;

        public DualUseChoices(string path)
        {
            _path = path;
        }

        public static string DefaultPath { get { return Store.PathOf("may-hai-viec.json"); } }

        public void Add(IEnumerable<string> printers) => throw new NotImplementedException("paper");

        public HashSet<string> All() => throw new NotImplementedException("paper");

        public static bool NeedsUse(InstalledPrinter printer, HashSet<string> decided) => throw new NotImplementedException("paper");

        public static bool PaperUnset(InstalledPrinter printer, HashSet<string> decided) => throw new NotImplementedException("paper");
    }

    /// <summary>Which Bluetooth device each Bluetooth queue prints to.</summary>
    internal sealed class BluetoothChoices
    {
        private readonly string _path;

        public BluetoothChoices(string path)
        {
            _path = path;
        }

        public static string DefaultPath { get { return Store.PathOf("bluetooth.json"); } }

        /// <summary>Queue → device address.</summary>
        public Dictionary<string, string> Queues() => throw new NotImplementedException("bt");

        public void RememberQueue(string queue, string address) => throw new NotImplementedException("bt");
    }

    /// <summary>Counts USB printers coming and going, to tell a loose cable.</summary>
    internal sealed class UsbFlapWatch
    {
        public int RecentChanges => throw new NotImplementedException("plan");

        public bool Record(DateTime nowUtc, IEnumerable<string> usbNames) => throw new NotImplementedException("plan");
    }

    /// <summary>The program's shared data folder, the one L and Telemetry use.</summary>
    internal static class Store
    {
        public static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "PrileZaAI", "CaiMayIn");
            }
        }

        public static string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }
    }

    internal static class TimeExtensions
    {
        public static long ToUnixMilliseconds(this DateTime time)
        {
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds();
        }
    }
}
