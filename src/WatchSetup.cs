using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DriverSetup.App
{
    /// <summary>Watching the printers from the tray: the installed copy, the user's answers, start with Windows.</summary>
    internal static class WatchSetup
    {
        public static string Folder { get { return Store.Folder; } }

        public static string CopyPath { get { return Path.Combine(Folder, "CaiMayIn.exe"); } }

        public static bool Enabled { get { return File.Exists(Path.Combine(Folder, "theo-doi-bat")); } }

        /// <summary>The user has been asked once whether to watch.</summary>
        public static bool Asked { get { return File.Exists(Path.Combine(Folder, "theo-doi-da-hoi")); } }

        /// <summary>The user agreed that the tray fixes problems by itself.</summary>
        public static bool AutoFixAgreed { get { return File.Exists(Path.Combine(Folder, "tu-sua-dong-y")); } }

        public static void MarkAsked() => throw new NotImplementedException("watch");

        public static void MarkAutoFixAgreed(bool agreed) => throw new NotImplementedException("watch");

        public static void Enable(Action<string> log) => throw new NotImplementedException("watch");

        public static void Disable(Action<string> log) => throw new NotImplementedException("watch");

        public static void SetStartWithWindows(bool on, Action<string> log) => throw new NotImplementedException("watch");
    }

    /// <summary>A scheduled task with the highest rights that runs the program's auto-fix side.</summary>
    internal static class AutoFixTask
    {
        public static bool Installed => throw new NotImplementedException("watch");

        /// <summary>One row per fix: queue, code, fixed, error.</summary>
        public static Task<List<JObject>> RunAsync() => throw new NotImplementedException("watch");

        public static void Register(Action<string> log) => throw new NotImplementedException("watch");

        public static void Unregister(Action<string> log) => throw new NotImplementedException("watch");
    }
}
