using System;
using System.IO;

namespace CaiMayIn.Tests
{
    /// <summary>Points the program's Windows commands at the Windows stand-in, on a fresh copy of its seed.</summary>
    internal static class StandIn
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "CaiMayIn.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>The driver catalogue stand-in (stubs/Hosts, role servers) that ./test.sh starts and names in CAIMAYIN_CATALOG.</summary>
        public static string Catalog
        {
            get
            {
                return Environment.GetEnvironmentVariable("CAIMAYIN_CATALOG")
                       ?? throw new InvalidOperationException("CAIMAYIN_CATALOG is not set: run the tests with ./test.sh, which starts the stand-in servers.");
            }
        }

        /// <summary>A fresh machine state from the seed; returns its path.</summary>
        public static string FreshMachine()
        {
            if (Environment.GetEnvironmentVariable("CAIMAYIN_POWERSHELL") == null)
            {
                Environment.SetEnvironmentVariable("CAIMAYIN_POWERSHELL", Path.Combine(Root, ".tools", "pwsh"));
                Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Root, "stubs", "windows", "Modules"));
            }
            // One folder per test run, so runs side by side do not share a machine (or its printed pages).
            string folder = Path.Combine(Path.GetTempPath(), "caimayin-test-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "machine.json");
            File.Copy(Path.Combine(Root, "stubs", "windows", "machine.json"), path, true);
            Environment.SetEnvironmentVariable("CAIMAYIN_STUB_MACHINE", path);
            return path;
        }

        /// <summary>A fresh Bluetooth state from the seed, beside the machine state; returns its path.</summary>
        public static string FreshBluetooth()
        {
            string path = Path.Combine(Path.GetDirectoryName(FreshMachine()), "bluetooth.json");
            File.Copy(Path.Combine(Root, "stubs", "Windows.Devices", "bluetooth.json"), path, true);
            Environment.SetEnvironmentVariable("CAIMAYIN_STUB_BLUETOOTH", path);
            return path;
        }
    }
}
