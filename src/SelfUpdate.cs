using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DriverSetup.App
{
    /// <summary>The program's own version and file, and replacing them with a newer build.</summary>
    internal static class SelfUpdate
    {
        public static string CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>The running program's file; null when it cannot be told.</summary>
        public static string CurrentPath
        {
            get
            {
                string path = Assembly.GetEntryAssembly()?.Location;
                return string.IsNullOrEmpty(path) ? null : path;
            }
        }

        public static string ManifestUrl
        {
            get
            {
                return Environment.GetEnvironmentVariable("CAIMAYIN_UPDATES")
                       ?? "https://updates.driver-setup.example/cai-may-in/manifest.json";
            }
        }

        /// <summary>The Program argument of the replacing side: <c>--replace PID TARGET VERSION [--tray]</c>.</summary>
        public const string ReplaceArg = "--replace";

        /// <summary>
        /// Starts the downloaded build as the replacing side: it waits for this process to end, puts itself in place of
        /// <paramref name="targetPath"/> and starts that with <c>--updated-to</c> (or the tray again).
        /// </summary>
        public static void StartReplacement(string installerPath, string targetPath, string version, bool fromTray = false)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = ReplaceArg + " " + Process.GetCurrentProcess().Id + " \"" + targetPath + "\" " + version + (fromTray ? " --tray" : string.Empty),
                UseShellExecute = false
            });
        }

        /// <summary>The replacing side; returns its exit code.</summary>
        public static int Replace(int oldProcess, string targetPath, string version, bool tray)
        {
            try { Process.GetProcessById(oldProcess).WaitForExit(60000); }
            catch (ArgumentException) { }
            // The old file may stay locked for a moment after its process ended.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    File.Copy(CurrentPath, targetPath, true);
                    break;
                }
                catch (IOException) when (tries < 20) { Thread.Sleep(500); }
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = targetPath, Arguments = tray ? "--tray" : "--updated-to " + version, UseShellExecute = false
            });
            return 0;
        }

        /// <summary>Keeps the installed watch copy current when watching is on: an older copy is replaced and its tray restarted.</summary>
        public static void InstallWatcherTask()
        {
            string me = CurrentPath;
            if (!WatchSetup.Enabled || me == null || !File.Exists(WatchSetup.CopyPath)
                || string.Equals(Path.GetFullPath(me), Path.GetFullPath(WatchSetup.CopyPath), StringComparison.OrdinalIgnoreCase)) return;
            Task.Run(() =>
            {
                try
                {
                    if (AssemblyName.GetAssemblyName(WatchSetup.CopyPath).Version >= Assembly.GetExecutingAssembly().GetName().Version) return;
                    using (var quit = EventWaitHandle.OpenExisting(Program.TrayQuitEvent)) quit.Set();
                    Thread.Sleep(3000);
                }
                catch (Exception) { }
                WatchSetup.Enable(line => { });
            });
        }

        /// <summary>Tells the telemetry that the update to <paramref name="version"/> worked.</summary>
        public static Task NoteSucceededAsync(string version)
        {
            Telemetry.Record("update", new JObject { ["to"] = version, ["ok"] = true });
            return Telemetry.FlushAsync();
        }
    }
}
