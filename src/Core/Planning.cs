using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
                             SetupState state, bool preselected, string portAddress, CloudMatch cloud = null, bool onboard = false)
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
            Onboard = onboard;
        }

        public SetupKind Kind { get; }
        public string PrinterName { get; }
        /// <summary>"usb", "lan", "com", "bluetooth" or "file" (a vendor installer).</summary>
        public string Connection { get; }
        /// <summary>The network address, for a network printer.</summary>
        public string Address { get; }
        public string PortName { get; }
        public string InfPath { get; }
        public DriverCandidate Driver { get; }
        /// <summary>Where the driver comes from: "usb" (a removable drive), "folder", "cloud", "windows", "ipp".</summary>
        public string DriverSource { get; }
        public string InstallerPath { get; }
        public string Hint { get; }
        public SetupState State { get; }
        public bool Preselected { get; }
        /// <summary>The address a new TCP/IP port is made for.</summary>
        public string PortAddress { get; }
        public CloudMatch Cloud { get; }
        /// <summary>A COM port on the board, shown only on request.</summary>
        public bool Onboard { get; }

        /// <summary>A network device that gave no printer name.</summary>
        public bool Unidentified
        {
            get { return Connection == "lan" && StandaloneSetup.IsUnidentified(PrinterName); }
        }
    }

    /// <summary>A model an .inf on a disk or folder declares.</summary>
    public sealed class LocalModel
    {
        /// <summary>The model name, which is also the printer driver's name.</summary>
        public string Name { get; set; }
        public string Vendor { get; set; }
        public List<string> HardwareIds { get; set; } = new List<string>();
        public string InfPath { get; set; }
        /// <summary>"folder" for the chosen folder, "usb" for a removable drive.</summary>
        public string Source { get; set; }
    }

    /// <summary>A maker's installer program found on a disk or folder.</summary>
    public sealed class LocalInstaller
    {
        public string Path { get; set; }
        public string Source { get; set; }
    }

    public sealed class LocalScanResult
    {
        public List<LocalModel> Models { get; set; } = new List<LocalModel>();
        public List<LocalInstaller> Installers { get; set; } = new List<LocalInstaller>();
        public int InfFiles { get; set; }
        public List<string> Roots { get; set; } = new List<string>();
    }

    /// <summary>Finds drivers (.inf) and makers' installers in the chosen folder and on removable drives.</summary>
    public static class LocalDriverScan
    {
        // File names are matched without regard to case, as Windows does.
        private static readonly Regex InfName = new Regex(@"\.inf$", RegexOptions.IgnoreCase);
        private static readonly Regex InstallerName = new Regex(@"^(setup|install).*\.exe$|\.msi$", RegexOptions.IgnoreCase);

        public static LocalScanResult Scan(string folder, bool is64Bit)
        {
            var result = new LocalScanResult();
            var roots = new List<(string Path, string Source)>();
            if (folder != null && Directory.Exists(folder)) roots.Add((folder, "folder"));
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady))
                roots.Add((drive.RootDirectory.FullName, "usb"));
            foreach (var (root, source) in roots)
            {
                result.Roots.Add(root);
                foreach (string inf in Files(root, InfName, 4))
                {
                    result.InfFiles++;
                    result.Models.AddRange(InfModels(inf, is64Bit).Select(m => { m.Source = source; return m; }));
                }
                result.Installers.AddRange(Files(root, InstallerName, 2).Select(path => new LocalInstaller { Path = path, Source = source }));
            }
            return result;
        }

        /// <summary>The printer models an .inf declares for this architecture, with their hardware IDs.</summary>
        internal static List<LocalModel> InfModels(string infPath, bool is64Bit)
        {
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> current = null;
            foreach (string raw in File.ReadAllLines(infPath))
            {
                string line = raw.Split(';')[0].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) sections[line.Trim('[', ']').Trim()] = current = new List<string>();
                else if (line.Length > 0) current?.Add(line);
            }
            var strings = (sections.TryGetValue("Strings", out var s) ? s : new List<string>())
                .Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First()[1].Trim().Trim('"'), StringComparer.OrdinalIgnoreCase);
            string Text(string value)
            {
                value = value.Trim().Trim('"');
                return value.StartsWith("%") && value.EndsWith("%") && strings.TryGetValue(value.Trim('%'), out string t) ? t : value;
            }
            var models = new List<LocalModel>();
            foreach (string maker in sections.TryGetValue("Manufacturer", out var m) ? m : new List<string>())
            {
                var parts = maker.Split(new[] { '=' }, 2);
                if (parts.Length < 2) continue;
                var decor = parts[1].Split(',').Select(d => d.Trim()).ToList();
                // [Models] is for every architecture; [Models.NTamd64] / [Models.NTx86] only for its own.
                var names = new List<string> { decor[0] };
                names.AddRange(decor.Skip(1).Where(d => d.StartsWith(is64Bit ? "NTamd64" : "NTx86", StringComparison.OrdinalIgnoreCase))
                                    .Select(d => decor[0] + "." + d));
                foreach (string name in names)
                    foreach (string entry in sections.TryGetValue(name, out var lines) ? lines : new List<string>())
                    {
                        var model = entry.Split(new[] { '=' }, 2);
                        if (model.Length < 2) continue;
                        models.Add(new LocalModel
                        {
                            Name = Text(model[0]), Vendor = Text(parts[0]), InfPath = infPath,
                            HardwareIds = model[1].Split(',').Skip(1).Select(id => id.Trim()).Where(id => id.Length > 0).ToList()
                        });
                    }
            }
            return models;
        }

        private static IEnumerable<string> Files(string root, Regex name, int depth)
        {
            IEnumerable<string> here;
            try { here = Directory.GetFiles(root).Where(f => name.IsMatch(Path.GetFileName(f))).ToList(); }
            catch (Exception) { yield break; }
            foreach (string file in here) yield return file;
            if (depth <= 1) yield break;
            string[] folders;
            try { folders = Directory.GetDirectories(root); }
            catch (Exception) { yield break; }
            foreach (string sub in folders)
                foreach (string file in Files(sub, name, depth - 1)) yield return file;
        }
    }

    /// <summary>What the planner needs beside the survey.</summary>
    public sealed class PlanInputs
    {
        public List<LocalModel> Models { get; set; } = new List<LocalModel>();
        public List<LocalInstaller> Installers { get; set; } = new List<LocalInstaller>();
        public List<SerialDevice> Serial { get; set; } = new List<SerialDevice>();
        /// <summary>Ports that installed queues already print to.</summary>
        public List<string> UsedPorts { get; set; } = new List<string>();
        public IReadOnlyDictionary<string, CloudMatch> Cloud { get; set; } = new Dictionary<string, CloudMatch>();
        public HardwareIdMap HardwareIds { get; set; } = new HardwareIdMap();
    }

    /// <summary>Turns a survey of the machine into a plan of what to install.</summary>
    public static class StandaloneSetup
    {
        /// <summary>The driver Windows has for a printer that only takes plain text, as a serial receipt printer does.</summary>
        public const string TextDriver = "Generic / Text Only";
        /// <summary>A local model matched by name counts as sure from this score up.</summary>
        private const double SureScore = 0.9;

        /// <summary>
        /// One proposal per survey candidate (USB printers, COM ports, network printers), per serial cable
        /// still without its driver, and per maker's installer found on a disk.
        /// </summary>
        public static List<SetupProposal> Plan(JObject survey, PlanInputs inputs)
        {
            var plan = new List<SetupProposal>();
            var used = new HashSet<string>(inputs.UsedPorts.Select(p => p.TrimEnd(':')), StringComparer.OrdinalIgnoreCase);
            foreach (JObject row in Candidates(survey))
            {
                string source = (string)row["source"];
                string port = (string)row["port"];
                if (source == "usb")
                {
                    // A USB printer whose port an installed queue prints to is that printer.
                    if (port != null && used.Contains(port)) continue;
                    string name = NameOf(row);
                    var ids = row["hardwareIds"]?.ToObject<List<string>>() ?? new List<string>();
                    if (port != null && inputs.HardwareIds.TryGetValue(port, out var known)) ids = ids.Union(known).ToList();
                    plan.Add(ForPrinter(name, "usb", null, port, null, ids, inputs, port == null ? SetupState.NeedsPort : (SetupState?)null));
                }
                else if (source == "com")
                {
                    if (used.Contains(port)) continue;
                    bool onboard = (bool?)row["onboard"] ?? false;
                    // Nothing on a serial line says what is there: a receipt printer on plain text, the usual case.
                    plan.Add(new SetupProposal(SetupKind.Printer, GenericReceiptQueueName(80) + " (" + port + ")", "com", null, port + ":", null,
                        new DriverCandidate(TextDriver, null, 1, bundled: true), "windows", null, null, SetupState.Ready, !onboard, null,
                        onboard: onboard));
                }
                else if (source == "lan")
                {
                    string address = (string)row["address"];
                    plan.Add(ForPrinter(NameOf(row), "lan", address, "IP_" + address, address, new List<string>(), inputs,
                        (string)row["name"] != null ? (SetupState?)null : SetupState.NeedsDriver));
                }
            }
            foreach (SerialDevice cable in inputs.Serial.Where(d => !d.Working && !d.Onboard))
            {
                LocalModel model = inputs.Models.FirstOrDefault(m => m.HardwareIds.Intersect(cable.HardwareIds, StringComparer.OrdinalIgnoreCase).Any());
                plan.Add(new SetupProposal(SetupKind.SerialDriver, cable.Name ?? cable.HardwareIds.FirstOrDefault(), "com", null, null,
                    model?.InfPath, model == null ? null : new DriverCandidate(model.Name, model.Vendor, 1, bundled: true), model?.Source,
                    null, cable.HardwareIds.FirstOrDefault(), model == null ? SetupState.NeedsDriver : SetupState.Ready, model != null, null));
            }
            foreach (LocalInstaller installer in inputs.Installers)
                plan.Add(new SetupProposal(SetupKind.VendorInstaller, Path.GetFileName(installer.Path), "file", null, null, null, null,
                    installer.Source, installer.Path, Path.GetDirectoryName(installer.Path), SetupState.Ready, false, null));
            return plan;
        }

        /// <summary>A printer's proposal: a driver from the disk (by hardware ID, then by name) or from the catalogue.</summary>
        private static SetupProposal ForPrinter(string name, string connection, string address, string port, string portAddress,
                                                List<string> ids, PlanInputs inputs, SetupState? forced)
        {
            LocalModel byId = inputs.Models.FirstOrDefault(m => m.HardwareIds.Intersect(ids, StringComparer.OrdinalIgnoreCase).Any());
            var byName = inputs.Models.Select(m => (Model: m, Score: NameScore(name, m.Name))).OrderByDescending(m => m.Score).FirstOrDefault();
            inputs.Cloud.TryGetValue(name, out CloudMatch cloud);
            if (forced == null && (byId != null || byName.Score >= SureScore || (cloud == null && byName.Score >= 0.5)))
            {
                // A disk driver by hardware ID or a close name is sure; a loose name match only when the catalogue has nothing.
                LocalModel local = byId ?? byName.Model;
                double score = byId != null ? 1 : byName.Score;
                bool sure = score >= SureScore;
                // A printer that gave no name takes its driver's: a queue under the bracketed stand-in reads as a wrong install.
                return new SetupProposal(SetupKind.Printer, IsUnidentified(name) ? local.Name : name, connection, address, port, local.InfPath,
                    new DriverCandidate(local.Name, local.Vendor, score, bundled: true), local.Source, null, null,
                    sure ? SetupState.Ready : SetupState.Candidate, sure, portAddress);
            }
            if (forced == null && cloud != null)
            {
                bool sure = cloud.Certain || cloud.IsGeneric;
                return new SetupProposal(SetupKind.Printer, name, connection, address, port, null,
                    new DriverCandidate(cloud.DisplayName, cloud.Vendor, cloud.Score, bundled: false), "cloud", null, null,
                    sure ? SetupState.Ready : SetupState.Candidate, cloud.Certain, portAddress, cloud);
            }
            return new SetupProposal(SetupKind.Printer, name, connection, address, port, null, null, null, null,
                ids.FirstOrDefault(), forced ?? SetupState.NeedsDriver, false, portAddress);
        }

        /// <summary>Adds the network printers not yet in the survey nor printed to; returns how many were added.</summary>
        public static int AddLanPrinters(JObject survey, IEnumerable<LanFound> found, ICollection<string> usedHosts)
        {
            var rows = (JArray)(survey["candidates"] ?? (survey["candidates"] = new JArray()));
            int added = 0;
            foreach (LanFound printer in found)
            {
                string address = NetworkAddress.Normalize(printer.Address) ?? printer.Address;
                if (usedHosts.Contains(address) || Candidates(survey).Any(r => (string)r["address"] == address)) continue;
                // An ESC/POS printer that answers status but gives no model is still a receipt printer.
                string name = printer.Name ?? (printer.EscPos ? GenericReceiptQueueName(80) + " (" + address + ")" : null);
                rows.Add(new JObject { ["source"] = "lan", ["address"] = address, ["name"] = name, ["escPos"] = printer.EscPos, ["via"] = printer.Via, ["hint"] = printer.Hint });
                added++;
            }
            return added;
        }

        /// <summary>What to ask the catalogue: each USB printer (by hardware ID and name) and each named network printer.</summary>
        public static List<CloudQuery> CloudQueries(JObject survey, HardwareIdMap hardwareIds = null)
        {
            var queries = new List<CloudQuery>();
            foreach (JObject row in Candidates(survey))
            {
                string source = (string)row["source"];
                string port = (string)row["port"];
                if (source == "usb")
                {
                    var ids = row["hardwareIds"]?.ToObject<List<string>>() ?? new List<string>();
                    if (port != null && hardwareIds != null && hardwareIds.TryGetValue(port, out var known)) ids = ids.Union(known).ToList();
                    queries.Add(new CloudQuery(NameOf(row), (string)row["name"], ids.ToArray(), "usb"));
                }
                else if (source == "lan" && (string)row["name"] != null)
                {
                    string name = (string)row["name"];
                    queries.Add(new CloudQuery(name, (bool?)row["escPos"] == true && name.StartsWith(GenericReceiptQueueName(80)) ? "ESC/POS receipt printer" : name,
                        new string[0], "lan"));
                }
            }
            return queries;
        }

        /// <summary>A network printer that does not look like a receipt or label printer: it may speak IPP.</summary>
        public static bool WantsIpp(SetupProposal proposal)
        {
            return proposal.Connection == "lan" && !proposal.Unidentified && proposal.State != SetupState.Ready
                   && PrintSetup.UseOf(proposal.PrinterName, proposal.Driver?.Driver) == PrinterUse.Office;
        }

        /// <summary>The proposal installed through IPP at the address the printer gave; the user confirms it.</summary>
        public static SetupProposal ViaIpp(SetupProposal proposal, IppPrinter ipp)
        {
            return new SetupProposal(SetupKind.Printer, proposal.PrinterName, "lan", proposal.Address, ipp.Url, null,
                new DriverCandidate("Microsoft IPP Class Driver", null, 0.8, bundled: true), "ipp", null, ipp.MakeAndModel,
                SetupState.Candidate, false, null);
        }

        /// <summary>The stand-in name of a device that gave none: its port or address in brackets.</summary>
        public static bool IsUnidentified(string printerName)
        {
            return printerName != null && printerName.StartsWith("[") && printerName.EndsWith("]");
        }

        public static string GenericReceiptQueueName(int rollMm)
        {
            return "Máy in hóa đơn " + rollMm + "mm";
        }

        private static IEnumerable<JObject> Candidates(JObject survey)
        {
            return (survey?["candidates"] as JArray ?? new JArray()).OfType<JObject>();
        }

        private static string NameOf(JObject row)
        {
            return (string)row["name"] ?? "[" + ((string)row["port"] ?? (string)row["address"]) + "]";
        }

        /// <summary>How alike two model names are: the share of the shorter one's words (letters and digits) found in the other.</summary>
        internal static double NameScore(string a, string b)
        {
            var left = Words(a);
            var right = Words(b);
            if (left.Count == 0 || right.Count == 0) return 0;
            return (double)left.Intersect(right).Count() / Math.Min(left.Count, right.Count);
        }

        private static HashSet<string> Words(string text)
        {
            return new HashSet<string>(Regex.Matches((text ?? string.Empty).ToLowerInvariant(), "[a-z0-9]+").Cast<Match>().Select(m => m.Value));
        }
    }
}
