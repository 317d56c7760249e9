using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>
    /// Watching the printers from the tray: an installed copy of the program in the shared folder that starts
    /// with Windows (the registry Run key), and the user's answers to the watch question.
    /// </summary>
    internal static class WatchSetup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "CaiMayIn";

        public static string Folder { get { return Store.Folder; } }

        public static string CopyPath { get { return Path.Combine(Folder, "CaiMayIn.exe"); } }

        /// <summary>Watching is on while the tray starts with Windows.</summary>
        public static bool Enabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) return key?.GetValue(RunValue) != null;
            }
        }

        /// <summary>The user has been asked once whether to watch.</summary>
        public static bool Asked { get { return File.Exists(Store.PathOf("theo-doi-da-hoi")); } }

        /// <summary>The user agreed that the tray fixes problems by itself.</summary>
        public static bool AutoFixAgreed { get { return File.Exists(Store.PathOf("tu-sua-dong-y")); } }

        public static void MarkAsked()
        {
            Flag("theo-doi-da-hoi", true);
        }

        public static void MarkAutoFixAgreed(bool agreed)
        {
            Flag("tu-sua-dong-y", agreed);
        }

        /// <summary>Copies the program into the shared folder, makes it start with Windows and starts the tray now.</summary>
        public static void Enable(Action<string> log)
        {
            try
            {
                string me = SelfUpdate.CurrentPath;
                if (me != null && !string.Equals(Path.GetFullPath(me), Path.GetFullPath(CopyPath), StringComparison.OrdinalIgnoreCase))
                {
                    // The program with the libraries beside it.
                    Directory.CreateDirectory(Folder);
                    foreach (string file in Directory.GetFiles(Path.GetDirectoryName(me)).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
                        File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)), true);
                }
                SetStartWithWindows(true, log);
                Process.Start(new ProcessStartInfo { FileName = CopyPath, Arguments = "--tray", UseShellExecute = false });
                log("Watch: on, tray started from " + CopyPath + ".");
            }
            catch (Exception e) { log("Watch: could not turn on — " + e.Message); }
        }

        /// <summary>Stops the tray (its quit event) and its start with Windows.</summary>
        public static void Disable(Action<string> log)
        {
            SetStartWithWindows(false, log);
            try
            {
                using (var quit = EventWaitHandle.OpenExisting(Program.TrayQuitEvent)) quit.Set();
            }
            catch (Exception e) { log("Watch: no tray to stop — " + e.Message); }
        }

        public static void SetStartWithWindows(bool on, Action<string> log)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on) key.SetValue(RunValue, "\"" + CopyPath + "\" --tray");
                    else key.DeleteValue(RunValue, false);
                }
                log("Watch: start with Windows " + (on ? "on" : "off") + ".");
            }
            catch (Exception e) { log("Watch: start with Windows not changed — " + e.Message); }
        }

        private static void Flag(string name, bool on)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                if (on) File.WriteAllText(Store.PathOf(name), DateTime.UtcNow.ToString("o"));
                else File.Delete(Store.PathOf(name));
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// A scheduled task with the highest rights that runs the program's auto-fix side (<c>--auto-fix</c>): it
    /// fixes what the tray may fix by itself and hands back one row per fix (queue, code, fixed, error).
    /// </summary>
    internal static class AutoFixTask
    {
        public const string Arg = "--auto-fix";
        private const string TaskName = "CaiMayIn tự sửa máy in";

        private static string ResultPath { get { return Store.PathOf("tu-sua-ket-qua.json"); } }
        private static string Marker { get { return Store.PathOf("tu-sua-task"); } }

        /// <summary>The task was registered (and not removed since).</summary>
        public static bool Installed { get { return File.Exists(Marker); } }

        /// <summary>Starts the task and waits (two minutes at most) for its rows.</summary>
        public static async Task<List<JObject>> RunAsync()
        {
            File.Delete(ResultPath);
            await new CommandHandlers(new PowerShellRunner()).StartTaskAsync(TaskName).ConfigureAwait(false);
            for (int waited = 0; waited < 120 && !File.Exists(ResultPath); waited++) await Task.Delay(1000).ConfigureAwait(false);
            return File.Exists(ResultPath) ? JArray.Parse(File.ReadAllText(ResultPath)).OfType<JObject>().ToList() : new List<JObject>();
        }

        public static void Register(Action<string> log)
        {
            try
            {
                new CommandHandlers(new PowerShellRunner()).RegisterTaskAsync(TaskName, WatchSetup.CopyPath, Arg).GetAwaiter().GetResult();
                File.WriteAllText(Marker, TaskName);
                log("Auto-fix task registered.");
            }
            catch (Exception e) { log("Auto-fix task not registered — " + e.Message); }
        }

        public static void Unregister(Action<string> log)
        {
            try
            {
                File.Delete(Marker);
                new CommandHandlers(new PowerShellRunner()).UnregisterTaskAsync(TaskName).GetAwaiter().GetResult();
                log("Auto-fix task removed.");
            }
            catch (Exception e) { log("Auto-fix task not removed — " + e.Message); }
        }

        /// <summary>The elevated side: each fix the tray may make by itself, done through FixHelper; returns its exit code.</summary>
        public static int Run()
        {
            var rows = new JArray();
            try
            {
                var handlers = new CommandHandlers(new PowerShellRunner());
                var printers = InstalledPrinters.From(handlers.DetectPrintersAsync().GetAwaiter().GetResult()["printers"]);
                var facts = handlers.ReadPrinterHealthAsync(false).GetAwaiter().GetResult();
                foreach (var printer in printers)
                    foreach (var finding in PrinterDoctor.Diagnose(printer, facts).Where(PrinterWatch.AutoFixable))
                    {
                        string request = Path.Combine(Path.GetTempPath(), "caimayin-autofix-" + Guid.NewGuid().ToString("N") + ".json");
                        File.WriteAllText(request, new JObject
                        {
                            ["fix"] = finding.Fix.ToString(), ["queues"] = new JArray(printer.Queues), ["target"] = finding.Target, ["driver"] = printer.Driver
                        }.ToString());
                        FixHelper.Run(request);
                        var answer = JObject.Parse(File.ReadAllText(request + ".out"));
                        rows.Add(new JObject { ["queue"] = printer.MainQueue, ["code"] = finding.Code, ["fixed"] = answer["fixed"], ["error"] = answer["error"] });
                        File.Delete(request);
                        File.Delete(request + ".out");
                    }
            }
            catch (Exception e) { rows.Add(new JObject { ["queue"] = null, ["code"] = null, ["fixed"] = false, ["error"] = e.Message }); }
            Directory.CreateDirectory(WatchSetup.Folder);
            File.WriteAllText(ResultPath, rows.ToString());
            return 0;
        }
    }
}
