using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>What can be done about a finding. The names travel in fix requests (--fix), so they stay as they are.</summary>
    public enum FixKind
    {
        None,
        MovePort,
        MoveToAddress,
        SetOnline,
        ClearJobs,
        StartSpooler,
        RestartDevice,
        ReinstallDriver,
        PairBluetooth
    }

    /// <summary>One problem the doctor found on a printer, with the fix for it.</summary>
    public sealed class Finding
    {
        public string Code { get; set; }
        public string Problem { get; set; }
        public string FixText { get; set; }
        public FixKind Fix { get; set; }
        /// <summary>The port, address or device the fix acts on.</summary>
        public string Target { get; set; }
        /// <summary>True when the cause is only likely, not seen.</summary>
        public bool Guess { get; set; }
    }

    /// <summary>What Windows says about the printers at one moment: spooler, queues, ports, devices.</summary>
    public sealed class HealthFacts
    {
        public bool SpoolerRunning { get; set; }
        /// <summary>Whether any network adapter is up; null when not read.</summary>
        public bool? NetworkUp { get; set; }
        /// <summary>The present USB printer devices, by USB port.</summary>
        public Dictionary<string, UsbDevice> UsbPrinters { get; } = new Dictionary<string, UsbDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The working COM ports present ("COM1").</summary>
        public List<string> ComPorts { get; } = new List<string>();
        public List<HealthQueue> Queues { get; set; } = new List<HealthQueue>();
        public Dictionary<string, HealthPort> Ports { get; set; } = new Dictionary<string, HealthPort>(StringComparer.OrdinalIgnoreCase);
        public List<LanPrinter> Lan { get; set; } = new List<LanPrinter>();
        /// <summary>Whether each network target (see PrinterDoctor.Key) answered.</summary>
        public Dictionary<string, bool> Reachable { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Bluetooth queue → device address.</summary>
        public Dictionary<string, string> BluetoothQueues { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>"on", "off" or "none".</summary>
        public string BluetoothRadio { get; set; }
    }

    public sealed class HealthQueue
    {
        public string Name { get; set; }
        public string Port { get; set; }
        public string Driver { get; set; }
        public int Jobs { get; set; }
        /// <summary>Set to "use printer offline", or reported offline.</summary>
        public bool Offline { get; set; }
        /// <summary>The queue's status bits as Windows reports them.</summary>
        public int? Status { get; set; }
    }

    /// <summary>A present USB printer device.</summary>
    public sealed class UsbDevice
    {
        /// <summary>The model the device reports; null when none.</summary>
        public string Name { get; set; }
        /// <summary>The PnP instance, which a restart acts on.</summary>
        public string Device { get; set; }
        /// <summary>"OK", or the problem Windows reports.</summary>
        public string Status { get; set; }
        public List<string> HardwareIds { get; set; } = new List<string>();
    }

    public sealed class HealthPort
    {
        /// <summary>The address of a network port, else null.</summary>
        public string Host { get; set; }
        /// <summary>A USB printer or COM device is present on this port.</summary>
        public bool DevicePresent { get; set; }
    }

    /// <summary>A printer that answered on the network.</summary>
    public sealed class LanPrinter
    {
        public LanPrinter(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; }
        public string Name { get; }
    }

    /// <summary>An installed printer: one queue, or the two queues of a dual label/receipt printer.</summary>
    public sealed class InstalledPrinter
    {
        public string Name { get; set; }
        public List<string> Queues { get; set; } = new List<string>();
        public string MainQueue { get; set; }
        public string Driver { get; set; }
        public string Port { get; set; }
        public string StatusText { get; set; }
        public bool IsDualPair { get; set; }
        public string LabelQueue { get; set; }
        public string ReceiptQueue { get; set; }
    }

    public static class InstalledPrinters
    {
        // PRINTER_STATUS bits as Get-Printer reports them, with the names the log shows.
        private static readonly (int Bit, string Name)[] StatusBits =
        {
            (0x1, "Paused"), (0x2, "Error"), (0x8, "PaperJam"), (0x10, "PaperOut"), (0x40, "PaperProblem"),
            (0x80, "Offline"), (0x1000, "NotAvailable"), (0x400000, "DoorOpen")
        };

        /// <summary>
        /// The installed queues (DetectPrintersAsync rows) as printers: the two queues that
        /// PrintSetup.DualQueueNames makes for one printer, on one port, are one dual printer.
        /// </summary>
        public static List<InstalledPrinter> From(JToken printers)
        {
            var rows = (printers as JArray ?? new JArray()).OfType<JObject>()
                .Where(r => r["Name"]?.Type == JTokenType.String).ToList();
            var result = new List<InstalledPrinter>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject row in rows)
            {
                string name = (string)row["Name"];
                if (taken.Contains(name)) continue;
                string port = (string)row["PortName"];
                var printer = new InstalledPrinter
                {
                    Name = name, MainQueue = name, Queues = new List<string> { name },
                    Driver = (string)row["DriverName"], Port = port, StatusText = StatusOf(row["PrinterStatus"])
                };
                // A label queue whose receipt twin sits on the same port makes the pair.
                string baseName = PrintSetup.DualBaseName(name);
                var (label, receipt) = PrintSetup.DualQueueNames(baseName);
                JObject twin = rows.FirstOrDefault(r => string.Equals((string)r["Name"], receipt, StringComparison.OrdinalIgnoreCase)
                                                        && string.Equals((string)r["PortName"], port, StringComparison.OrdinalIgnoreCase));
                if (string.Equals(name, label, StringComparison.OrdinalIgnoreCase) && twin != null)
                {
                    printer.Name = baseName;
                    printer.IsDualPair = true;
                    printer.LabelQueue = name;
                    printer.ReceiptQueue = (string)twin["Name"];
                    printer.Queues.Add(printer.ReceiptQueue);
                    taken.Add(printer.ReceiptQueue);
                }
                taken.Add(name);
                result.Add(printer);
            }
            // A receipt queue listed before its label twin was added alone above; the pair replaces it.
            result.RemoveAll(p => !p.IsDualPair && result.Any(d => d.IsDualPair && d.Queues.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
            return result;
        }

        /// <summary>A port as a person reads it: "USB", "COM3", "LAN 192.168.1.50", …</summary>
        public static string PortText(string port)
        {
            string p = (port ?? string.Empty).Trim();
            if (p.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) return "USB";
            if (p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) return p.TrimEnd(':').ToUpperInvariant();
            if (p.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)) return "LAN " + p.Substring(3);
            if (Uri.TryCreate(p, UriKind.Absolute, out Uri uri) && uri.Host.Length > 0) return "LAN " + uri.Host;
            if (Regex.IsMatch(p, @"^\d{1,3}(\.\d{1,3}){3}")) return "LAN " + p;
            if (p.StartsWith("WSD", StringComparison.OrdinalIgnoreCase)) return "LAN (WSD)";
            return p;
        }

        private static string StatusOf(JToken status)
        {
            int bits = status?.Type == JTokenType.Integer ? (int)status : 0;
            var names = StatusBits.Where(s => (bits & s.Bit) != 0).Select(s => s.Name).ToList();
            return names.Count == 0 ? "Normal" : string.Join("+", names);
        }
    }

    /// <summary>Finds what is wrong with a printer and what fixes it, from the health facts.</summary>
    public static class PrinterDoctor
    {
        // PRINTER_STATUS_ERROR: the driver or the printer reports a fault that nothing else explains.
        private const int ErrorBit = 0x2;

        /// <summary>The raw TCP/IP (port 9100) address the printer's queue prints to; null for other ports.</summary>
        public static (string Host, int Port)? NetworkTarget(InstalledPrinter printer, HealthFacts facts)
        {
            string port = printer.Port ?? string.Empty;
            string host = facts.Ports.TryGetValue(port, out HealthPort seen) ? seen.Host : null;
            if (host == null && port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)) host = port.Substring(3);
            return host == null ? null : ((string, int)?)(host, 9100);
        }

        /// <summary>Where to knock to know whether a network printer is there: its TCP/IP port, or its IPP address.</summary>
        public static (string Host, int Port)? ReachTarget(InstalledPrinter printer, HealthFacts facts)
        {
            if (NetworkTarget(printer, facts) is (string, int) raw) return raw;
            return Uri.TryCreate(printer.Port, UriKind.Absolute, out Uri uri) && uri.Host.Length > 0
                ? ((string, int)?)(uri.Host, uri.Port > 0 ? uri.Port : 631) : null;
        }

        public static string Key(string host, int port)
        {
            return host + ":" + port;
        }

        /// <summary>Every problem found on the printer, most basic first, each with its fix (None when it needs a person).</summary>
        public static List<Finding> Diagnose(InstalledPrinter printer, HealthFacts facts)
        {
            var found = new List<Finding>();
            if (!facts.SpoolerRunning)
            {
                found.Add(Make("spooler-stopped", FixKind.StartSpooler, null));
                return found;
            }
            var queues = facts.Queues.Where(q => printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            string port = (printer.Port ?? string.Empty).TrimEnd(':');
            bool deviceGone = false;
            if (facts.BluetoothQueues.TryGetValue(printer.MainQueue ?? printer.Name, out string address))
            {
                // A Bluetooth printer prints through the COM port its pairing makes.
                if (!facts.ComPorts.Contains(port, StringComparer.OrdinalIgnoreCase)) found.Add(Make("bt-gone", FixKind.PairBluetooth, address));
            }
            else if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            {
                if (facts.UsbPrinters.TryGetValue(port, out UsbDevice device))
                {
                    if (device.Status != "OK") found.Add(Make("device-error", FixKind.RestartDevice, device.Device));
                }
                else
                {
                    string moved = MovedTo(printer, facts);
                    deviceGone = moved == null;
                    found.Add(moved != null ? Make("usb-moved", FixKind.MovePort, moved) : Make("usb-gone", FixKind.None, port));
                }
            }
            else if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && !facts.ComPorts.Contains(port, StringComparer.OrdinalIgnoreCase))
            {
                // The one COM port that no queue uses is where the cable went.
                var free = facts.ComPorts.Where(c => !facts.Queues.Any(q => string.Equals((q.Port ?? string.Empty).TrimEnd(':'), c, StringComparison.OrdinalIgnoreCase))).ToList();
                deviceGone = free.Count != 1;
                found.Add(free.Count == 1 ? Make("com-moved", FixKind.MovePort, free[0] + ":") : Make("com-gone", FixKind.None, port));
            }
            else if (NetworkTarget(printer, facts) is (string, int) target
                     && facts.Reachable.TryGetValue(Key(target.Item1, target.Item2), out bool up) && !up)
            {
                // A printer that no longer answers at its address but does at another one, by its name.
                LanPrinter elsewhere = facts.Lan.FirstOrDefault(l => l.Name != null && l.Address != target.Item1
                    && (StandaloneSetup.NameScore(l.Name, printer.Name) >= 0.6 || StandaloneSetup.NameScore(l.Name, printer.Driver) >= 0.6));
                deviceGone = elsewhere == null;
                // With no network at all on the PC, the printer is not what to look at.
                found.Add(elsewhere != null ? Make("lan-moved", FixKind.MoveToAddress, elsewhere.Address)
                          : facts.NetworkUp == false ? Make("pc-offline", FixKind.None, null) : Make("lan-silent", FixKind.None, target.Item1));
            }
            if (queues.Any(q => q.Offline)) found.Add(Make("offline", FixKind.SetOnline, null));
            if (queues.Any(q => q.Jobs > 0) && (deviceGone || found.Count > 0 || queues.Any(q => ((q.Status ?? 0) & ErrorBit) != 0)))
                found.Add(Make("jobs-stuck", FixKind.ClearJobs, null));
            if (found.Count == 0 && queues.Any(q => ((q.Status ?? 0) & ErrorBit) != 0))
            {
                var driver = Make("driver-error", FixKind.ReinstallDriver, printer.Driver);
                driver.Guess = true;
                found.Add(driver);
            }
            return found;
        }

        /// <summary>The printer's first problem in a few words; null when it is ready.</summary>
        public static string QuickStatus(InstalledPrinter printer, HealthFacts facts)
        {
            return Diagnose(printer, facts).FirstOrDefault()?.Problem;
        }

        /// <summary>The USB ports that installed printers were plugged into since: no new printer is there.</summary>
        public static ICollection<string> MovedUsbTargets(List<InstalledPrinter> installed, HealthFacts facts)
        {
            return installed.SelectMany(p => Diagnose(p, facts)).Where(f => f.Code == "usb-moved").Select(f => f.Target).ToList();
        }

        /// <summary>The USB port no queue uses where a device of this printer's name now sits.</summary>
        private static string MovedTo(InstalledPrinter printer, HealthFacts facts)
        {
            return facts.UsbPrinters.Where(u => !facts.Queues.Any(q => string.Equals(q.Port, u.Key, StringComparison.OrdinalIgnoreCase))
                                                && u.Value.Name != null
                                                && (StandaloneSetup.NameScore(u.Value.Name, printer.Name) >= 0.6
                                                    || StandaloneSetup.NameScore(u.Value.Name, printer.Driver) >= 0.6))
                                    .Select(u => u.Key).FirstOrDefault();
        }

        private static Finding Make(string code, FixKind fix, string target)
        {
            return new Finding
            {
                Code = code, Fix = fix, Target = target,
                Problem = CoreText.Format("doctor." + code, target),
                FixText = fix == FixKind.None ? null : CoreText.Format("doctor." + code + ".fix", target)
            };
        }
    }

    public enum PrinterState
    {
        Unknown,
        Ready,
        NeedsFix,
        Off
    }

    /// <summary>A problem the tray may tell the user about.</summary>
    public sealed class WatchNotice
    {
        /// <summary>Printer and finding, so the same problem is recognised on the next check.</summary>
        public string Key { get; set; }
        public Finding Finding { get; set; }
        public InstalledPrinter Printer { get; set; }
        public int WaitingJobs { get; set; }
        /// <summary>True when the fix can run in the elevated helper.</summary>
        public bool FixHere { get; set; }
    }

    /// <summary>Which notices the user has seen or put off, kept across checks.</summary>
    public sealed class WatchState
    {
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _later = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>A notice that was shown does not pop up again while its problem lasts.</summary>
        public void Seen(string key)
        {
            _seen.Add(key);
        }

        /// <summary>"Để sau": the notice keeps quiet for a while.</summary>
        public void Later(string key, DateTime nowUtc)
        {
            _later[key] = nowUtc + PrinterWatch.LaterFor;
        }

        /// <summary>Whether the notice may pop up now; problems that are gone are forgotten, so they pop up when they come back.</summary>
        internal bool MayShow(string key, DateTime nowUtc)
        {
            return !_seen.Contains(key) && !(_later.TryGetValue(key, out DateTime until) && nowUtc < until);
        }

        internal void KeepOnly(ICollection<string> keys)
        {
            _seen.RemoveWhere(k => !keys.Contains(k));
            foreach (string gone in _later.Keys.Where(k => !keys.Contains(k)).ToList()) _later.Remove(gone);
        }
    }

    /// <summary>The tray's rules: when to check, what to tell, what to fix by itself.</summary>
    public static class PrinterWatch
    {
        public static TimeSpan FirstUpdateCheck { get; } = TimeSpan.FromMinutes(10);
        public static TimeSpan UpdateEvery { get; } = TimeSpan.FromHours(6);
        public static TimeSpan NetworkCheck { get; } = TimeSpan.FromMinutes(3);
        /// <summary>How long "để sau" keeps a notice quiet.</summary>
        internal static TimeSpan LaterFor { get; } = TimeSpan.FromHours(2);
        // Findings of a printer that is only switched off or unplugged: not a fault unless jobs wait for it.
        private static readonly string[] OffCodes = { "usb-gone", "com-gone", "lan-silent", "pc-offline" };

        /// <summary>The fixes the elevated helper (FixHelper) performs.</summary>
        public static bool FixableHere(FixKind fix)
        {
            return fix == FixKind.MovePort || fix == FixKind.MoveToAddress || fix == FixKind.SetOnline
                || fix == FixKind.ClearJobs || fix == FixKind.StartSpooler || fix == FixKind.RestartDevice;
        }

        /// <summary>The fixes the tray may make by itself once the user agreed: none that throws away jobs or restarts a device.</summary>
        public static bool AutoFixable(Finding finding)
        {
            return FixableHere(finding.Fix) && finding.Fix != FixKind.ClearJobs && finding.Fix != FixKind.RestartDevice;
        }

        /// <summary>No box pops up over a full-screen program, nor while the user is away (<paramref name="idle"/> is the time since the
        /// last keyboard or mouse input), where it would time out unseen.</summary>
        public static bool ShouldStayQuiet(TimeSpan idle, bool fullScreen)
        {
            return fullScreen || idle >= TimeSpan.FromMinutes(2);
        }

        public static List<(InstalledPrinter Printer, PrinterState State)> Overview(List<InstalledPrinter> printers, HealthFacts facts)
        {
            return printers.Select(p => (p, StateOf(p, facts))).ToList();
        }

        private static PrinterState StateOf(InstalledPrinter printer, HealthFacts facts)
        {
            var findings = PrinterDoctor.Diagnose(printer, facts);
            if (findings.Any(f => f.Fix != FixKind.None)) return PrinterState.NeedsFix;
            if (findings.Any(f => OffCodes.Contains(f.Code))) return PrinterState.Off;
            // A network printer nobody knocked at yet is not known to be there.
            return PrinterDoctor.ReachTarget(printer, facts) is (string, int) t && !facts.Reachable.ContainsKey(PrinterDoctor.Key(t.Item1, t.Item2))
                ? PrinterState.Unknown : PrinterState.Ready;
        }

        /// <summary>
        /// The problems to tell the user about, one per printer and finding, that the state lets pop up: every
        /// fixable one, and a switched-off printer only while jobs wait for it.
        /// </summary>
        public static List<WatchNotice> Notices(List<InstalledPrinter> printers, HealthFacts facts, WatchState state, DateTime nowUtc)
        {
            var all = new List<WatchNotice>();
            foreach (var printer in printers)
            {
                int jobs = facts.Queues.Where(q => printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase)).Sum(q => q.Jobs);
                foreach (var finding in PrinterDoctor.Diagnose(printer, facts).Where(f => f.Fix != FixKind.None || jobs > 0))
                    all.Add(new WatchNotice
                    {
                        Key = printer.MainQueue + "|" + finding.Code, Finding = finding, Printer = printer,
                        WaitingJobs = jobs, FixHere = FixableHere(finding.Fix)
                    });
            }
            state.KeepOnly(all.Select(n => n.Key).ToList());
            return all.Where(n => state.MayShow(n.Key, nowUtc)).ToList();
        }

        /// <summary>One line of the incident log.</summary>
        public static JObject IncidentLine(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, string detail, DateTime nowUtc)
        {
            return new JObject
            {
                ["at"] = nowUtc.ToString("o"), ["printer"] = notice.Printer.Name, ["queue"] = notice.Printer.MainQueue,
                ["code"] = notice.Finding.Code, ["problem"] = notice.Finding.Problem, ["choice"] = choice,
                ["fixed"] = fixedOk, ["printOk"] = printOk, ["detail"] = detail
            };
        }

        /// <summary>The usage event of an incident: no names, only what happened.</summary>
        public static JObject IncidentEvent(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, double seconds, bool auto)
        {
            return new JObject
            {
                ["code"] = notice.Finding.Code, ["fix"] = notice.Finding.Fix.ToString(), ["choice"] = choice, ["fixed"] = fixedOk,
                ["printOk"] = printOk, ["seconds"] = Math.Round(seconds, 1), ["auto"] = auto, ["jobs"] = notice.WaitingJobs
            };
        }
}
}
