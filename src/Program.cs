using System;
using System.Threading;
using System.Windows.Forms;

namespace DriverSetup.App
{
    internal static class Program
    {
        /// <summary>The mutex the tray looks for to know the window is open.</summary>
        internal const string WindowMutex = @"Local\PrileZaAI.HardwareManager";
        /// <summary>The tray's quit event: one tray per session, and Disable signals it.</summary>
        internal const string TrayQuitEvent = @"Local\PrileZaAI.CaiMayIn.TrayQuit";

        [STAThread]
        private static int Main(string[] args)
        {
            // The replacing side runs from the downloaded file alone, without the libraries beside the program. The
            // runtime loads every class a method names before the method runs, so Main names SelfUpdate only.
            if (args.Length > 3 && args[0] == SelfUpdate.ReplaceArg)
                return SelfUpdate.Replace(int.Parse(args[1]), args[2], args[3], Array.IndexOf(args, "--tray") > 0);
            return Run(args);
        }

        private static int Run(string[] args)
        {
            string first = args.Length > 0 ? args[0] : null;
            L.Init();
            Telemetry.Init();
            string telemetry = Environment.GetEnvironmentVariable("CAIMAYIN_TELEMETRY");
            if (!string.IsNullOrEmpty(telemetry)) Telemetry.Endpoint = telemetry;

            if (first == FixHelper.Arg && args.Length > 1) return FixHelper.Run(args[1]);
            if (first == AutoFixTask.Arg) return AutoFixTask.Run();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (first == "--tray")
            {
                using (var quit = new EventWaitHandle(false, EventResetMode.ManualReset, TrayQuitEvent, out bool created))
                {
                    if (!created) return 0;
                    Application.Run(new TrayApp(quit, Array.IndexOf(args, "--update-now") > 0));
                }
                return 0;
            }
            if (first == "--preview" && args.Length > 1)
            {
                int lang = Array.IndexOf(args, "--lang");
                if (lang > 0 && lang + 1 < args.Length) L.UseForThisRun(args[lang + 1]);
                string what = args[1];
                var preview = new SetupWindow(preview: true);
                preview.Shown += delegate
                {
                    if (what == "terms") preview.PreviewVendorTerms();
                    else preview.Preview(what);
                };
                Application.Run(preview);
                return 0;
            }

            using (new Mutex(true, WindowMutex))
            {
                Application.Run(new SetupWindow(first == "--updated-to" && args.Length > 1 ? args[1] : null));
            }
            Telemetry.FlushBeforeExit(3000);
            return 0;
        }
    }
}
