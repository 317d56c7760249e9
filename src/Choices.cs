using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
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

        public void Add(IEnumerable<string> addresses)
        {
            var all = new HashSet<string>(Store.Read<List<string>>(_path));
            all.UnionWith(addresses.Select(a => NetworkAddress.Normalize(a) ?? a));
            Store.Write(_path, all);
        }

        /// <summary>The devices found that the user has not hidden.</summary>
        public List<LanFound> Visible(IEnumerable<LanFound> found)
        {
            var hidden = new HashSet<string>(Store.Read<List<string>>(_path));
            return found.Where(f => !hidden.Contains(NetworkAddress.Normalize(f.Address) ?? f.Address)).ToList();
        }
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
        public string Get(string printer)
        {
            return Store.Read<Dictionary<string, string>>(_path).TryGetValue(printer, out string orientation) ? orientation : null;
        }

        public void Remember(string printer, string orientation)
        {
            var all = Store.Read<Dictionary<string, string>>(_path);
            all[printer] = orientation;
            Store.Write(_path, all);
        }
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

        public void Add(IEnumerable<string> printers)
        {
            var all = All();
            all.UnionWith(printers);
            Store.Write(_path, all);
        }

        public HashSet<string> All()
        {
            return new HashSet<string>(Store.Read<List<string>>(_path), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A printer that prints labels and receipts, not split yet, whose use nobody chose.</summary>
        public static bool NeedsUse(InstalledPrinter printer, HashSet<string> decided)
        {
            return !printer.IsDualPair && PrintSetup.UseOf(printer.Name, printer.Driver) == PrinterUse.Dual && !Decided(printer, decided);
        }

        /// <summary>A receipt or label printer whose paper the app has not set yet.</summary>
        public static bool PaperUnset(InstalledPrinter printer, HashSet<string> decided)
        {
            return PrintSetup.UseOf(printer.Name, printer.Driver) != PrinterUse.Office && !Decided(printer, decided);
        }

        private static bool Decided(InstalledPrinter printer, HashSet<string> decided)
        {
            return decided.Contains(printer.Name) || printer.Queues.Any(decided.Contains);
        }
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
        public Dictionary<string, string> Queues()
        {
            return new Dictionary<string, string>(Store.Read<Dictionary<string, string>>(_path), StringComparer.OrdinalIgnoreCase);
        }

        public void RememberQueue(string queue, string address)
        {
            var all = Queues();
            all[queue] = address;
            Store.Write(_path, all);
        }
    }

    /// <summary>Counts USB printers coming and going between scans, to tell a loose cable.</summary>
    internal sealed class UsbFlapWatch
    {
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        private readonly List<DateTime> _changes = new List<DateTime>();
        private HashSet<string> _last;
        private DateTime _lastAt;

        /// <summary>How many times the set of USB printers changed in the last ten minutes.</summary>
        public int RecentChanges
        {
            get { return _changes.Count(at => _lastAt - at <= Window); }
        }

        /// <summary>Records the USB printers one scan saw; true when they changed three times or more lately.</summary>
        public bool Record(DateTime nowUtc, IEnumerable<string> usbNames)
        {
            var names = new HashSet<string>(usbNames, StringComparer.OrdinalIgnoreCase);
            if (_last != null && !_last.SetEquals(names)) _changes.Add(nowUtc);
            _last = names;
            _lastAt = nowUtc;
            return RecentChanges >= 3;
        }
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

        /// <summary>The JSON in the file, or a new value when there is none or it cannot be read.</summary>
        public static T Read<T>(string path) where T : new()
        {
            try { return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T(); }
            catch (Exception) { return new T(); }
        }

        public static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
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
