/*
 * Runs a window-less notification-area agent that watches installed printers and turns what it
 * finds into corner prompts, fixes and incident records. A 15-second UI timer drives TickAsync,
 * which schedules self-updates, plain health checks and slower network checks from the _next*
 * timestamps. WMI events, network changes and menu actions only pull those timestamps earlier
 * through Soon, and Post moves them onto the UI thread first. CheckAsync gathers printer and
 * health facts and updates the icon and menu, then either auto-fixes allowed findings or shows one
 * CornerBox whose buttons lead to FixAsync, OpenApp or a snooze. The _checking, _fixing, _updating
 * and _box fields keep these steps from overlapping, and a background thread waiting on the quit
 * handle ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using static SupportAgent.App.UiTheme;

namespace DriverSetup.App
{
    /// <summary>
    /// Icon khay — không mở cửa sổ. Đây là phần chạy mà không ai nhìn thấy:
    /// theo dõi máy in, đổi màu icon khi có việc, xin quyền quản trị trước rồi mới sửa.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Frees the unmanaged icon handle that Bitmap.GetHicon creates in SetIcon.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
        [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Follows the Win32 LASTINPUTINFO layout of two 32-bit fields, so Size must be 8 bytes and
        /// Time holds the tick count of the last input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo { public uint Size; public uint Time; }

        private readonly NotifyIcon _icon = new NotifyIcon();
        private readonly CommandHandlers _handlers = new CommandHandlers(new PowerShellRunner());
        private readonly WatchState _state = new WatchState();
        /// <summary>
        /// Ticks every 15000 ms on the UI thread, and each tick only compares the time with the
        /// schedule fields. A Soon target that falls between ticks therefore waits for the next
        /// tick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Hidden control whose handle belongs to the constructing thread; Post uses its
        /// BeginInvoke to move WMI, network and quit-thread callbacks onto the UI thread.
        /// </summary>
        private readonly Control _ui = new Control();
        private readonly List<ManagementEventWatcher> _watchers = new List<ManagementEventWatcher>();
        private readonly ToolStripMenuItem _startup;
        private readonly TrayMenu _menu = new TrayMenu(L.T("tray.ten"));
        private readonly EventWaitHandle _quit;

        /// <summary>
        /// The first plain and network checks wait 20 seconds after start; Soon can only move these
        /// times earlier.
        /// </summary>
        private DateTime _nextCheck = DateTime.UtcNow.AddSeconds(20);
        private DateTime _nextNetwork = DateTime.UtcNow.AddSeconds(20);
        /// <summary>
        /// MinValue lets the first LAN scan run as soon as KnockAsync finds a silent printer.
        /// </summary>
        private DateTime _nextLanScan = DateTime.MinValue;
        /// <summary>
        /// MinValue means not paused; TickAsync sets it back to MinValue when a pause ends.
        /// </summary>
        private DateTime _pausedUntil = DateTime.MinValue;
        private DateTime _nextUpdate = DateTime.UtcNow + PrinterWatch.FirstUpdateCheck;
        private bool _updating;
        private bool _checking;
        private bool _fixing;
        /// <summary>
        /// The single prompt box on screen, or null; new prompts and updates wait while it is set.
        /// </summary>
        private CornerBox _box;
        /// <summary>
        /// Current notices for the left-click handler, which reopens the first one.
        /// </summary>
        private List<WatchNotice> _open = new List<WatchNotice>();
        /// <summary>
        /// Last known reachability per host-and-port key, carried between checks so a check without
        /// probing still has results.
        /// </summary>
        private readonly Dictionary<string, bool> _reachable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public TrayApp(EventWaitHandle quit, bool updateNow = false)
        {
            _quit = quit;
            if (updateNow) _nextUpdate = DateTime.UtcNow.AddSeconds(20);
            // Creates the handle now, so Post finds IsHandleCreated true and can marshal events
            // from the start.
            _ui.CreateControl();

            // Item 0 is the strip's header item made by TrayMenu; clicking it opens the app like
            // the Open entry.
            _menu.Strip.Items[0].Click += delegate { OpenApp(); };
            _menu.Add(L.T("tray.mo"), TrayMenu.Glyph.Open, delegate { OpenApp(); });
            // Clearing the pause lets the next tick proceed, and a network check is scheduled one
            // second out.
            _menu.Add(L.T("tray.kiem-tra"), TrayMenu.Glyph.Check, delegate { _pausedUntil = DateTime.MinValue; Soon(1, true); });
            _menu.Separator();
            _menu.Add(L.T("tray.tat-1-gio"), TrayMenu.Glyph.Pause,
                delegate { Pause(DateTime.UtcNow.AddHours(1)); });
            // Pauses until 07:00 local time tomorrow, converted to UTC because every schedule
            // field is UTC.
            _menu.Add(L.T("tray.tat-den-mai"), TrayMenu.Glyph.Moon,
                delegate { Pause(DateTime.Today.AddDays(1).AddHours(7).ToUniversalTime()); });
            _menu.Separator();
            _startup = _menu.AddToggle(L.T("tray.khoi-dong"), WatchSetup.Enabled, delegate
            {
                // Requests the opposite of the current check state, then re-reads
                // WatchSetup.Enabled so the check mark shows what actually took effect, even if
                // the change failed.
                WatchSetup.SetStartWithWindows(!_startup.Checked, Log);
                TrayMenu.SetToggle(_startup, WatchSetup.Enabled);
            });
            _menu.Separator();
            _menu.Add(L.T("tray.thoat"), TrayMenu.Glyph.Power, delegate { ExitThread(); }, danger: true);

            _icon.ContextMenuStrip = _menu.Strip;
            // Opening the menu asks for a full check within a second, so the summary refreshes
            // shortly after.
            _menu.Strip.Opening += delegate { Soon(1, true); };
            _icon.MouseClick += delegate(object _, MouseEventArgs e)
            {
                // A left click reopens the first open notice when no box is showing; otherwise, or
                // with nothing open, it starts the app.
                if (e.Button != MouseButtons.Left) return;
                var notice = _open.FirstOrDefault();
                if (notice != null && _box == null) Show(notice, true);
                else OpenApp();
            };

            // The icon shows the idle colour until the first check reports.
            SetIcon(Idle, L.T("tray.dang-kiem"));
            _icon.Visible = true;

            // Đổi máy in/CPS/USB là biết ngay; phải thành máy in thì mới bung ra mà bắt.
            Watch("SELECT * FROM Win32_DeviceChangeEvent", 5);
            // WMI polls for new print jobs every 5 seconds, and each new job schedules a plain
            // check 25 seconds later, against 5 seconds for device changes.
            Watch("SELECT * FROM __InstanceCreationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_PrintJob'", 25);

            // Đổi mạng (wifi nhả ra) là biết ngay máy in rớt ra khỏi mạng.
            NetworkChange.NetworkAddressChanged += delegate(object _, EventArgs __)
            {
                // Address changes arrive off the UI thread, so the reschedule is posted; it asks
                // for a network check 15 seconds later.
                Post(delegate { Soon(15, true); });
            };

            // The handler is async void, so a tick can fire while an earlier one is still
            // awaiting; the busy flags inside TickAsync stop checks from overlapping.
            _tick.Tick += async delegate { await TickAsync(); };
            _tick.Start();
            // Background thread, so it never keeps the process alive; once the quit handle is set,
            // ExitThread runs on the UI thread.
            new Thread(delegate()
            {
                _quit.WaitOne();
                Post(ExitThread);
            }) { IsBackground = true }.Start();
        }

        private static void Log(string line) { }

        /// <summary>
        /// Drops the action when there is no handle or BeginInvoke throws, such as during shutdown,
        /// so a late event is lost quietly instead of raising on the caller's thread.
        /// </summary>
        private void Post(Action action)
        {
            try { if (_ui.IsHandleCreated) _ui.BeginInvoke(action); }
            catch (Exception) { }
        }

        /// <summary>
        /// Subscribes one WMI event query, and each arrival schedules a plain check delaySeconds
        /// later. A query that fails to start is logged and skipped, leaving the timer alone to
        /// drive checks. Started watchers are kept so ExitThreadCore can stop them.
        /// </summary>
        private void Watch(string query, int delaySeconds)
        {
            try
            {
                var watcher = new ManagementEventWatcher(new WqlEventQuery(query));
                watcher.EventArrived += delegate(object _, EventArrivedEventArgs __)
                {
                    Post(delegate { Soon(delaySeconds, false); });
                };
                watcher.Start();
                _watchers.Add(watcher);
            }
            catch (Exception e) { Log("Tray: no events for " + query + " — " + e.Message); }
        }

        /// <summary>
        /// Only ever moves schedules earlier. Example: at 10:00:00 with the next check at 10:05:00,
        /// Soon(5, false) sets 10:00:05 and leaves _nextNetwork alone; a later request never delays
        /// an earlier one.
        /// </summary>
        private void Soon(int seconds, bool network)
        {
            var at = DateTime.UtcNow.AddSeconds(seconds);
            if (at < _nextCheck) _nextCheck = at;
            if (network && at < _nextNetwork) _nextNetwork = at;
        }

        /// <summary>
        /// Closes any open prompt and shows the paused state in both icon and menu; TickAsync skips
        /// checks until untilUtc passes.
        /// </summary>
        private void Pause(DateTime untilUtc)
        {
            _pausedUntil = untilUtc;
            if (_box != null) _box.Close();
            SetIcon(Idle, L.T("tray.tam-tat"));
            _menu.SetSummary(new[] { (Idle, L.T("tray.tam-tat")) });
        }

        /// <summary>
        /// The update step runs first, and only when nothing is busy and no prompt is open. Its
        /// next time is set before awaiting, so a failed attempt is not retried on every tick.
        /// </summary>
        private async Task TickAsync()
        {
            var now = DateTime.UtcNow;
            if (now >= _nextUpdate && !_checking && !_fixing && _box == null)
            {
                _nextUpdate = now + PrinterWatch.UpdateEvery;
                await UpdateAsync();
            }
            // While paused or busy the tick simply returns; nothing is queued, and the next tick
            // tries again.
            if (now < _pausedUntil || _checking || _fixing) return;
            // First tick after a pause ends: clear the marker and check at once.
            if (_pausedUntil != DateTime.MinValue)
            {
                _pausedUntil = DateTime.MinValue;
                _nextCheck = now;
            }
            // A network check also covers the plain one, so both times move to one slot. Example:
            // with NetworkCheck equal to N, a network check at T sets both _nextNetwork and
            // _nextCheck to T+N.
            if (now >= _nextNetwork)
            {
                _nextNetwork = now + PrinterWatch.NetworkCheck;
                _nextCheck = _nextNetwork;
                await CheckAsync(network: true);
            }
            else if (now >= _nextCheck)
            {
                // A plain check pushes _nextCheck by the same interval but leaves _nextNetwork
                // untouched.
                _nextCheck = now + PrinterWatch.NetworkCheck;
                await CheckAsync(network: false);
            }
        }

        /// <summary>
        /// Builds one snapshot of printers and facts, optionally probes reachability, then drives
        /// icon, menu, notices and fixes from it. Any exception ends the round with a log line, and
        /// _checking is cleared in finally so later ticks can run.
        /// </summary>
        private async Task CheckAsync(bool network)
        {
            _checking = true;
            try
            {
                var printers = InstalledPrinters.From((await _handlers.DetectPrintersAsync())["printers"]);
                var facts = await _handlers.ReadPrinterHealthAsync(withWifi: false);
                // Entries read from the Bluetooth choices file overwrite same-named queue entries
                // already in the facts.
                foreach (var entry in new BluetoothChoices(BluetoothChoices.DefaultPath).Queues())
                    facts.BluetoothQueues[entry.Key] = entry.Value;
                facts.BluetoothRadio = await BluetoothRadio.StateAsync();

                if (network) await KnockAsync(printers, facts);
                // Kiểm mạng xong mới nhớ: kiểm chỉ chạy khi máy in ĐỔI trạng thái, mạng
                // bận sẽ trả Unknown và kiểm xong mới biết là Off hay Ready.
                foreach (var reach in facts.Reachable) _reachable[reach.Key] = reach.Value;
                // Keys not probed this round keep their last known value, so a plain check can
                // still report a printer as reachable or not.
                foreach (var reach in _reachable)
                    if (!facts.Reachable.ContainsKey(reach.Key)) facts.Reachable[reach.Key] = reach.Value;

                ShowStates(PrinterWatch.Overview(printers, facts));
                // Built against a new, empty WatchState rather than _state, unlike fresh below,
                // which uses the remembered marks.
                _open = PrinterWatch.Notices(printers, facts, new WatchState(), DateTime.UtcNow);
                var fresh = PrinterWatch.Notices(printers, facts, _state, DateTime.UtcNow);

                // The user's idle time is the tick count since the last keyboard or mouse input; when
                // Windows cannot tell, the user counts as present.
                var idle = TimeSpan.Zero;
                var input = new LastInputInfo { Size = 8 };
                // Both counters are milliseconds and wrap around, and the unchecked uint
                // subtraction stays correct across a wrap. Example: TickCount 100 just after a
                // wrap and Time 4294967196 give 200 ms. A failed call leaves idle at zero.
                try { if (GetLastInputInfo(ref input)) idle = TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - input.Time)); }
                catch (Exception) { }
                // quiet suppresses prompts and success notes, but auto-fixes still run.
                var quiet = PrinterWatch.ShouldStayQuiet(idle, FullScreen());

                // Người dùng đã từng bấm Sửa luôn là Cho phép lần sau: chỉ sửa những thứ đã được đổi.
                var auto = AutoFixTask.Installed ? fresh.Where(n => PrinterWatch.AutoFixable(n.Finding)).ToList()
                                                 : new List<WatchNotice>();
                // Auto-fixable notices are removed from fresh so they are not prompted twice;
                // AutoFixAsync can still prompt for the ones it fails to fix.
                if (auto.Count > 0)
                {
                    fresh = fresh.Except(auto).ToList();
                    await AutoFixAsync(printers, facts, auto, quiet);
                }

                // At most one prompt per check: the first fresh notice, and only with no box open
                // and quiet false.
                if (fresh.Count > 0 && _box == null && !quiet) Show(fresh[0], force: false);
            }
            catch (Exception e) { Log("Tray: check failed — " + e.Message); }
            finally { _checking = false; }
        }

        /// <summary>
        /// Con đường ngắn: tự nối đến mạng đang nối. Không biết thiết bị lạ.
        /// </summary>
        private async Task KnockAsync(List<InstalledPrinter> printers, HealthFacts facts)
        {
            var silent = false; // có máy không nối được mà nó ĐANG chờ lệnh?
            foreach (var printer in printers)
            {
                // Printers without a reach target are skipped and get no reachability entry this
                // round.
                var target = PrinterDoctor.ReachTarget(printer, facts);
                if (target == null) continue;
                var (host, port) = target.Value;
                // 2000 is the timeout argument; the result is stored under PrinterDoctor.Key, and
                // CheckAsync copies it into _reachable for later checks.
                var up = await CommandHandlers.CanConnectAsync(host, port, 2000);
                facts.Reachable[PrinterDoctor.Key(host, port)] = up;
                // Máy Ở MẠNG này và nó chờ lệnh — không phải máy đang tắt của một chỗ khác.
                if (PrinterDoctor.NetworkTarget(printer, facts) != null && !up
                    && facts.Queues.Where(q => printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase))
                                   .Sum(q => q.Jobs) > 0)
                    silent = true;
            }
            // A LAN scan needs at least one silent printer and the 15-minute spacing to have
            // passed.
            if (!silent || DateTime.UtcNow < _nextLanScan) return;

            // Không ai trả lời ở IP cũ: hỏi cả mạng. Có thể mất hàng chục giây —
            // chỉ làm khi thật sự cần, và mười lăm phút mới hỏi lại.
            _nextLanScan = DateTime.UtcNow.AddMinutes(15);
            // The next scan time is already set, so a scan that throws still waits 15 minutes; the
            // exception reaches CheckAsync's catch.
            var found = await PosPrinterScan.ScanNetworkAsync(CancellationToken.None);
            // A missing or non-array printers value gives an empty list, rows without a string
            // address are dropped, and name stays null unless it is a string.
            facts.Lan = ((found["printers"] as JArray) ?? new JArray()).OfType<JObject>()
                .Where(row => row["address"]?.Type == JTokenType.String)
                .Select(row => new LanPrinter(
                    row["address"].Value<string>(),
                    row["name"]?.Type == JTokenType.String ? row["name"].Value<string>() : null)).ToList();
        }

        /// <summary>
        /// Marks the notice seen and opens a CornerBox with a 30 argument whose callback runs on
        /// the UI thread, clears _box and maps the chosen label back to an action. A choice below
        /// zero means no button was pressed, recorded as closed when the user asked for the prompt
        /// (force) and as timeout otherwise.
        /// </summary>
        private void Show(WatchNotice notice, bool force)
        {
            _state.Seen(notice.Key);
            var text = notice.Finding.Problem;
            if (notice.WaitingJobs > 0) text += " " + L.F("box.dang-cho", notice.WaitingJobs);

            List<string> buttons;
            // Fixable-here findings get their fix label plus later, other fixable findings get
            // open-app plus later, and findings with no fix get a single acknowledge button.
            if (notice.FixHere) buttons = new List<string> { FixLabel(notice.Finding.Fix), L.T("box.de-sau") };
            else if (notice.Finding.Fix != FixKind.None) buttons = new List<string> { L.T("box.mo-app"), L.T("box.de-sau") };
            else buttons = new List<string> { L.T("box.da-hieu") };

            var started = DateTime.UtcNow;
            _box = new CornerBox(notice.Printer.Name, text, buttons, 30, delegate(int choice)
            {
                Post(async delegate
                {
                    _box = null;
                    if (choice < 0) { Record(notice, force ? "closed" : "timeout", null, null, null, started); return; }
                    // Actions are picked by comparing label text, so every set must hold distinct
                    // labels; any label not matched is taken as the fix button.
                    var answer = buttons[choice];
                    if (answer == L.T("box.de-sau"))
                    {
                        _state.Later(notice.Key, DateTime.UtcNow);
                        Record(notice, "later", null, null, null, started);
                    }
                    else if (answer == L.T("box.da-hieu")) Record(notice, "dismiss", null, null, null, started);
                    else if (answer == L.T("box.mo-app"))
                    {
                        Record(notice, "open-app", null, null, null, started);
                        OpenApp();
                    }
                    else await FixAsync(notice, started);
                });
            }, false);
            _box.Show();
        }

        /// <summary>
        /// Shows a button-less waiting box while the elevated helper receives queues, fix kind,
        /// target and driver. Any exception becomes a failed result carrying its message, and
        /// finally closes the box and clears _fixing before the outcome is read.
        /// </summary>
        private async Task FixAsync(WatchNotice notice, DateTime started)
        {
            _fixing = true;
            var wait = new CornerBox(notice.Printer.Name,
                L.F("box.can-quyen", notice.Printer.Name), new string[0], 0, delegate { }, false);
            wait.Show();
            JObject data;
            try
            {
                data = await FixHelper.RunElevatedAsync(new JObject
                {
                    ["queues"] = new JArray(notice.Printer.Queues),
                    ["fix"] = notice.Finding.Fix.ToString(),
                    ["target"] = notice.Finding.Target,
                    ["driver"] = notice.Printer.Driver
                });
            }
            catch (Exception e) { data = new JObject { ["fixed"] = false, ["error"] = e.Message }; }
            finally { wait.Close(); _fixing = false; }

            // A declined elevation snoozes the notice through Later, as the later button does, and
            // is recorded without any fix result.
            if (data["declined"] != null && data["declined"].Value<bool>())
            {
                _state.Later(notice.Key, DateTime.UtcNow);
                Record(notice, "declined", null, null, null, started);
                Note(notice.Printer.Name, L.T("box.khong-cho-quyen"), ok: false);
                return;
            }
            var fixedOk = data["fixed"] != null && data["fixed"].Value<bool>();
            // printOk stays null unless the helper returned a real boolean, so the note says a
            // test print succeeded only when it is true.
            var printOk = data["printOk"]?.Type == JTokenType.Boolean ? (bool?)data["printOk"].Value<bool>() : null;
            var reason = data["error"]?.Type == JTokenType.String ? data["error"].ToString() : null;
            Record(notice, "fix", fixedOk, printOk, reason, started);
            if (fixedOk)
                Note(notice.Printer.Name, L.F("box.da-sua", notice.Finding.FixText ?? string.Empty) + " " +
                    (printOk == true ? L.T("box.da-in-thu") : L.T("box.chua-in-thu")), ok: true);
            else
                Note(notice.Printer.Name, L.F("box.chua-sua", reason ?? string.Empty), ok: false, openApp: true);
            // Rechecks 5 seconds later to confirm the outcome.
            Soon(5, false);
        }

        /// <summary>
        /// Tự sửa những lỗi đã được phép sửa, rồi báo kết quả; sửa không được thì hỏi người dùng.
        /// </summary>
        private async Task AutoFixAsync(List<InstalledPrinter> printers, HealthFacts facts,
                                        List<WatchNotice> notices, bool quiet)
        {
            // Every notice shares one start time and is marked seen up front, as Show does for
            // prompted notices.
            var started = DateTime.UtcNow;
            foreach (var n in notices) _state.Seen(n.Key);
            _fixing = true;
            List<JObject> results;
            try
            {
                results = await AutoFixTask.RunAsync();
            }
            catch (Exception e)
            {
                Log("Tray: auto-fix failed — " + e.Message);
                // Null results make every notice below record an unknown outcome and be treated as
                // not fixed.
                results = null;
            }
            finally { _fixing = false; }

            foreach (var notice in notices)
            {
                // A result belongs to a notice when its queue equals the printer's main queue,
                // ignoring case, and its code equals the finding code exactly.
                var r = results?.FirstOrDefault(x =>
                    string.Equals(x["queue"]?.ToString(), notice.Printer.MainQueue, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x["code"]?.ToString(), notice.Finding.Code, StringComparison.Ordinal));
                var fixedOk = r?["fixed"] != null && r["fixed"].Value<bool>();
                // The recorded fix result is null when no matching result came back, and true or
                // false otherwise.
                Record(notice, "auto", r == null ? (bool?)null : fixedOk, null, r?["error"]?.ToString(), started, auto: true);
                // Failures fall back to a forced prompt; because Show sets _box, only the first
                // failure in this loop is prompted.
                if (fixedOk) { if (!quiet) Note(notice.Printer.Name, L.F("box.tu-sua", notice.Finding.FixText ?? string.Empty), ok: true); }
                else if (_box == null && !quiet) Show(notice, force: true);
            }
            Soon(5, false);
        }

        /// <summary>
        /// Short-lived notice box: success uses 8 and failure 20 as its time argument, and choice 0
        /// opens the app only when the open-app button was added.
        /// </summary>
        private void Note(string title, string message, bool ok, bool openApp = false)
        {
            var buttons = openApp ? new[] { L.T("box.mo-app") } : new string[0];
            var box = new CornerBox(title, message, buttons, ok ? 8 : 20,
                delegate(int choice) { if (choice == 0) Post(OpenApp); }, ok);
            box.Show();
        }

        /// <summary>
        /// Writes one incident line and one telemetry event; seconds measures from the prompt or
        /// fix start to now.
        /// </summary>
        private void Record(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, string detail, DateTime started, bool auto = false)
        {
            var seconds = (DateTime.UtcNow - started).TotalSeconds;
            IncidentLog.Append(PrinterWatch.IncidentLine(notice, choice, fixedOk, printOk, detail, DateTime.UtcNow));
            Telemetry.Record("incident", PrinterWatch.IncidentEvent(notice, choice, fixedOk, printOk, seconds, auto));
            Telemetry.FlushSoon();
        }

        /// <summary>
        /// Unknown fix kinds fall back to the open-app label, which Show's callback then handles as
        /// opening the app.
        /// </summary>
        private static string FixLabel(FixKind fix)
        {
            switch (fix)
            {
                case FixKind.MovePort: return L.T("box.fix-cong");
                case FixKind.MoveToAddress: return L.T("box.fix-dia-chi");
                case FixKind.SetOnline: return L.T("box.fix-bat-lai");
                case FixKind.ClearJobs: return L.T("box.fix-xoa-lenh");
                case FixKind.StartSpooler: return L.T("box.fix-dich-vu");
                case FixKind.RestartDevice: return L.T("box.fix-khoi-dong");
                default: return L.T("box.mo-app");
            }
        }

        // Tray chạy mãi — không cập nhật nó thì cách tự sửa của nó không bao giờ mới.
        private async Task UpdateAsync()
        {
            // Only the copy running from WatchSetup.CopyPath, comparing full paths without case,
            // updates itself; _updating blocks overlapping attempts.
            var me = SelfUpdate.CurrentPath;
            if (_updating || me == null || !string.Equals(System.IO.Path.GetFullPath(me), System.IO.Path.GetFullPath(WatchSetup.CopyPath),
                                                          StringComparison.OrdinalIgnoreCase)) return;
            // With the main window open the attempt moves an hour ahead, replacing the regular
            // interval TickAsync just set.
            if (WindowOpen()) { _nextUpdate = DateTime.UtcNow.AddHours(1); return; }
            _updating = true;
            try
            {
                UpdateCheck check;
                using (var client = new UpdateClient(120000))
                {
                    // First call checks without downloading; up to date or nothing to download
                    // returns here, and finally still clears _updating.
                    var probe = await client.CheckAsync(SelfUpdate.CurrentVersion, false, CancellationToken.None,
                                                        SelfUpdate.ManifestUrl, null);
                    if (probe.Decision.Action == UpdateAction.UpToDate || !probe.Decision.HasDownload) return;
                    // Second call downloads, passing a file-name prefix for the installer.
                    check = await client.CheckAsync(SelfUpdate.CurrentVersion, true, CancellationToken.None,
                                                    SelfUpdate.ManifestUrl, "PrileZa-Setup-");
                }
                if (check.InstallerPath == null)
                {
                    Telemetry.Record("update", new JObject { ["from"] = SelfUpdate.CurrentVersion,
                        ["to"] = check.Decision.Version, ["ok"] = false, ["error"] = "tray-download" });
                    Telemetry.FlushSoon();
                    return;
                }
                Telemetry.Record("update", new JObject { ["from"] = SelfUpdate.CurrentVersion,
                    ["to"] = check.Decision.Version, ["ok"] = true, ["error"] = "tray" });
                // Gives telemetry up to 3000 to flush before the replacement process starts and
                // this tray exits.
                Telemetry.FlushBeforeExit(3000);
                SelfUpdate.StartReplacement(check.InstallerPath, me, check.Decision.Version ?? "?", true);
                ExitThread();
            }
            catch (Exception e) { Log("Tray: update failed — " + e.Message); }
            finally { _updating = false; }
        }

        /// <summary>
        /// Detects the main window through its named mutex. Opening it, or being denied access,
        /// only happens when it exists, so both count as open; any other failure counts as closed.
        /// </summary>
        private static bool WindowOpen()
        {
            try { using (Mutex.OpenExisting(Program.WindowMutex)) return true; }
            catch (UnauthorizedAccessException) { return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Starts the current executable, or the installed copy when the current path is unknown,
        /// through the shell; the process is then watched without awaiting.
        /// </summary>
        private void OpenApp()
        {
            try
            {
                var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = SelfUpdate.CurrentPath ?? WatchSetup.CopyPath,
                    UseShellExecute = true
                });
                if (process != null) WatchOpenAsync(process);
            }
            catch (Exception e)
            {
                Log("Tray: app did not start — " + e.Message);
                Note(L.T("tray.ten"), L.T("tray.khong-mo-duoc"), ok: false);
            }
        }

        /// <summary>Mở xong mà thoát liền là lỗi phải nói ra, không nói là mất hút.</summary>
        private async Task WatchOpenAsync(System.Diagnostics.Process process)
        {
            using (process)
            {
                // Waits up to 10 seconds on a pool thread; only an exit inside that window with a
                // nonzero code is reported, not a zero exit or an app still running.
                var exited = await Task.Run(() => process.WaitForExit(10000));
                if (exited && process.ExitCode != 0)
                {
                    Log("Tray: app ended with " + process.ExitCode + " right after opening.");
                    Note(L.T("tray.ten"), L.T("tray.khong-mo-duoc"), ok: false);
                }
            }
        }

        /// <summary>
        /// The summary lists counts in the fixed order Ready, NeedsFix, Off, Unknown, skipping
        /// zeros, with a fallback line when there are no printers.
        /// </summary>
        private void ShowStates(List<(InstalledPrinter Printer, PrinterState State)> states)
        {
            int Count(PrinterState s) => states.Count(x => x.State == s);
            var parts = new List<(Color Dot, string Text)>();
            if (Count(PrinterState.Ready) > 0)
                parts.Add((Ok, L.F("tray.n-san-sang", Count(PrinterState.Ready))));
            if (Count(PrinterState.NeedsFix) > 0)
                parts.Add((Warn, L.F("tray.n-can-xu-ly", Count(PrinterState.NeedsFix))));
            if (Count(PrinterState.Off) > 0)
                parts.Add((Idle, L.F("tray.n-dang-tat", Count(PrinterState.Off))));
            if (Count(PrinterState.Unknown) > 0)
                parts.Add((TrayMenu.UnknownDot, L.F("tray.n-chua-ro", Count(PrinterState.Unknown))));
            if (parts.Count == 0) parts.Add((Idle, L.T("tray.khong-co-may")));
            _menu.SetSummary(parts);
            _menu.SetPrinters(states.Select(x => (x.Printer.Name, StateText(x.State), StateDot(x.State))).ToList(),
                              delegate { OpenApp(); });

            // Mức nặng nhất thắng trong icon; câu chữ thì liệt kê đủ.
            var dot = Count(PrinterState.NeedsFix) > 0 ? Warn
                    : Count(PrinterState.Ready) > 0 ? Ok : Idle;
            // Example: 2 ready printers and 1 needing a fix give a Warn dot and a tip joining both
            // texts with " · "; Off or Unknown printers alone leave the dot Idle.
            var tip = string.Join(" · ", parts.Select(p => p.Text));
            SetIcon(dot, tip);
        }

        /// <summary>
        /// Unknown and any other state fall to the default text.
        /// </summary>
        private static string StateText(PrinterState state)
        {
            switch (state)
            {
                case PrinterState.Ready: return L.T("tray.tt-san-sang");
                case PrinterState.Off: return L.T("tray.tt-dang-tat");
                case PrinterState.NeedsFix: return L.T("tray.tt-can-xu-ly");
                default: return L.T("tray.tt-chua-ro");
            }
        }

        private static Color StateDot(PrinterState state)
        {
            switch (state)
            {
                case PrinterState.NeedsFix: return Warn;
                case PrinterState.Ready: return Ok;
                case PrinterState.Off: return Idle;
                default: return TrayMenu.UnknownDot;
            }
        }

        /// <summary>Icon ứng dụng có chấm màu ở góc.</summary>
        private void SetIcon(Color dot, string tip)
        {
            // Draws app.ico, or the system application icon when the resource is missing, then a
            // 15 px white disc at (17,17) and an 11 px coloured disc at (19,19), leaving a 2 px
            // white ring.
            try
            {
                using (var stream = typeof(TrayApp).Assembly.GetManifestResourceStream("app.ico"))
                using (var basic = stream != null ? new Icon(stream, 32, 32) : (Icon)SystemIcons.Application.Clone())
                using (var bitmap = new Bitmap(32, 32))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        graphics.DrawIcon(basic, new Rectangle(0, 0, 32, 32));
                        using (var ring = new SolidBrush(Color.White))
                            graphics.FillEllipse(ring, 17, 17, 15, 15);
                        using (var core = new SolidBrush(dot))
                            graphics.FillEllipse(core, 19, 19, 11, 11);
                    }
                    // GetHicon makes an unmanaged handle; the icon is cloned so that handle can be
                    // destroyed at once, and the old icon is disposed only after the new one is
                    // set.
                    var hicon = bitmap.GetHicon();
                    var old = _icon.Icon;
                    _icon.Icon = (Icon)Icon.FromHandle(hicon).Clone();
                    DestroyIcon(hicon);
                    if (old != null) old.Dispose();
                }
            }
            catch (Exception) { }
            // NotifyIcon rejects tooltip text longer than 63 characters, so longer tips are cut.
            // Drawing failures above are ignored, but the text is still updated.
            _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        private static bool FullScreen()
        {
            try
            {
                int state;
                // Counts as full screen when the shell call succeeds and reports state 2, 3 or 4;
                // any error counts as not full screen.
                return SHQueryUserNotificationState(out state) == 0 && (state == 2 || state == 3 || state == 4);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Stops the WMI watchers and the timer first so no event schedules work during exit,
        /// removes the icon from the tray, then gives telemetry up to 2000 to flush before the loop
        /// ends.
        /// </summary>
        protected override void ExitThreadCore()
        {
            foreach (var w in _watchers) { try { w.Stop(); w.Dispose(); } catch (Exception) { } }
            _tick.Stop();
            _icon.Visible = false;
            _icon.Dispose();
            // Sự kiện ghi ngay trước lúc thoát phải được gửi đi khi tiến trình còn sống.
            Telemetry.FlushBeforeExit(2000);
            base.ExitThreadCore();
        }
    }
}
