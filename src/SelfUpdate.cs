using System;
using System.Reflection;
using System.Threading.Tasks;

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

        public static void StartReplacement(string installerPath, string targetPath, string version, bool fromTray = false) => throw new NotImplementedException("update");

        /// <summary>Keeps the installed watch copy current when watching is on.</summary>
        public static void InstallWatcherTask()
        {
            if (!WatchSetup.Enabled) return;
            throw new NotImplementedException("update");
        }

        public static Task NoteSucceededAsync(string version) => throw new NotImplementedException("update");
    }
}
