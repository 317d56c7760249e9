using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DriverSetup.App
{
    /// <summary>One elevated process per corner fix: <c>--fix request.json</c> performs the whole sequence
    /// (port, queue address, queue state, clear), then prints a sample or the queue’s test page — so a single
    /// UAC consent covers the fix and its proof. The answer file next to the request is read back by the caller.</summary>
    internal static class FixHelper
    {
        public const string Arg = "--fix";

        /// <summary>Request from the app (UAC consent included); the elevated answer file is returned.</summary>
        public static async Task<JObject> RunElevatedAsync(JObject request)
        {
            // A fresh GUID name keeps concurrent fixes from sharing a request or answer file.
            string file = Path.Combine(Path.GetTempPath(), "shub-fix-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, request.ToString());
            try
            {
                string exe = SelfUpdate.CurrentPath ?? WatchSetup.CopyPath;
                var start = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = Arg + " \"" + file + "\"",
                    UseShellExecute = true, Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                Process process;
                try { process = Process.Start(start); }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    return new JObject { ["declined"] = true }; // “No” at consent — not a failure to repeat
                }
                if (process == null) return new JObject { ["fixed"] = false, ["error"] = "no process" };
                // The wait of up to 120 seconds runs on a pool thread so the UI stays responsive.
                // The method then resumes on the caller's context.
                using (process) await Task.Run(() => process.WaitForExit(120000)).ConfigureAwait(true);
                string answer = file + ".out";
                // A missing answer file is reported as a failure rather than thrown.
                return File.Exists(answer) ? JObject.Parse(File.ReadAllText(answer))
                    : new JObject { ["fixed"] = false, ["error"] = "no result" };
            }
            finally { TryDelete(file); TryDelete(file + ".out"); }
        }

        /// <summary>The elevated side: runs as administrator.</summary>
        public static int Run(string requestPath)
        {
            JObject result;
            try
            {
                var request = JObject.Parse(File.ReadAllText(requestPath));
                // This blocks until the async fix finishes, so an exit code can be returned.
                result = Task.Run(() => FixAsync(request)).GetAwaiter().GetResult();
            }
            catch (Exception ex) { result = new JObject { ["fixed"] = false, ["error"] = ex.Message }; }
            // The answer is written even after an exception, so the caller sees the error. Exit
            // codes are 0 for fixed, 1 for not fixed, and 2 when the answer could not be written.
            try { File.WriteAllText(requestPath + ".out", result.ToString()); }
            catch (Exception) { return 2; } // the answer file could not be written
            // A missing "fixed" value counts as not fixed.
            return result["fixed"]?.Value<bool>() == true ? 0 : 1;
        }

        private static async Task<JObject> FixAsync(JObject request)
        {
            var handlers = new CommandHandlers(new PowerShellRunner());
            // A missing queue array counts as empty, and empty names are dropped.
            var queues = ((request["queues"] as JArray) ?? new JArray())
                .Select(t => t.ToString()).Where(q => q.Length > 0).ToList();
            string target = request["target"]?.Type == JTokenType.String ? request["target"].ToString() : null;
            string driver = request["driver"]?.ToString() ?? string.Empty;
            // Unknown fix kinds, kinds not allowed here, and requests without a queue are refused
            // before anything changes.
            if (!Enum.TryParse(request["fix"]?.ToString(), out FixKind fix)
                || !PrinterWatch.FixableHere(fix) || queues.Count == 0)
                return new JObject { ["fixed"] = false, ["error"] = "not a corner fix" };

            switch (fix)
            {
                case FixKind.MovePort:
                    // A COM port the machine doesn’t have is created first.
                    if (target.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                        await handlers.EnsureComPortAsync(target).ConfigureAwait(false);
                    foreach (var q in queues) await handlers.ChangePrinterPortAsync(q, target).ConfigureAwait(false);
                    break;
                case FixKind.MoveToAddress:
                    foreach (var q in queues) await handlers.MovePrinterToAddressAsync(q, target).ConfigureAwait(false);
                    break;
                case FixKind.SetOnline:
                    foreach (var q in queues) await handlers.SetPrinterOnlineAsync(q).ConfigureAwait(false);
                    break;
                case FixKind.ClearJobs:
                    foreach (var q in queues) await handlers.ClearPrintQueueAsync(q).ConfigureAwait(false);
                    break;
                case FixKind.StartSpooler:
                    await handlers.StartSpoolerAsync().ConfigureAwait(false);
                    break;
                case FixKind.RestartDevice:
                    await handlers.RestartDeviceAsync(target).ConfigureAwait(false);
                    break;
            }

            // A failed print does not undo "fixed"; printOk reports the proof on its own.
            bool printOk = false;
            string printError = null;
            try
            {
                // Let the change settle; then prove it with a print — without asking.
                await Task.Delay(1000).ConfigureAwait(false);
                // Only the first queue is printed to.
                string main = queues[0];
                // A sample at the printer’s current page size where one exists, else the test page.
                var page = await handlers.ReadCurrentPageMmAsync(main).ConfigureAwait(false);
                var sample = PrintSetup.SampleFor(main, driver, page?.WidthMm, page?.HeightMm);
                if (sample is null) await handlers.PrintTestPageAsync(main).ConfigureAwait(false);
                else await handlers.PrintSampleAsync(main, sample.Value.text, sample.Value.copies).ConfigureAwait(false);
                printOk = true;
            }
            catch (CommandException ex) { printError = ex.Message; }
            return new JObject { ["fixed"] = true, ["printOk"] = printOk, ["error"] = printError };
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }
    }
}
