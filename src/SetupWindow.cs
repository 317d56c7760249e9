/*
 * Builds and drives the printer-setup window: a header with language flags, a hero screen, a
 * checkable list of setup proposals, an activity panel, a four-button bar and a footer with a
 * watch checkbox. All sizes pass through S, which applies both monitor DPI and a fit factor that
 * FitFactor works out from the screen's working area, so UiFit.Factor has to be set before any
 * control is sized. The button clicks and the list's double-click run whichever delegates are
 * stored in _onPrimary to _onFourth, and _redraw repaints the current screen whenever the language
 * changes. _plan and _chosen stay in step with the list rows. UnknownDevicesAsync lets the
 * customer type a model for an unidentified network device or hide it, which reshapes the plan. An
 * update found on Shown is held in _pendingUpdate and offered only while _busy is false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;

namespace DriverSetup.App
{
    internal sealed partial class SetupWindow : Form
    {
        private readonly Label _headline = new Label();
        private readonly Label _message = new Label();
        private readonly ListView _list = new ListView();
        private readonly Animator _animator = new Animator();
        private readonly Panel _hero = new Panel();
        private readonly Panel _listPanel = new Panel();
        private readonly Label _heroTitle = new Label();
        private readonly Label _heroText = new Label();
        private readonly Panel _activityHost = new Panel();
        private List<InstalledPrinter> _installed = new List<InstalledPrinter>();
        /// <summary>
        /// Keys compare case-insensitively, so the same key in different letter case maps to one
        /// entry.
        /// </summary>
        private Dictionary<string, DateTime> _usbFirstInstalled = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts with the scan label, and L.Changed sets the same key again so the label follows
        /// the language.
        /// </summary>
        private readonly RoundButton _primary = UiTheme.NewPrimary(L.T("quet-may-in"));
        /// <summary>
        /// The three ghost buttons start with empty text.
        /// </summary>
        private readonly RoundButton _second = UiTheme.NewGhost("");
        private readonly RoundButton _third = UiTheme.NewGhost("");
        private readonly RoundButton _fourth = UiTheme.NewGhost("");
        private readonly CheckBox _watchBox = new CheckBox();
        private readonly ToolTip _watchTip = new ToolTip { AutoPopDelay = 20000 };

        /// <summary>
        /// Holds the proposals whose rows are ticked in _list; the ItemCheck handler adds and
        /// removes entries by row index into _plan.
        /// </summary>
        private readonly HashSet<SetupProposal> _chosen = new HashSet<SetupProposal>();
        /// <summary>
        /// One handler set is created per window and shares a single PowerShellRunner.
        /// </summary>
        private readonly CommandHandlers _handlers = new CommandHandlers(new PowerShellRunner());
        private readonly List<string> _log = new List<string>();
        private readonly List<Outcome> _outcomes = new List<Outcome>();
        private readonly IgnoredLanDevices _ignoredLan = new IgnoredLanDevices(IgnoredLanDevices.DefaultPath);
        private readonly OrientationChoices _orientations = new OrientationChoices(OrientationChoices.DefaultPath);
        private DateTime _openedAt = DateTime.UtcNow;
        private readonly List<string> _queuesMadeByApp = new List<string>();
        private readonly HashSet<string> _outcomeSent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<SetupProposal> _plan = new List<SetupProposal>();
        private string _paperDriver = string.Empty;
        private readonly Dictionary<string, (string Kind, int Count)> _samples = new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase);
        private readonly Panel _cardsPanel = new Panel();
        private readonly Label _cardsTitle = new Label();
        private readonly Label _cardsText = new Label();
        private readonly Panel _cardsHost = new Panel();
        private readonly Panel _askPanel = new Panel();
        private readonly Dictionary<string, Outcome> _results = new Dictionary<string, Outcome>(StringComparer.OrdinalIgnoreCase);
        private readonly ToolTip _cardTips = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
        /// <summary>
        /// Ticks every 2500 ms once started.
        /// </summary>
        private readonly System.Windows.Forms.Timer _deviceTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        private readonly UsbFlapWatch _flaps = new UsbFlapWatch();
        /// <summary>
        /// Starts at DateTime.MinValue, so it is already in the past when the window opens.
        /// </summary>
        private DateTime _quietUntil = DateTime.MinValue;
        private readonly DualUseChoices _dualUse = new DualUseChoices(DualUseChoices.DefaultPath);
        private readonly HashSet<string> _useAsked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<FlagButton> _flags = new List<FlagButton>();
        private List<BluetoothPrinterInfo> _btFound = new List<BluetoothPrinterInfo>();
        private string _btRadio = "none";
        /// <summary>
        /// Unlike the neighbouring maps, this one compares keys case-sensitively (ordinal).
        /// </summary>
        private readonly Dictionary<string, CloudMatch> _btCloud = new Dictionary<string, CloudMatch>(StringComparer.Ordinal);
        private readonly BluetoothChoices _btChoices = new BluetoothChoices(BluetoothChoices.DefaultPath);
        private readonly Dictionary<string, BluetoothPrinterInfo> _btByQueue = new Dictionary<string, BluetoothPrinterInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _btAlreadyInstalled = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _btAuto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _sampleTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When preview is true, the funnel close record, telemetry, the watcher task and the watch
        /// prompt are all skipped. A non-blank updatedTo is reported through NoteSucceededAsync
        /// once the window is shown.
        /// </summary>
        public SetupWindow(string updatedTo = null, bool preview = false)
        {
            _preview = preview;
            _updatedTo = updatedTo;
            Text = Brand + "  ·  " + SelfUpdate.CurrentVersion;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.Canvas;

            // WinForms auto-scaling is off because every size goes through S. That is why
            // UiFit.Factor is set on the next line, before any S call.
            AutoScaleMode = AutoScaleMode.None;
            UiFit.Factor = FitFactor();
            // Below full fit, a smaller 9.5 pt font scaled by UiFit.Pt replaces the theme's body
            // font.
            Font = UiFit.Factor < 1f ? new Font("Segoe UI", UiFit.Pt(9.5f)) : UiTheme.Body;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // The logical size is 940×700. For example, at 144 DPI with factor 1 it becomes
            // 1410×1050 pixels.
            ClientSize = new Size(S(940), S(700));
            Icon applicationIcon = null;
            // The icon comes from the embedded resource "app.ico". If that resource is absent, the
            // form keeps its default icon and the header gets a null AppIcon.
            using (Stream iconStream =
                       typeof(SetupWindow).Assembly.GetManifestResourceStream("app.ico"))
                if (iconStream != null) applicationIcon = new Icon(iconStream);
            if (applicationIcon != null) Icon = applicationIcon;

            var header = _animator.Add(new WaveHeader
            {
                Dock = DockStyle.Top,
                Height = S(128),
                Text = Brand,
                Subtitle = L.T("app-subtitle"),
                AppIcon = applicationIcon,
            });
            var flagTips = new ToolTip();
            // One flag button is made per language, and only the current language's flag starts
            // selected.
            foreach (var (code, name) in L.Languages)
            {
                var flag = new FlagButton(code, L.Flag(code))
                {
                    Size = new Size(S(38), S(28)),
                    Selected = code == L.Current
                };
                flagTips.SetToolTip(flag, name);
                // Clicking the current language's flag does nothing. Any other flag switches the
                // language, which raises L.Changed, and then the selected mark is moved by
                // comparing each flag's Tag.
                flag.Click += delegate
                {
                    if (code == L.Current) return;
                    L.Set(code);
                    foreach (var other in _flags) other.Selected = other.Tag == (object)code;
                };
                _flags.Add(flag);
                header.Controls.Add(flag);
            }
            // Flags are placed from right to left, 30 px in from the right edge with 8 px gaps,
            // all at top 60. For example, with a 940-wide header and 38-wide flags, the last flag
            // lands at x = 940 − 30 − 46 = 864.
            header.Layout += delegate
            {
                int x = header.ClientSize.Width - S(30);
                for (int i = _flags.Count - 1; i >= 0; i--)
                {
                    x -= _flags[i].Width + S(8);
                    _flags[i].Top = S(60);
                    _flags[i].Left = x;
                }
            };
            var footer = _animator.Add(new FooterLine { Dock = DockStyle.Bottom, Height = S(40) });

            _watchBox.Dock = DockStyle.Right;
            _watchBox.AutoSize = false;
            _watchBox.Width = S(330);
            _watchBox.Padding = new Padding(0, 0, S(20), 0);
            _watchBox.CheckAlign = ContentAlignment.MiddleRight;
            _watchBox.TextAlign = ContentAlignment.MiddleRight;
            _watchBox.Font = new Font("Segoe UI", UiFit.Pt(9));
            _watchBox.ForeColor = UiTheme.Ink;
            _watchBox.BackColor = Color.Transparent;
            _watchBox.Text = L.T("watch.o-tick");
            _watchBox.Checked = WatchSetup.Enabled;
            _watchTip.SetToolTip(_watchBox, L.T("watch.hoi-y"));
            // The _watchSetting guard stops SetWatch from running when code, rather than the user,
            // changes the tick, as AskWatchOnce does.
            _watchBox.CheckedChanged += delegate { if (!_watchSetting) SetWatch(_watchBox.Checked); };
            footer.Controls.Add(_watchBox);

            // Right-to-left flow places the first button added, _primary, at the far right.
            var buttonBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = S(66),
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(S(24), S(12), S(24), S(6)),
                BackColor = UiTheme.Canvas
            };
            foreach (var button in new[] { _primary, _second, _third, _fourth })
            {
                // The primary button is 196 wide; the others are 172.
                button.Size = new Size(S(button == _primary ? 196 : 172), S(44));
                if (UiFit.Factor < 1f) button.Font = new Font("Segoe UI Semibold", UiFit.Pt(10));
                button.Margin = new Padding(S(10), 0, 0, 0);
                buttonBar.Controls.Add(button);
            }
            // _primary is awaited with no null check, while the other three only run when their
            // delegate is set.
            _primary.Click += async delegate { await _onPrimary(); };
            _second.Click += async delegate { if (_onSecond != null) await _onSecond(); };
            _third.Click += async delegate { if (_onThird != null) await _onThird(); };
            _fourth.Click += async delegate { if (_onFourth != null) await _onFourth(); };

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(28), S(10), S(28), S(2)) };

            _hero.Dock = DockStyle.Fill;
            _art = _animator.Add(new PrinterArt { Dock = DockStyle.Fill });
            var right = new Panel { Dock = DockStyle.Right, Width = S(380), Padding = new Padding(S(8), S(16), 0, 0) };
            var card = _animator.Add(new FeatureCard { Dock = DockStyle.Top, Height = S(228) });
            _heroText.Dock = DockStyle.Top;
            _heroText.Height = S(84);
            _heroText.Font = new Font("Segoe UI", UiFit.Pt(11));
            _heroText.ForeColor = UiTheme.Muted;
            _heroTitle.Dock = DockStyle.Top;
            _heroTitle.Height = S(48);
            _heroTitle.Font = new Font("Segoe UI Semibold", UiFit.Pt(19));
            _heroTitle.ForeColor = UiTheme.Ink;
            _heroTitle.AutoEllipsis = true;
            // Top-docked controls stack in reverse order of adding, so _heroTitle ends up on top,
            // then _heroText, then the feature card.
            right.Controls.Add(card);
            right.Controls.Add(_heroText);
            right.Controls.Add(_heroTitle);
            // Keeps the card 16 px narrower than the right column whenever the column lays out.
            right.Layout += delegate
            {
                card.Size = new Size(right.ClientSize.Width - S(16), S(228));
            };
            _hero.Controls.Add(_art);
            _hero.Controls.Add(right);

            _listPanel.Dock = DockStyle.Fill;
            // The list screen starts hidden, so the hero screen shows first.
            _listPanel.Visible = false;
            _headline.Dock = DockStyle.Top;
            _headline.Height = S(40);
            _headline.Font = new Font("Segoe UI Semibold", UiFit.Pt(16));
            _headline.ForeColor = UiTheme.Ink;
            _message.Dock = DockStyle.Top;
            _message.Height = S(80);
            _message.ForeColor = UiTheme.Muted;

            _list.Dock = DockStyle.Fill;
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.BorderStyle = BorderStyle.None;
            _list.Font = new Font("Segoe UI", UiFit.Pt(10));
            _list.ShowItemToolTips = true;
            // Row indexes beyond _plan are ignored, so only rows backed by a proposal change
            // _chosen. This requires the rows to be in the same order as _plan.
            _list.ItemCheck += delegate (object s, ItemCheckEventArgs e)
            {
                if (e.Index >= _plan.Count) return;
                if (e.NewValue == CheckState.Checked) _chosen.Add(_plan[e.Index]);
                else _chosen.Remove(_plan[e.Index]);
            };
            // A double-click reuses the second button's action without awaiting it, and does
            // nothing when that action is unset.
            _list.DoubleClick += delegate
            {
                if (_onSecond == null) return;
                Log("Thấy sồ trong danh sách → mở chọn lại.");
                _onSecond();
            };
            var listHolder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = UiTheme.Line };
            listHolder.Controls.Add(_list);
            _listPanel.Controls.Add(listHolder);
            _listPanel.Controls.Add(_message);
            _listPanel.Controls.Add(_headline);

            _activityHost.Dock = DockStyle.Bottom;
            _activityHost.Height = S(122);
            _activityHost.Padding = new Padding(0, S(12), 0, 0);
            _activityHost.Visible = false;
            _activity = _animator.Add(new ActivityPanel { Dock = DockStyle.Fill });
            _activityHost.Controls.Add(_activity);

            // The bottom-docked activity host is added last, so it docks first and the two Fill
            // panels share the space above it.
            body.Controls.Add(_listPanel);
            body.Controls.Add(_hero);
            body.Controls.Add(_activityHost);
            BuildFlowControls(body);

            // The header, added last, takes the very top. The footer docks below the button bar,
            // and the body fills what remains.
            Controls.Add(body);
            Controls.Add(buttonBar);
            Controls.Add(footer);
            Controls.Add(header);

            // _redraw holds the repaint for the screen now showing. The first one is the scan
            // prompt, whose primary action starts FindAndInstallAsync.
            _redraw = delegate
            {
                ShowHero(L.T("dang-tim-may-in"), L.T("hay-bat-may-in-va-cam"));
                SetButtons(L.T("quet-va-cai-may-in"), () => FindAndInstallAsync(), null, null, null, null, null, null);
            };
            _redraw();
            // On a language change, the fixed texts are reset, the list mirrors for Arabic, and
            // the current screen is redrawn.
            L.Changed += delegate
            {
                _primary.Text = L.T("quet-may-in");
                _list.RightToLeftLayout = L.IsArabic;
                _watchBox.Text = L.T("watch.o-tick");
                header.Subtitle = L.T("app-subtitle");
                header.Invalidate();
                // The open screen is drawn again in the new language.
                _redraw?.Invoke();
            };

            FormClosing += delegate
            {
                if (!_preview) RecordFunnelClose();
                // The key includes the open time in Unix ms, so each window session sends one
                // close record, carrying how long it was open and the queues it created.
                if (!_preview) Telemetry.TrySend("close-" + _openedAt.ToUnixMilliseconds(), new JObject
                {
                    ["openedMs"] = (long)(DateTime.UtcNow - _openedAt).TotalMilliseconds,
                    ["queues"] = new JArray(_queuesMadeByApp),
                });
            };
            // There are two Shown handlers. This one awaits the update check, while the next one
            // runs synchronously.
            Shown += async delegate
            {
                if (!_preview) Telemetry.FlushSoon();
                await CheckForUpdateAsync();
            };
            Shown += delegate
            {
                if (!_preview) { SelfUpdate.InstallWatcherTask(); AskWatchOnce(); }
                if (!string.IsNullOrWhiteSpace(updatedTo))
                {
                    // The task is discarded, not awaited, so showing the window never waits on it.
                    var _ = SelfUpdate.NoteSucceededAsync(updatedTo);
                }
            };
        }

        /// <summary>
        /// Lets the customer say what the unidentified network devices are: a printer
        /// (then typed by model name), a self-test page first, or nothing to show again.
        /// </summary>
        private async Task UnknownDevicesAsync()
        {
            // Only proposals flagged Unidentified are offered. The answers are 0 printer, 1
            // self-test page, 2 not a printer, and 3 back.
            var unknown = _plan.Where(p => p.Unidentified).ToList();
            if (unknown.Count == 0) return;
            string lines = string.Join("\n", unknown.Select(p => "• " + p.Address + (p.Hint != null ? " — " + p.Hint : string.Empty)));
            int choice = Ask(L.T("chua-ro.tieu-de"), L.F("chua-ro.y", lines),
                new[] { L.T("chua-ro.la-may-in"), L.T("chua-ro.trang-tu-kiem"), L.T("chua-ro.khong-phai"), L.T("flow.quay-lai") });
            // A self-test answer shows the instructions first, then carries on exactly like the
            // printer answer.
            if (choice == 1)
            {
                Inform(L.T("chua-ro.cach-in-trang-tu-kiem"), L.T("chua-ro.trang-tu-kiem"));
                choice = 0;
            }
            if (choice == 0)
            {
                // With one unknown device there is no picker. Otherwise, going back from the
                // picker returns null and ends the flow.
                var device = unknown.Count == 1 ? unknown[0] : PickDevice(unknown, L.T("chua-ro.may-nao-la-may-in"));
                if (device == null) return;
                string typed = AskText(L.T("chua-ro.la-may-in"), L.F("chua-ro.nhap-ten-y", device.Address),
                    L.T("chua-ro.ten-model"), L.T("chua-ro.tim-driver"));
                if (string.IsNullOrWhiteSpace(typed)) return;
                string model = typed.Trim();
                // The typed model is trimmed and capped at 60 characters.
                if (model.Length > 60) model = model.Substring(0, 60);
                // The device leaves the survey's candidates before being added as a typed LAN
                // find, so it is not listed twice.
                RemoveCandidate(device.Address);
                Telemetry.Record("lan-unknown", new JObject { ["action"] = "typed", ["count"] = unknown.Count });
                await AddFoundAsync(new LanFound(device.Address, model, false, "typed", null, false), UsedHosts(_usedPrinters));
                return;
            }
            // Anything other than "not a printer" ends here, including back and a closed dialog.
            if (choice != 2) return;

            List<SetupProposal> targets = unknown.Count == 1 ? unknown : null;
            if (targets == null)
            {
                var options = unknown.Select(p => p.Address + (p.Hint != null ? " — " + p.Hint : string.Empty)).ToList();
                // The option list is "all" at index 0, devices at 1..n, and back at n+1. For
                // example, with 3 devices, picking 4 means back, and picking 2 hides unknown[1].
                options.Insert(0, L.F("chua-ro.tat-ca", unknown.Count));
                options.Add(L.T("flow.quay-lai"));
                int picked = Ask(L.T("chua-ro.khong-phai"), L.T("chua-ro.an-thiet-bi-nao"), options);
                if (picked < 0 || picked > unknown.Count) return;
                targets = picked == 0 ? unknown : new List<SetupProposal> { unknown[picked - 1] };
            }
            // Hidden addresses are saved to the ignore list and removed from the survey before the
            // plan is rebuilt.
            _ignoredLan.Add(targets.Select(p => p.Address));
            foreach (var target in targets) RemoveCandidate(target.Address);
            Telemetry.Record("lan-unknown", new JObject { ["action"] = "hidden", ["count"] = targets.Count });
            _plan = await ReplanAsync();
            Inform(L.F("chua-ro.da-an", targets.Count));
            // The idle screen returns if any real, non-onboard proposal or installed printer
            // remains; otherwise the nothing-found screen shows.
            if (_plan.Any(p => !p.Onboard && !p.Unidentified) || _installed.Count > 0) ShowIdle();
            else ShowNothingFound();
        }

        private SetupProposal PickDevice(List<SetupProposal> devices, string question)
        {
            var options = devices.Select(p => p.Address + (p.Hint != null ? " — " + p.Hint : string.Empty)).ToList();
            options.Add(L.T("flow.quay-lai"));
            int picked = Ask(L.T("chua-ro.tieu-de"), question, options);
            // The trailing back option has index devices.Count, so it and a negative answer both
            // return null.
            if (picked < 0 || picked >= devices.Count) return null;
            return devices[picked];
        }

        private void RemoveCandidate(string address)
        {
            // A null survey or a missing candidates array makes this a no-op.
            var candidates = _survey?["candidates"] as JArray;
            if (candidates == null) return;
            // Addresses are normalized on both sides so that differently written forms of the same
            // address match. ToList takes a snapshot so rows can be removed while looping.
            foreach (var row in candidates.OfType<JObject>()
                         .Where(r => NetworkAddress.Normalize(r["address"]?.ToString()) == NetworkAddress.Normalize(address))
                         .ToList())
                row.Remove();
        }

        private async Task CheckForUpdateAsync()
        {
            try
            {
                // This quick check only reads the decision without downloading. A Skip decision or
                // one with no download leaves _pendingUpdate unchanged.
                using (var client = new UpdateClient(8000))
                {
                    var found = await client.CheckAsync(SelfUpdate.CurrentVersion, false, CancellationToken.None, SelfUpdate.ManifestUrl);
                    Log("Kiểm tra bản mới: " + found.Decision.Reason +
                        (found.Failure != null ? " " + found.Failure : string.Empty));
                    if (found.Decision.Action == UpdateAction.Skip || !found.Decision.HasDownload) return;
                    _pendingUpdate = found.Decision;
                }
            }
            catch (Exception ex) { Log("Kiểm tra bản mới lỗi: " + ex.Message); return; }
            await OfferUpdateIfIdleAsync();
        }

        private void AskWatchOnce()
        {
            // again is true when watching is on but auto-fix was never agreed. In that case the
            // prompt reappears even if it was asked before.
            bool again = WatchSetup.Enabled && !WatchSetup.AutoFixAgreed;
            if (_preview || _askedWatchThisRun || (!again && (WatchSetup.Asked || WatchSetup.Enabled))) return;
            _askedWatchThisRun = true;
            var card = new CornerBox(L.T("watch.hoi-tieu-de"), L.T("watch.hoi-y"),
                new[] { L.T("watch.bat"), L.T("watch.khong-can") }, 60,
                delegate(int choice)
                {
                    WatchSetup.MarkAsked();
                    // Every answer except 1 turns watching on. Only choice 0 also agrees to
                    // auto-fix and registers its task. Any other answer counts as "default",
                    // unregisters that task, and turns watching off only when it was already on.
                    bool turning = choice != 1;
                    if (turning) WatchSetup.Enable(Log);
                    else if (again) WatchSetup.Disable(Log);
                    WatchSetup.MarkAutoFixAgreed(choice == 0);
                    // Registering or unregistering runs off the UI thread.
                    if (choice == 0) Task.Run(() => AutoFixTask.Register(Log));
                    else Task.Run(() => AutoFixTask.Unregister(Log));
                    Log("Watch: " + (turning ? "on" : "off") + " (asked, choice " + choice + ").");
                    Telemetry.Record("watch", new JObject { ["on"] = turning, ["choice"] = choice == 1 ? "off" : choice == 0 ? "on" : "default" });
                    // The checkbox is updated on the UI thread under the _watchSetting guard, so
                    // SetWatch does not run a second time.
                    if (IsHandleCreated) BeginInvoke(new Action(delegate { _watchSetting = true; _watchBox.Checked = WatchSetup.Enabled; _watchSetting = false; }));
                });
            card.Show();
        }

        /// <summary>
        /// Moves the update offer onto the UI thread; it is skipped there while the window is busy.
        /// </summary>
        private void OfferUpdateLater()
        {
            // Does nothing without a pending update or before the window handle exists.
            if (_pendingUpdate == null || !IsHandleCreated) return;
            BeginInvoke(new Action(async delegate { await OfferUpdateIfIdleAsync(); }));
        }

        private async Task OfferUpdateIfIdleAsync()
        {
            var decision = _pendingUpdate;
            // While busy, the decision stays pending for a later try. Otherwise it is cleared so
            // it is offered only once.
            if (decision == null || _busy) return;
            _pendingUpdate = null;
            bool required = decision.Action == UpdateAction.Required;
            string detail = L.F("ung-dung-se-tai-ban-moi",
                required ? L.F("ban-dang-dung-da-cu-va", SelfUpdate.CurrentVersion) : L.F("dang-dung-ban", SelfUpdate.CurrentVersion),
                decision.Notes != null ? L.F("co-gi-moi", decision.Notes) : string.Empty,
                Megabytes(decision.SizeBytes));
            // A required update offers a single button, and any other answer, such as closing the
            // dialog, closes the window.
            int choice = Ask(L.F("co-ban-moi", decision.Version), detail,
                required ? new[] { L.T("cap-nhat-ngay") } : new[] { L.T("cap-nhat-ngay"), L.T("de-sau") });
            if (choice != 0) { if (required) Close(); return; }
            string target = SelfUpdate.CurrentPath;
            if (target == null) { Inform(L.T("khong-cap-nhat-duoc-khong-tim")); return; }
            _activity.Title = L.F("dang-tai-ban-moi", decision.Version);
            Status(L.T("tai-xong-ung-dung-se-tu"));
            SetBusy(true);
            UpdateCheck found;
            try
            {
                // This second check downloads the installer. SetBusy is undone in finally, even if
                // the download throws.
                using (var client = new UpdateClient(120000))
                    found = await client.CheckAsync(SelfUpdate.CurrentVersion, true, CancellationToken.None, SelfUpdate.ManifestUrl, "PrileZa-Setup-");
            }
            finally { SetBusy(false); }
            if (found.InstallerPath == null)
            {
                Log("Cập nhật lỗi: " + found.Failure);
                Telemetry.Record("update", new JObject { ["from"] = SelfUpdate.CurrentVersion, ["to"] = decision.Version, ["ok"] = false, ["error"] = "download" });
                Telemetry.FlushSoon();
                // Vietnamese shows the raw failure text or a fallback; other languages always show
                // the fixed message.
                Inform(L.F("chua-cap-nhat-duoc", L.Current == "vi" ? (found.Failure ?? L.T("khong-tai-duoc-ban-moi")) : L.T("khong-tai-duoc-ban-moi"),
                    required ? string.Empty : L.T("anh-chi-van-dung-duoc-ban")));
                if (required) Close();
                return;
            }
            Log("Đã tải bản " + decision.Version + ", đang thay bản cũ.");
            // The replacement is started and the window closed so that the running copy can be
            // swapped.
            SelfUpdate.StartReplacement(found.InstallerPath, target, decision.Version ?? "?");
            Close();
        }

        private int S(int pixels)
        {
            // Scales a 96-DPI pixel value by DPI and fit factor. For example, 940 at 120 DPI with
            // factor 0.8 gives 940 × 1.25 × 0.8 = 940.
            return (int)Math.Round(pixels * UiFit.Dpi / 96.0 * UiFit.Factor);
        }

        private float FitFactor()
        {
            float forced;
            // CAIMAYIN_FIT overrides the factor, read with invariant culture, and is used only
            // when it lies between 0.5 and 1.
            if (float.TryParse(Environment.GetEnvironmentVariable("CAIMAYIN_FIT"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out forced) && forced >= 0.5f && forced <= 1f)
                return forced;
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            double scale = UiFit.Dpi / 96.0;
            int frame = SystemInformation.FixedFrameBorderSize.Width * 2 + (int)(24 * scale);
            int caption = SystemInformation.CaptionHeight + SystemInformation.FixedFrameBorderSize.Height * 2 + (int)(16 * scale);
            // The 940×700 layout at the current DPI is fitted inside the working area of the
            // screen under the cursor, less frame and caption. For example, if those take 30 and
            // 50 px, a 1366×728 area gives min(1336/940, 678/700) ≈ 0.969.
            double fit = Math.Min((area.Width - frame) / (940.0 * scale), (area.Height - caption) / (700.0 * scale));
            // The result is clamped to 0.55–1, so the window never grows past full size.
            return (float)Math.Max(0.55, Math.Min(1.0, fit));
        }

        private static string Err(Exception error)
        {
            // Vietnamese gets the raw exception message. Other languages look up the
            // CommandException code, or UNKNOWN_ERROR, and fall back to the generic text when that
            // lookup is empty.
            if (L.Current == "vi") return error.Message;
            string text = L.T("error." + ((error as CommandException)?.ErrorCode ?? "UNKNOWN_ERROR"));
            return text.Length > 0 ? text : L.T("error.generic");
        }
    }
}
