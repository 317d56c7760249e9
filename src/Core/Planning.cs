using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public enum SetupKind
    {
        Printer,
        SerialDriver,
        VendorInstaller
    }

    /// <summary>How far a plan row is from being installed.</summary>
    public enum SetupState
    {
        /// <summary>A sure (or generic) driver: can be installed now.</summary>
        Ready,
        /// <summary>An uncertain driver match.</summary>
        Candidate,
        NeedsDriver,
        /// <summary>A USB printer with no port.</summary>
        NeedsPort
    }

    public sealed class DriverCandidate
    {
        public DriverCandidate(string driver, string vendor, double score, bool bundled)
        {
            Driver = driver;
            Vendor = vendor;
            Score = score;
            Bundled = bundled;
        }

        public string Driver { get; }
        public string Vendor { get; }
        public double Score { get; }
        /// <summary>True when the driver comes with Windows or the disk rather than a download.</summary>
        public bool Bundled { get; }
    }

    /// <summary>One row of the plan: a printer, a serial-cable driver or a vendor installer, and what to do about it.</summary>
    public sealed class SetupProposal
    {
        public SetupProposal(SetupKind kind, string printerName, string connection, string address, string portName,
                             string infPath, DriverCandidate driver, string driverSource, string installerPath, string hint,
                             SetupState state, bool preselected, string portAddress, CloudMatch cloud = null)
        {
            Kind = kind;
            PrinterName = printerName;
            Connection = connection;
            Address = address;
            PortName = portName;
            InfPath = infPath;
            Driver = driver;
            DriverSource = driverSource;
            InstallerPath = installerPath;
            Hint = hint;
            State = state;
            Preselected = preselected;
            PortAddress = portAddress;
            Cloud = cloud;
        }

        public SetupKind Kind { get; }
        public string PrinterName { get; }
        public string Connection { get; }
        /// <summary>The network address, for a network printer.</summary>
        public string Address { get; }
        public string PortName { get; }
        public string InfPath { get; }
        public DriverCandidate Driver { get; }
        public string DriverSource { get; }
        public string InstallerPath { get; }
        public string Hint { get; }
        public SetupState State { get; }
        public bool Preselected { get; }
        /// <summary>The address a new TCP/IP port is made for.</summary>
        public string PortAddress { get; }
        public CloudMatch Cloud { get; }
        /// <summary>A COM port on the board, shown only on request.</summary>
        public bool Onboard { get; set; }
        /// <summary>A network device that gave no printer name.</summary>
        public bool Unidentified { get; set; }
    }

    /// <summary>A model an .inf on a disk or folder declares.</summary>
    public sealed class LocalModel
    {
        public string Name { get; set; }
        public List<string> HardwareIds { get; set; } = new List<string>();
        public string InfPath { get; set; }
    }

    /// <summary>A maker's installer program found on a disk or folder.</summary>
    public sealed class LocalInstaller
    {
        public string Path { get; set; }
    }

    public sealed class LocalScanResult
    {
        public List<LocalModel> Models { get; set; } = new List<LocalModel>();
        public List<LocalInstaller> Installers { get; set; } = new List<LocalInstaller>();
        public int InfFiles { get; set; }
        public List<string> Roots { get; set; } = new List<string>();
    }

    /// <summary>Finds drivers on a chosen folder and on removable drives.</summary>
    public static class LocalDriverScan
    {
        public static LocalScanResult Scan(string folder, bool is64Bit) => throw new NotImplementedException("plan");
    }

    /// <summary>What the planner needs beside the survey.</summary>
    public sealed class PlanInputs
    {
        public List<LocalModel> Models { get; set; } = new List<LocalModel>();
        public List<LocalInstaller> Installers { get; set; } = new List<LocalInstaller>();
        public List<SerialDevice> Serial { get; set; } = new List<SerialDevice>();
        public List<string> UsedPorts { get; set; } = new List<string>();
        public IReadOnlyDictionary<string, CloudMatch> Cloud { get; set; } = new Dictionary<string, CloudMatch>();
        public HardwareIdMap HardwareIds { get; set; } = new HardwareIdMap();
    }

    /// <summary>Turns a survey of the machine into a plan of what to install.</summary>
    public static class StandaloneSetup
    {
        public static List<SetupProposal> Plan(JObject survey, PlanInputs inputs) => throw new NotImplementedException("plan");

        public static int AddLanPrinters(JObject survey, IEnumerable<LanFound> found, ICollection<string> usedHosts) => throw new NotImplementedException("plan");

        public static List<CloudQuery> CloudQueries(JObject survey, HardwareIdMap hardwareIds = null) => throw new NotImplementedException("plan");

        public static bool WantsIpp(SetupProposal proposal) => throw new NotImplementedException("plan");

        public static SetupProposal ViaIpp(SetupProposal proposal, IppPrinter ipp) => throw new NotImplementedException("plan");

        public static bool IsUnidentified(string printerName) => throw new NotImplementedException("plan");

        public static string GenericReceiptQueueName(int rollMm) => throw new NotImplementedException("plan");
    }
}
