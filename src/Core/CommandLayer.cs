using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>Texts of the Core layer: the program points this at its language files.</summary>
    public static class CoreText
    {
        public static Func<string, string> Translate { get; set; } = key => null;

        /// <summary>The text of <paramref name="key"/> with its placeholders filled; the key itself when it has no text.</summary>
        public static string Format(string key, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, Translate(key) ?? key, args);
        }
    }

    /// <summary>An expected failure of a Windows command, with a code the window can translate.</summary>
    public sealed class CommandException : Exception
    {
        public CommandException(string message, string errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }

        /// <summary>The code's text in the current language (key "error.CODE"; the code itself when there is none), with the detail after it.</summary>
        public static CommandException Coded(string errorCode, string detail)
        {
            string text = CoreText.Translate("error." + errorCode);
            if (string.IsNullOrEmpty(text)) text = errorCode;
            return new CommandException(string.IsNullOrEmpty(detail) ? text : text + " (" + detail + ")", errorCode);
        }
    }

    /// <summary>
    /// Runs a PowerShell script text with the executable the setting CAIMAYIN_POWERSHELL names (default
    /// powershell.exe) and reads its answer as JSON from standard output. Values go to the script as data
    /// (JSON in the environment variable CAIMAYIN_ARGS, read into <c>$a</c>), never spliced into its text.
    /// </summary>
    public sealed class PowerShellRunner
    {
        private const string Prologue =
            "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'\n" +
            "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" +
            "$a = if ($env:CAIMAYIN_ARGS) { $env:CAIMAYIN_ARGS | ConvertFrom-Json } else { $null }\n" +
            "try {\n";
        // A failure is written to standard error as one JSON line the caller can read.
        private const string Epilogue =
            "\n} catch {\n" +
            "  [Console]::Error.WriteLine((@{ error = $_.Exception.Message; category = [string]$_.CategoryInfo.Category } | ConvertTo-Json -Compress))\n" +
            "  exit 1\n}\n";

        private static string Executable
        {
            get { return Environment.GetEnvironmentVariable("CAIMAYIN_POWERSHELL") ?? "powershell.exe"; }
        }

        /// <summary>
        /// Runs the script with its arguments; returns the JSON it printed, or null when it printed nothing.
        /// A failure throws CommandException: <paramref name="notFoundCode"/> when what the script acts on
        /// does not exist, ACCESS_DENIED, POWERSHELL_FAILED, POWERSHELL_MISSING, POWERSHELL_TIMEOUT or BAD_OUTPUT.
        /// </summary>
        public async Task<JToken> RunAsync(string script, object args = null, string notFoundCode = "POWERSHELL_FAILED",
                                           int timeoutMs = 60000)
        {
            var start = new ProcessStartInfo
            {
                FileName = Executable,
                // The script goes as UTF-16LE Base64, the form -EncodedCommand takes, so no quoting can break it.
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                            + Convert.ToBase64String(Encoding.Unicode.GetBytes(Prologue + script + Epilogue)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            start.EnvironmentVariables["CAIMAYIN_ARGS"] = JsonConvert.SerializeObject(args ?? new object());
            Process process;
            try { process = Process.Start(start); }
            catch (Win32Exception ex) { throw new CommandException(Executable + ": " + ex.Message, "POWERSHELL_MISSING"); }
            using (process)
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                bool exited = await Task.Run(() => process.WaitForExit(timeoutMs)).ConfigureAwait(false);
                if (!exited)
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new CommandException("PowerShell ran longer than " + timeoutMs / 1000 + " s and was stopped.", "POWERSHELL_TIMEOUT");
                }
                string text = (await output.ConfigureAwait(false)).Trim();
                string error = (await errors.ConfigureAwait(false)).Trim();
                if (process.ExitCode != 0) throw Failure(error, notFoundCode);
                if (text.Length == 0) return null;
                try { return JToken.Parse(text); }
                catch (JsonException) { throw new CommandException("PowerShell answered: " + text, "BAD_OUTPUT"); }
            }
        }

        private static CommandException Failure(string error, string notFoundCode)
        {
            // The last line is the epilogue's JSON; anything else is PowerShell's own complaint.
            string line = error.Split('\n').Last().Trim();
            try
            {
                var record = JObject.Parse(line);
                string category = record["category"]?.ToString();
                string code = category == "ObjectNotFound" ? notFoundCode
                            : category == "PermissionDenied" ? "ACCESS_DENIED" : "POWERSHELL_FAILED";
                return new CommandException(record["error"]?.ToString(), code);
            }
            catch (JsonException)
            {
                return new CommandException(error.Length > 0 ? error : "PowerShell failed.", "POWERSHELL_FAILED");
            }
        }
    }

    /// <summary>A serial device: a COM port, or a USB-serial cable (working or still without its driver).</summary>
    public sealed class SerialDevice
    {
        public string Name { get; set; }
        /// <summary>The PnP instance ID; a Bluetooth link's carries the remote device's address.</summary>
        public string Device { get; set; }
        /// <summary>The COM port ("COM3") when the device has one working.</summary>
        public string Port { get; set; }
        public List<string> HardwareIds { get; set; } = new List<string>();
        /// <summary>A COM port on the board rather than a cable.</summary>
        public bool Onboard { get; set; }
        /// <summary>False when Windows has no working driver for it.</summary>
        public bool Working { get; set; }
    }

    /// <summary>Hardware IDs of the present USB printer devices, by the USB port they sit on.</summary>
    public sealed class HardwareIdMap : Dictionary<string, List<string>>
    {
        public HardwareIdMap() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>
    /// Every operation the program does to Windows: each a short script of Windows' own cmdlets
    /// (PrintManagement, PnpDevice, CIM, services), plus the reading of its answer.
    /// </summary>
    public sealed class CommandHandlers
    {
        // The present USB printer devices: the name the device reports (null when none), the USB port
        // it sits on, its hardware IDs and when it was first installed.
        private const string UsbPrintersScript =
            "$usb = @(Get-PnpDevice -PresentOnly -Class Printer | Where-Object { $_.InstanceId -like 'USBPRINT\\*' } | ForEach-Object {\n" +
            "  [pscustomobject]@{ source = 'usb'; device = $_.InstanceId; status = $_.Status; hardwareIds = @($_.HardwareID)\n" +
            "    name = (Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName 'DEVPKEY_Device_BusReportedDeviceDesc').Data\n" +
            "    port = (Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName 'DEVPKEY_Device_LocationInfo').Data\n" +
            "    installed = [string](Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName 'DEVPKEY_Device_FirstInstallDate').Data } })\n";

        // The present serial ports and the USB devices that have no working driver and are no printers
        // (a USB-serial cable before its driver is installed).
        private const string SerialScript =
            "$serial = @(Get-PnpDevice -PresentOnly | Where-Object { $_.Class -eq 'Ports' -or ($_.Status -ne 'OK' -and $_.InstanceId -like 'USB\\*' -and @($_.CompatibleID) -notcontains 'USB\\Class_07') } | ForEach-Object {\n" +
            "  $port = if ($_.FriendlyName -match '\\((COM\\d+)\\)') { $Matches[1] } else { $null }\n" +
            "  [pscustomobject]@{ name = $_.FriendlyName; device = $_.InstanceId; port = $port; hardwareIds = @($_.HardwareID); onboard = ($_.InstanceId -like 'ACPI\\*'); working = ($_.Status -eq 'OK' -and $port -ne $null) } })\n";

        // pnputil adds the package to the driver store and installs it on the present devices it fits; the signer of
        // its security catalogue is read; with a driver name, that printer driver is installed from the store, also
        // when no device matched (259), so a printer can still be added with it.
        private const string InstallInfScript =
            "$out = @(pnputil /add-driver $a.inf /install); $code = $LASTEXITCODE\n" +
            "$signer = if ($a.catalog) { $s = Get-AuthenticodeSignature -FilePath $a.catalog; [string]$s.SignerCertificate.Subject + ' (' + $s.Status + ')' } else { $null }\n" +
            "$installed = $false\n" +
            "if ($a.driver -and @(0, 259, 3010) -contains $code) { Add-PrinterDriver -Name $a.driver; $installed = [bool](Get-PrinterDriver -Name $a.driver -ErrorAction SilentlyContinue) }\n" +
            "@{ exitCode = $code; signer = $signer; installed = $installed; output = ($out -join \"`n\") } | ConvertTo-Json -Compress";

        private readonly PowerShellRunner _runner;

        public CommandHandlers(PowerShellRunner runner)
        {
            _runner = runner;
        }

        /// <summary>Who signed each driver package installed in this run.</summary>
        public List<string> PublisherNotes { get; } = new List<string>();

        /// <summary>True when a TCP connection to host:port opens within the time.</summary>
        public static async Task<bool> CanConnectAsync(string host, int port, int timeoutMs)
        {
            using (TcpClient client = await PosPrinterScan.ConnectAsync(host, port, timeoutMs).ConfigureAwait(false)) return client != null;
        }

        /// <summary>The installed queues: <c>{"printers":[{Name, DriverName, PortName, PrinterStatus, JobCount}]}</c>.</summary>
        public async Task<JObject> DetectPrintersAsync()
        {
            var rows = await RunAsync(
                "ConvertTo-Json -Depth 3 -Compress -InputObject @(Get-Printer | ForEach-Object { [pscustomobject]@{ Name = $_.Name; DriverName = $_.DriverName; PortName = $_.PortName; PrinterStatus = [int]$_.PrinterStatus; JobCount = [int]$_.JobCount } })").ConfigureAwait(false);
            return new JObject { ["printers"] = rows ?? new JArray() };
        }

        /// <summary>
        /// The survey of printers that could be installed: <c>{"candidates":[…]}</c>, one row per present USB
        /// printer device — <c>source</c> "usb", <c>name</c> (the model the device reports, null when it reports
        /// none), <c>port</c> (its USB port, e.g. "USB002"), <c>hardwareIds</c>, <c>device</c> (the PnP instance) —
        /// and one per serial port — <c>source</c> "com", <c>name</c>, <c>port</c> ("COM1"), <c>hardwareIds</c>,
        /// <c>onboard</c> (true for a COM port on the board); a Bluetooth link's COM port is left to the Bluetooth path.
        /// Network candidates are added later (AddLanPrinters).
        /// </summary>
        public async Task<JObject> DiscoverPrintersAsync()
        {
            var rows = (JArray)await RunAsync(UsbPrintersScript + SerialScript +
                "ConvertTo-Json -Depth 4 -Compress -InputObject (@($usb | Select-Object source, name, port, hardwareIds, device) + @($serial | Where-Object { $_.port -and $_.device -notlike 'BTHENUM\\*' } | ForEach-Object { [pscustomobject]@{ source = 'com'; name = $_.name; port = $_.port; hardwareIds = $_.hardwareIds; onboard = $_.onboard } }))").ConfigureAwait(false);
            return new JObject { ["candidates"] = rows ?? new JArray() };
        }

        /// <summary>The serial ports and the USB-serial cables, working or still without a driver.</summary>
        public async Task<List<SerialDevice>> ListSerialDevicesAsync()
        {
            var rows = await RunAsync(SerialScript + "ConvertTo-Json -Depth 3 -Compress -InputObject $serial").ConfigureAwait(false);
            return (rows ?? new JArray()).Select(r => r.ToObject<SerialDevice>()).ToList();
        }

        /// <summary>The hardware IDs of the present USB printers, by their USB port.</summary>
        public async Task<HardwareIdMap> ReadPrinterHardwareIdsAsync()
        {
            var map = new HardwareIdMap();
            foreach (JToken row in await UsbPrintersAsync().ConfigureAwait(false))
                if (row["port"]?.Type == JTokenType.String) map[(string)row["port"]] = row["hardwareIds"].ToObject<List<string>>();
            return map;
        }

        /// <summary>When each present USB printer (by the name it reports) was first installed.</summary>
        public async Task<Dictionary<string, DateTime>> ReadUsbPrinterInstallDatesAsync()
        {
            var dates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken row in await UsbPrintersAsync().ConfigureAwait(false))
                if (row["name"]?.Type == JTokenType.String && DateTime.TryParse((string)row["installed"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime at))
                    dates[(string)row["name"]] = at;
            return dates;
        }

        private async Task<JArray> UsbPrintersAsync()
        {
            return (JArray)await RunAsync(UsbPrintersScript + "ConvertTo-Json -Depth 3 -Compress -InputObject $usb").ConfigureAwait(false) ?? new JArray();
        }

        /// <summary>
        /// What Windows says about the printers now: the spooler, each queue (port, status bits, offline,
        /// jobs), each port (its host, whether a device is present on it), the present USB printers by port and
        /// the present COM ports. With <paramref name="withWifi"/> also whether the PC is on a network at all.
        /// </summary>
        public async Task<HealthFacts> ReadPrinterHealthAsync(bool withWifi)
        {
            var answer = (JObject)await RunAsync(UsbPrintersScript + SerialScript +
                "$spooler = [string](Get-Service -Name Spooler).Status\n" +
                "$queues = @(); $ports = @()\n" +
                "if ($spooler -eq 'Running') {\n" +
                "  $offline = @{}; Get-CimInstance -ClassName Win32_Printer | ForEach-Object { $offline[$_.Name] = [bool]$_.WorkOffline }\n" +
                "  $queues = @(Get-Printer | ForEach-Object { [pscustomobject]@{ name = $_.Name; port = $_.PortName; driver = $_.DriverName; status = [int]$_.PrinterStatus; jobs = [int]$_.JobCount; offline = [bool]$offline[$_.Name] } })\n" +
                "  $ports = @(Get-PrinterPort | ForEach-Object { [pscustomobject]@{ name = $_.Name; host = $_.PrinterHostAddress } })\n" +
                "}\n" +
                "$network = if ($a.withWifi) { [bool](@(Get-NetAdapter -Physical | Where-Object Status -eq 'Up').Count) } else { $null }\n" +
                "@{ spooler = $spooler; queues = $queues; ports = $ports; usb = $usb; serial = $serial; network = $network } | ConvertTo-Json -Depth 4 -Compress",
                new { withWifi }).ConfigureAwait(false);
            var facts = new HealthFacts
            {
                SpoolerRunning = (string)answer["spooler"] == "Running",
                NetworkUp = (bool?)answer["network"],
                Queues = answer["queues"].Select(q => new HealthQueue
                {
                    Name = (string)q["name"], Port = (string)q["port"], Driver = (string)q["driver"],
                    Status = (int?)q["status"], Jobs = (int)q["jobs"], Offline = (bool)q["offline"]
                }).ToList(),
            };
            foreach (JToken usb in answer["usb"])
                if (usb["port"]?.Type == JTokenType.String) facts.UsbPrinters[(string)usb["port"]] = usb.ToObject<UsbDevice>();
            foreach (JToken serial in answer["serial"])
                if (serial["port"]?.Type == JTokenType.String && (bool)serial["working"]) facts.ComPorts.Add((string)serial["port"]);
            foreach (JToken port in answer["ports"])
            {
                string name = (string)port["name"];
                string com = name.TrimEnd(':');
                facts.Ports[name] = new HealthPort
                {
                    Host = string.IsNullOrEmpty((string)port["host"]) ? null : (string)port["host"],
                    DevicePresent = facts.UsbPrinters.ContainsKey(name) || facts.ComPorts.Contains(com, StringComparer.OrdinalIgnoreCase)
                };
            }
            return facts;
        }

        /// <summary>The default printer's name; null when there is none.</summary>
        public async Task<string> ReadDefaultPrinterAsync()
        {
            return (string)await RunAsync(
                "@(Get-CimInstance -ClassName Win32_Printer | Where-Object Default | ForEach-Object Name) | Select-Object -First 1 | ConvertTo-Json -Compress").ConfigureAwait(false);
        }

        public Task SetDefaultPrinterAsync(string queue)
        {
            return RunAsync(
                "$p = @(Get-CimInstance -ClassName Win32_Printer | Where-Object Name -eq $a.queue)\n" +
                "if ($p.Count -eq 0) { Write-Error -Message ('No printer ' + $a.queue) -Category ObjectNotFound }\n" +
                "$p | Invoke-CimMethod -MethodName SetDefaultPrinter | Out-Null", new { queue }, "PRINTER_NOT_FOUND");
        }

        /// <summary>Makes the COM port a printer port when Windows has none of that name yet.</summary>
        public Task EnsureComPortAsync(string port)
        {
            return RunAsync("if (-not (Get-PrinterPort -Name $a.port -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $a.port }", new { port });
        }

        public Task ChangePrinterPortAsync(string queue, string port)
        {
            return RunAsync("Set-Printer -Name $a.queue -PortName $a.port", new { queue, port }, "PRINTER_NOT_FOUND");
        }

        /// <summary>Takes the queue out of "use offline" and resumes it.</summary>
        public Task SetPrinterOnlineAsync(string queue)
        {
            return RunAsync(
                "$p = @(Get-CimInstance -ClassName Win32_Printer | Where-Object Name -eq $a.queue)\n" +
                "if ($p.Count -eq 0) { Write-Error -Message ('No printer ' + $a.queue) -Category ObjectNotFound }\n" +
                "$p | Set-CimInstance -Property @{ WorkOffline = $false }\n" +
                "$p | Invoke-CimMethod -MethodName Resume | Out-Null", new { queue }, "PRINTER_NOT_FOUND");
        }

        public Task ClearPrintQueueAsync(string queue)
        {
            return RunAsync("Get-PrintJob -PrinterName $a.queue | Remove-PrintJob", new { queue }, "PRINTER_NOT_FOUND");
        }

        public Task StartSpoolerAsync()
        {
            return RunAsync("Start-Service -Name Spooler");
        }

        public Task RestartSpoolerAsync()
        {
            return RunAsync("Restart-Service -Name Spooler -Force");
        }

        /// <summary>Turns the PnP device off and on again.</summary>
        public Task RestartDeviceAsync(string target)
        {
            return RunAsync(
                "Disable-PnpDevice -InstanceId $a.target -Confirm:$false\nEnable-PnpDevice -InstanceId $a.target -Confirm:$false",
                new { target }, "DEVICE_NOT_FOUND");
        }

        public Task ChangePrinterDriverAsync(string queue, string driverName)
        {
            return RunAsync("Set-Printer -Name $a.queue -DriverName $a.driver", new { queue, driver = driverName }, "DRIVER_NOT_FOUND");
        }

        public Task RemovePrinterAsync(string queue)
        {
            return RunAsync("Remove-Printer -Name $a.queue", new { queue }, "PRINTER_NOT_FOUND");
        }

        public Task RenamePrinterAsync(string queue, string newName)
        {
            return RunAsync("Rename-Printer -Name $a.queue -NewName $a.newName", new { queue, newName }, "PRINTER_NOT_FOUND");
        }

        /// <summary>A second queue on the same driver and port.</summary>
        public Task DuplicatePrinterAsync(string queue, string copyName)
        {
            return RunAsync(
                "$p = Get-Printer -Name $a.queue\nAdd-Printer -Name $a.copyName -DriverName $p.DriverName -PortName $p.PortName",
                new { queue, copyName }, "PRINTER_NOT_FOUND");
        }

        /// <summary>
        /// Adds the queue; first the TCP/IP port when given a <paramref name="portAddress"/>.
        /// <c>alreadyPresent</c> is true when a queue of that name existed, which is left as it is.
        /// </summary>
        public async Task<JObject> AddPrinterAsync(string name, string port, string driverName, string portAddress)
        {
            var answer = await RunAsync(
                "if ($a.portAddress -and -not (Get-PrinterPort -Name $a.port -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $a.port -PrinterHostAddress $a.portAddress }\n" +
                "if (Get-Printer -Name $a.name -ErrorAction SilentlyContinue) { @{ alreadyPresent = $true } | ConvertTo-Json -Compress; return }\n" +
                // A driver from a disk is in the driver store only; the spooler takes it in now.
                "if (-not (Get-PrinterDriver -Name $a.driver -ErrorAction SilentlyContinue)) { Add-PrinterDriver -Name $a.driver }\n" +
                "Add-Printer -Name $a.name -DriverName $a.driver -PortName $a.port\n" +
                "@{ alreadyPresent = $false } | ConvertTo-Json -Compress",
                new { name, port, driver = driverName, portAddress }, "DRIVER_NOT_FOUND").ConfigureAwait(false);
            return (JObject)answer;
        }

        /// <summary>Adds a queue for an IPP printer at its URI; <c>driver</c> is the driver Windows chose.</summary>
        public async Task<JObject> AddIppPrinterAsync(string name, string portName)
        {
            return (JObject)await RunAsync(
                "Add-Printer -Name $a.name -IppURL $a.url\n@{ driver = (Get-Printer -Name $a.name).DriverName } | ConvertTo-Json -Compress",
                new { name, url = portName }).ConfigureAwait(false);
        }

        /// <summary>A scheduled task that runs <paramref name="program"/> with the highest rights, at no set time.</summary>
        public Task RegisterTaskAsync(string name, string program, string arguments)
        {
            return RunAsync(
                "$action = New-ScheduledTaskAction -Execute $a.program -Argument $a.arguments\n" +
                "$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -RunLevel Highest\n" +
                "Register-ScheduledTask -TaskName $a.name -Action $action -Principal $principal -Force | Out-Null",
                new { name, program, arguments });
        }

        public Task UnregisterTaskAsync(string name)
        {
            return RunAsync("Unregister-ScheduledTask -TaskName $a.name -Confirm:$false -ErrorAction SilentlyContinue", new { name });
        }

        public Task StartTaskAsync(string name)
        {
            return RunAsync("Start-ScheduledTask -TaskName $a.name", new { name });
        }

        private Task<JToken> RunAsync(string script, object args = null, string notFoundCode = "POWERSHELL_FAILED")
        {
            return _runner.RunAsync(script, args, notFoundCode);
        }

        /// <summary>The IPv4 neighbours Windows knows (the ARP table), unreachable ones left out.</summary>
        public async Task<List<string>> ReadArpHostsAsync()
        {
            var rows = await RunAsync(
                "ConvertTo-Json -Compress -InputObject @(Get-NetNeighbor -AddressFamily IPv4 | Where-Object { $_.State -ne 'Unreachable' } | ForEach-Object IPAddress)").ConfigureAwait(false);
            return (rows ?? new JArray()).Select(r => (string)r).ToList();
        }

        /// <summary>The wired adapter that is up, with its IPv4 address; null when the PC has none.</summary>
        public async Task<WiredAdapter> ReadWiredAdapterAsync()
        {
            var row = await RunAsync(
                "$nic = Get-NetAdapter -Physical | Where-Object { $_.Status -eq 'Up' -and $_.MediaType -eq '802.3' } | Select-Object -First 1\n" +
                "if ($nic) { $ip = Get-NetIPAddress -InterfaceIndex $nic.ifIndex -AddressFamily IPv4 | Select-Object -First 1\n" +
                "  ConvertTo-Json -Compress -InputObject @{ Index = $nic.ifIndex; Name = $nic.Name; Address = $ip.IPAddress } }").ConfigureAwait(false);
            return row?.ToObject<WiredAdapter>();
        }

        /// <summary>Borrows an address on another subnet for the wired adapter, to reach a printer left there.</summary>
        public Task AddTemporaryAddressAsync(int adapterIndex, string address)
        {
            return RunAsync("New-NetIPAddress -InterfaceIndex $a.index -IPAddress $a.address -PrefixLength 24 -SkipAsSource $true | Out-Null",
                new { index = adapterIndex, address });
        }

        public Task RemoveTemporaryAddressAsync(int adapterIndex, string address)
        {
            return RunAsync("Remove-NetIPAddress -InterfaceIndex $a.index -IPAddress $a.address -Confirm:$false", new { index = adapterIndex, address });
        }

        /// <summary>Points the queue at a TCP/IP port for the address (made when missing).</summary>
        public Task MovePrinterToAddressAsync(string queue, string address)
        {
            return RunAsync(
                "$port = 'IP_' + $a.address\n" +
                "if (-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $port -PrinterHostAddress $a.address }\n" +
                "Set-Printer -Name $a.queue -PortName $port", new { queue, address }, "PRINTER_NOT_FOUND");
        }

        /// <summary>
        /// Adds the driver package to the driver store and installs it on the present devices it fits (pnputil):
        /// <c>{exitCode, rebootRequired, note}</c>. DRIVER_INSTALL_FAILED when pnputil fails, with "(mã 259)" when
        /// the package was stored but no present device matched it.
        /// </summary>
        public Task<JObject> InstallDriverInfAsync(string infPath)
        {
            return InstallInfAsync(infPath, null);
        }

        /// <summary>
        /// Downloads a driver package from its maker's site, checks its size and SHA-256 (CHECKSUM_MISMATCH;
        /// DOWNLOAD_FAILED when it cannot be fetched), installs the named .inf and adds the printer driver
        /// <paramref name="displayName"/>: <c>{driverName, installed, rebootRequired, note, exitCode}</c>.
        /// </summary>
        public async Task<JObject> InstallPrinterDriverFromPackageAsync(string displayName, string url, string sha256, long sizeBytes,
                                                                        CancellationToken cancellationToken, string infName)
        {
            byte[] zip = await DriverCloud.DownloadAsync(url, "DOWNLOAD_FAILED", cancellationToken).ConfigureAwait(false);
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(zip).Select(b => b.ToString("x2")));
            // A package without a known hash is refused like a changed one: nothing from a maker's site goes in unchecked.
            if ((sizeBytes > 0 && zip.Length != sizeBytes) || !string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                throw CommandException.Coded("CHECKSUM_MISMATCH", zip.Length + " B, SHA-256 " + hash);
            return await InstallZipAsync(displayName, zip, infName).ConfigureAwait(false);
        }

        /// <summary>The same as <see cref="InstallPrinterDriverFromPackageAsync"/> with a catalogue package and its grant (GRANT_REFUSED).</summary>
        public async Task<JObject> InstallPrinterDriverFromServerAsync(string displayName, string packageId, string grant, string baseUrl,
                                                                       CancellationToken cancellationToken)
        {
            byte[] zip = await DriverCloud.DownloadPackageAsync(baseUrl, packageId, grant, cancellationToken).ConfigureAwait(false);
            return await InstallZipAsync(displayName, zip, null).ConfigureAwait(false);
        }

        // Unpacks the package to a folder of its own, installs its .inf (the named one, else the first) and removes
        // the folder again: pnputil has copied what it needs into the driver store by then.
        private async Task<JObject> InstallZipAsync(string displayName, byte[] zip, string infName)
        {
            string folder = Path.Combine(Path.GetTempPath(), "caimayin-driver-" + Guid.NewGuid().ToString("N"));
            try
            {
                try
                {
                    using (var archive = new ZipArchive(new MemoryStream(zip))) archive.ExtractToDirectory(folder);
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException) { throw CommandException.Coded("DOWNLOAD_FAILED", ex.Message); }
                string inf = Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories)
                    .FirstOrDefault(f => infName == null || string.Equals(Path.GetFileName(f), infName, StringComparison.OrdinalIgnoreCase));
                if (inf == null) throw CommandException.Coded("DRIVER_INSTALL_FAILED", infName ?? "*.inf");
                JObject answer = await InstallInfAsync(inf, displayName).ConfigureAwait(false);
                answer["driverName"] = displayName;
                return answer;
            }
            finally
            {
                // Best effort: a folder left in the temp folder harms nothing.
                try { Directory.Delete(folder, true); } catch (Exception) { }
            }
        }

        private async Task<JObject> InstallInfAsync(string infPath, string driverName)
        {
            // The security catalogue the .inf names ([Version] CatalogFile=…) carries the package's signature.
            Match named = File.Exists(infPath)
                ? Regex.Match(File.ReadAllText(infPath), @"^\s*CatalogFile(\.\w+)?\s*=\s*([^\s;]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                : Match.Empty;
            string catalog = named.Success ? Path.Combine(Path.GetDirectoryName(infPath), named.Groups[2].Value) : null;
            var answer = (JObject)await RunAsync(InstallInfScript,
                new { inf = infPath, catalog = File.Exists(catalog) ? catalog : null, driver = driverName }, "DRIVER_INSTALL_FAILED").ConfigureAwait(false);
            int code = (int)answer["exitCode"];
            if (answer["signer"]?.Type == JTokenType.String)
                PublisherNotes.Add((driverName ?? Path.GetFileName(infPath)) + ": " + answer["signer"]);
            // 3010 is success with a restart to come; 259 (stored, no device matched) is the code the callers look for.
            if (code != 0 && code != 3010) throw CommandException.Coded("DRIVER_INSTALL_FAILED", "mã " + code);
            return new JObject
            {
                ["exitCode"] = code,
                ["rebootRequired"] = code == 3010,
                ["installed"] = (bool)answer["installed"],
                ["note"] = "pnputil " + code + " " + Regex.Match((string)answer["output"] ?? string.Empty, @"oem\d+\.inf", RegexOptions.IgnoreCase).Value,
            };
        }

        // Reading and writing the print ticket (Get/Set-PrintConfiguration) in Print Schema XML.
        private const string TicketScript =
            "$ns = @{ psf = 'http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework'; psk = 'http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords' }\n" +
            "function Nodes($xml, $path) { @(Select-Xml -Xml $xml -XPath $path -Namespace $ns | ForEach-Object { $_.Node }) }\n" +
            "function First($xml, $path) { Select-Xml -Xml $xml -XPath $path -Namespace $ns | Select-Object -First 1 | ForEach-Object { $_.Node } }\n" +
            "function Mm($option, $name) { $v = First $option \"psf:ScoredProperty[@name='psk:$name']/psf:Value\"; if ($v) { [double]$v.InnerText / 1000 } }\n" +
            "function Options($xml, $feature) { @(Nodes $xml \"//psf:Feature[@name='psk:$feature']/psf:Option\" | ForEach-Object { $_.GetAttribute('name') -replace '^psk:', '' }) }\n" +
            "function Page($xml) { $o = First $xml \"//psf:Feature[@name='psk:PageMediaSize']/psf:Option\"; if ($o) { [pscustomobject]@{ w = (Mm $o 'MediaSizeWidth'); h = (Mm $o 'MediaSizeHeight') } } }\n" +
            "function Margins($xml) { @(Nodes $xml \"//psf:ParameterInit[starts-with(@name, 'psk:PageMargin')]\") }\n" +
            "$config = Get-PrintConfiguration -PrinterName $a.printer\n" +
            "$ticket = [xml]$config.PrintTicketXML\n" +
            "$caps = [xml]$config.PrintCapabilitiesXML\n";

        /// <summary>The paper sizes the driver offers (<c>sizes</c>: name, widthMm, heightMm) and the <c>extent</c> they imply (<c>maxWidthMm</c>).</summary>
        public async Task<JObject> ListPaperSizesAsync(string printer)
        {
            var answer = (JObject)await RunAsync(TicketScript +
                "$sizes = @(Nodes $caps \"//psf:Feature[@name='psk:PageMediaSize']/psf:Option[psf:ScoredProperty]\" | ForEach-Object { [pscustomobject]@{ name = $_.GetAttribute('name'); widthMm = (Mm $_ 'MediaSizeWidth'); heightMm = (Mm $_ 'MediaSizeHeight') } })\n" +
                "ConvertTo-Json -Depth 4 -Compress -InputObject @{ sizes = $sizes }", new { printer }, "PRINTER_NOT_FOUND").ConfigureAwait(false);
            var widths = answer["sizes"].Select(z => (double?)z["widthMm"]).Where(w => w.HasValue).ToList();
            answer["extent"] = new JObject { ["maxWidthMm"] = widths.Count > 0 ? widths.Max() : null };
            return answer;
        }

        /// <summary>
        /// Sets the page to the paper <paramref name="token"/> names ("label:WxH" a label row, "roll:W" a roll that
        /// follows the bill); with <paramref name="setMedia"/> also the media type of <paramref name="feed"/> ("gaps"
        /// labels, "variable" continuous), the margins (mm) and the orientation when given. The answer says what the
        /// driver kept: <c>mediaApplied</c>, <c>marginsApplied</c> (sides), <c>ticketError</c>.
        /// </summary>
        public async Task<JObject> SetPaperSizeAsync(string printer, string token, string feed = null, bool setMedia = false,
                                                     double? margin = null, string orientation = null)
        {
            var m = Regex.Match(token ?? string.Empty, @"^(label|roll):(\d+(?:\.\d+)?)(?:x(\d+(?:\.\d+)?))?$");
            if (!m.Success) throw new CommandException("Unknown paper size " + token + ".", "POWERSHELL_FAILED");
            double width = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // A roll has no page length of its own: the driver's longest page, ended where the bill ends.
            double height = m.Groups[3].Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 297;
            string media = !setMedia ? null : feed == "gaps" ? "Label" : feed == "variable" ? "Continuous" : null;
            var answer = (JObject)await RunAsync(TicketScript +
                "$turn = if ($a.orientation) { $a.orientation } else { @(Options $ticket 'PageOrientation')[0] }\n" +
                "$media = if ($a.media) { $a.media } else { @(Options $ticket 'PageMediaType')[0] }\n" +
                "$xml = \"<psf:PrintTicket xmlns:psf='$($ns.psf)' xmlns:psk='$($ns.psk)' version='1'><psf:Feature name='psk:PageMediaSize'><psf:Option name='psk:CustomMediaSize'>\" +\n" +
                "  \"<psf:ScoredProperty name='psk:MediaSizeWidth'><psf:Value>$([int]($a.width * 1000))</psf:Value></psf:ScoredProperty>\" +\n" +
                "  \"<psf:ScoredProperty name='psk:MediaSizeHeight'><psf:Value>$([int]($a.height * 1000))</psf:Value></psf:ScoredProperty></psf:Option></psf:Feature>\"\n" +
                "if ($turn) { $xml += \"<psf:Feature name='psk:PageOrientation'><psf:Option name='psk:$turn'/></psf:Feature>\" }\n" +
                "if ($media) { $xml += \"<psf:Feature name='psk:PageMediaType'><psf:Option name='psk:$media'/></psf:Feature>\" }\n" +
                "$sides = 'Left', 'Top', 'Right', 'Bottom'\n" +
                "if ($a.margin -ne $null) { foreach ($side in $sides) { $xml += \"<psf:ParameterInit name='psk:PageMargin$side'><psf:Value>$([int]($a.margin * 1000))</psf:Value></psf:ParameterInit>\" } }\n" +
                "$xml += '</psf:PrintTicket>'\n" +
                "$problem = $null\n" +
                "try { Set-PrintConfiguration -PrinterName $a.printer -PrintTicketXml $xml } catch { $problem = $_.Exception.Message }\n" +
                "$after = [xml](Get-PrintConfiguration -PrinterName $a.printer).PrintTicketXML\n" +
                "$page = Page $after\n" +
                "$applied = $page -and [math]::Abs($page.w - $a.width) -lt 0.5 -and [math]::Abs($page.h - $a.height) -lt 0.5 -and (-not $a.media -or @(Options $after 'PageMediaType') -contains $a.media)\n" +
                "$kept = if ($a.margin -ne $null) { @(Margins $after | Where-Object { [double]$_.InnerText -eq [int]($a.margin * 1000) }).Count } else { $null }\n" +
                "ConvertTo-Json -Compress -InputObject @{ mediaApplied = [bool]$applied; marginsApplied = $kept; ticketError = $problem }",
                new { printer, width, height, media, margin, orientation = PrintOrientation.Parse(orientation) }, "PRINTER_NOT_FOUND").ConfigureAwait(false);
            return answer;
        }

        /// <summary>The page size the queue prints on now; null when the ticket names none.</summary>
        public async Task<(double WidthMm, double HeightMm)?> ReadCurrentPageMmAsync(string printer)
        {
            var page = await RunAsync(TicketScript + "ConvertTo-Json -Compress -InputObject (Page $ticket)", new { printer }, "PRINTER_NOT_FOUND").ConfigureAwait(false);
            return page?["w"] == null || page["w"].Type == JTokenType.Null ? null : ((double WidthMm, double HeightMm)?)((double)page["w"], (double)page["h"]);
        }

        /// <summary>The orientations the driver offers (<c>options</c>) and the one in use (<c>current</c>).</summary>
        public async Task<JObject> ReadOrientationAsync(string printer)
        {
            return (JObject)await RunAsync(TicketScript +
                "ConvertTo-Json -Compress -InputObject @{ options = @(Options $caps 'PageOrientation'); current = @(Options $ticket 'PageOrientation')[0] }",
                new { printer }, "PRINTER_NOT_FOUND").ConfigureAwait(false);
        }

        /// <summary>Turns the page; <c>error</c> is what the driver said when it refused.</summary>
        public async Task<JObject> SetOrientationAsync(string printer, string orientation)
        {
            return (JObject)await RunAsync(TicketScript +
                "foreach ($f in Nodes $ticket \"//psf:Feature[@name='psk:PageOrientation']\") { $null = $f.ParentNode.RemoveChild($f) }\n" +
                "$f = $ticket.CreateElement('psf', 'Feature', $ns.psf); $f.SetAttribute('name', 'psk:PageOrientation')\n" +
                "$o = $ticket.CreateElement('psf', 'Option', $ns.psf); $o.SetAttribute('name', 'psk:' + $a.orientation)\n" +
                "$null = $f.AppendChild($o); $null = $ticket.DocumentElement.AppendChild($f)\n" +
                "$problem = $null\n" +
                "try { Set-PrintConfiguration -PrinterName $a.printer -PrintTicketXml $ticket.OuterXml } catch { $problem = $_.Exception.Message }\n" +
                "ConvertTo-Json -Compress -InputObject @{ error = $problem }",
                new { printer, orientation = PrintOrientation.Parse(orientation) ?? orientation }, "PRINTER_NOT_FOUND").ConfigureAwait(false);
        }

        /// <summary>Windows' own test page.</summary>
        public Task PrintTestPageAsync(string printer)
        {
            return RunAsync(
                "$p = @(Get-CimInstance -ClassName Win32_Printer | Where-Object Name -eq $a.printer)\n" +
                "if ($p.Count -eq 0) { Write-Error -Message ('No printer ' + $a.printer) -Category ObjectNotFound }\n" +
                "$p | Invoke-CimMethod -MethodName PrintTestPage | Out-Null", new { printer }, "PRINTER_NOT_FOUND");
        }

        /// <summary>
        /// A sample: <paramref name="kind"/> "receipt" prints <paramref name="count"/> sample bills (headed by
        /// <paramref name="title"/> when given), "label" one row of <paramref name="count"/> sample labels.
        /// </summary>
        public Task PrintSampleAsync(string printer, string kind, int count, string title = null)
        {
            var pages = kind == "label"
                ? new[] { string.Join("   ", Enumerable.Range(1, count).Select(i => CoreText.Format("mau.tem", i))) }
                : Enumerable.Repeat(CoreText.Format("mau.hoa-don", title ?? CoreText.Format("mau.cua-hang"),
                                                    DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)), count).ToArray();
            return RunAsync("foreach ($page in $a.pages) { $page | Out-Printer -Name $a.printer }", new { printer, pages }, "PRINTER_NOT_FOUND");
        }
    }
}
