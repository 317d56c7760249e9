using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>Texts of the Core layer: the program points this at its language files.</summary>
    public static class CoreText
    {
        public static Func<string, string> Translate { get; set; } = key => null;
    }

    /// <summary>An expected failure of a Windows command, with a code the window can translate.</summary>
    public sealed class CommandException : Exception
    {
        public CommandException(string message, string errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    /// <summary>Runs PowerShell script texts and reads their JSON answer.</summary>
    public sealed class PowerShellRunner
    {
    }

    /// <summary>A serial (COM) device Windows knows.</summary>
    public sealed class SerialDevice
    {
        public string Name { get; set; }
    }

    /// <summary>Hardware IDs of the present USB printer devices, by port.</summary>
    public sealed class HardwareIdMap : Dictionary<string, List<string>>
    {
        public HardwareIdMap() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>Every operation the program does to Windows, each a short script of Windows' own cmdlets.</summary>
    public sealed class CommandHandlers
    {
        private readonly PowerShellRunner _runner;

        public CommandHandlers(PowerShellRunner runner)
        {
            _runner = runner;
        }

        /// <summary>Who signed each driver package installed in this run.</summary>
        public List<string> PublisherNotes { get; } = new List<string>();

        public static Task<bool> CanConnectAsync(string host, int port, int timeoutMs) => throw new NotImplementedException("host");

        public Task<JObject> DetectPrintersAsync() => throw new NotImplementedException("host");
        public Task<JObject> DiscoverPrintersAsync() => throw new NotImplementedException("host");
        public Task<List<SerialDevice>> ListSerialDevicesAsync() => throw new NotImplementedException("host");
        public Task<HardwareIdMap> ReadPrinterHardwareIdsAsync() => throw new NotImplementedException("host");
        public Task<Dictionary<string, DateTime>> ReadUsbPrinterInstallDatesAsync() => throw new NotImplementedException("host");
        public Task<HealthFacts> ReadPrinterHealthAsync(bool withWifi) => throw new NotImplementedException("host");
        public Task<string> ReadDefaultPrinterAsync() => throw new NotImplementedException("host");
        public Task SetDefaultPrinterAsync(string queue) => throw new NotImplementedException("host");
        public Task EnsureComPortAsync(string port) => throw new NotImplementedException("host");
        public Task ChangePrinterPortAsync(string queue, string port) => throw new NotImplementedException("host");
        public Task SetPrinterOnlineAsync(string queue) => throw new NotImplementedException("host");
        public Task ClearPrintQueueAsync(string queue) => throw new NotImplementedException("host");
        public Task StartSpoolerAsync() => throw new NotImplementedException("host");
        public Task RestartSpoolerAsync() => throw new NotImplementedException("host");
        public Task RestartDeviceAsync(string target) => throw new NotImplementedException("host");
        public Task ChangePrinterDriverAsync(string queue, string driverName) => throw new NotImplementedException("host");
        public Task RemovePrinterAsync(string queue) => throw new NotImplementedException("host");
        public Task RenamePrinterAsync(string queue, string newName) => throw new NotImplementedException("host");
        public Task DuplicatePrinterAsync(string queue, string copyName) => throw new NotImplementedException("host");
        public Task<JObject> AddPrinterAsync(string name, string port, string driverName, string portAddress) => throw new NotImplementedException("host");
        public Task<JObject> AddIppPrinterAsync(string name, string portName) => throw new NotImplementedException("host");

        public Task<List<string>> ReadArpHostsAsync() => throw new NotImplementedException("lan");
        public Task<WiredAdapter> ReadWiredAdapterAsync() => throw new NotImplementedException("lan");
        public Task AddTemporaryAddressAsync(int adapterIndex, string address) => throw new NotImplementedException("lan");
        public Task RemoveTemporaryAddressAsync(int adapterIndex, string address) => throw new NotImplementedException("lan");
        public Task MovePrinterToAddressAsync(string queue, string address) => throw new NotImplementedException("lan");

        public Task<JObject> InstallDriverInfAsync(string infPath) => throw new NotImplementedException("catalog");
        public Task<JObject> InstallPrinterDriverFromPackageAsync(string displayName, string url, string sha256, long sizeBytes, CancellationToken cancellationToken, string infName) => throw new NotImplementedException("catalog");
        public Task<JObject> InstallPrinterDriverFromServerAsync(string displayName, string packageId, string grant, string baseUrl, CancellationToken cancellationToken) => throw new NotImplementedException("catalog");

        public Task<JObject> ListPaperSizesAsync(string printer) => throw new NotImplementedException("paper");
        public Task<JObject> SetPaperSizeAsync(string printer, string token, string feed = null, bool setMedia = false, double? margin = null, string orientation = null) => throw new NotImplementedException("paper");
        public Task<(double WidthMm, double HeightMm)?> ReadCurrentPageMmAsync(string printer) => throw new NotImplementedException("paper");
        public Task<JObject> ReadOrientationAsync(string printer) => throw new NotImplementedException("paper");
        public Task<JObject> SetOrientationAsync(string printer, string orientation) => throw new NotImplementedException("paper");
        public Task PrintTestPageAsync(string printer) => throw new NotImplementedException("paper");
        public Task PrintSampleAsync(string printer, string kind, int count, string title = null) => throw new NotImplementedException("paper");
    }
}
