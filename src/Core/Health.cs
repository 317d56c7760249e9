using System;
using System.Collections.Generic;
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
        public int Jobs { get; set; }
        /// <summary>The queue's status bits as Windows reports them.</summary>
        public int? Status { get; set; }
    }

    public sealed class HealthPort
    {
        /// <summary>The address of a network port, else null.</summary>
        public string Host { get; set; }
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
        public static List<InstalledPrinter> From(JToken printers) => throw new NotImplementedException("host");

        public static string PortText(string port) => throw new NotImplementedException("host");
    }

    /// <summary>Finds what is wrong with a printer and what fixes it.</summary>
    public static class PrinterDoctor
    {
        public static (string Host, int Port)? ReachTarget(InstalledPrinter printer, HealthFacts facts) => throw new NotImplementedException("watch");

        public static (string Host, int Port)? NetworkTarget(InstalledPrinter printer, HealthFacts facts) => throw new NotImplementedException("watch");

        public static string Key(string host, int port) => throw new NotImplementedException("watch");

        public static List<Finding> Diagnose(InstalledPrinter printer, HealthFacts facts) => throw new NotImplementedException("watch");

        public static string QuickStatus(InstalledPrinter printer, HealthFacts facts) => throw new NotImplementedException("watch");

        public static ICollection<string> MovedUsbTargets(List<InstalledPrinter> installed, HealthFacts facts) => throw new NotImplementedException("watch");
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
        public void Seen(string key) => throw new NotImplementedException("watch");

        public void Later(string key, DateTime nowUtc) => throw new NotImplementedException("watch");
    }

    /// <summary>The tray's rules: when to check, what to tell, what to fix by itself.</summary>
    public static class PrinterWatch
    {
        public static TimeSpan FirstUpdateCheck { get; } = TimeSpan.FromMinutes(10);
        public static TimeSpan UpdateEvery { get; } = TimeSpan.FromHours(6);
        public static TimeSpan NetworkCheck { get; } = TimeSpan.FromMinutes(3);

        /// <summary>The fixes the elevated helper (FixHelper) performs.</summary>
        public static bool FixableHere(FixKind fix)
        {
            return fix == FixKind.MovePort || fix == FixKind.MoveToAddress || fix == FixKind.SetOnline
                || fix == FixKind.ClearJobs || fix == FixKind.StartSpooler || fix == FixKind.RestartDevice;
        }

        public static bool AutoFixable(Finding finding) => throw new NotImplementedException("watch");

        public static bool ShouldStayQuiet(TimeSpan idle, bool fullScreen) => throw new NotImplementedException("watch");

        public static List<(InstalledPrinter Printer, PrinterState State)> Overview(List<InstalledPrinter> printers, HealthFacts facts) => throw new NotImplementedException("watch");

        public static List<WatchNotice> Notices(List<InstalledPrinter> printers, HealthFacts facts, WatchState state, DateTime nowUtc) => throw new NotImplementedException("watch");

        public static JObject IncidentLine(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, string detail, DateTime nowUtc) => throw new NotImplementedException("watch");

        public static JObject IncidentEvent(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, double seconds, bool auto) => throw new NotImplementedException("watch");
    }
}
