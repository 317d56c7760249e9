/*
 * Runs the scan step of the setup form. It starts several probes at once: the printer survey,
 * serial devices, installed printers, local driver folders, hardware IDs, health, USB install
 * dates and a LAN search. It merges their results into a list of setup proposals, then logs and
 * records telemetry about what it found. ScanAsync fills the shared fields _survey, _inputs,
 * _installed, _usedPrinters and _health, which PlanAsync and EnterIpAsync read later, so
 * EnterIpAsync runs a scan first while they are null. SetBusy, SetButtons and ShowOnly or Swap
 * manage busy state, button labels with their handlers, and which panel is visible. Run wraps
 * button handlers so that an exception is logged and shown to the user instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
        /// <summary>
        /// Wraps an async button handler. A null action does nothing, and any exception is logged,
        /// busy state is cleared and a localized error message is shown.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            if (action == null) return;
            try { await action(); }
            catch (Exception err)
            {
                Log("Lỗi: " + err.Message);
                // Without this, an action that failed partway through a scan would leave every
                // button and flag disabled and the wait cursor showing.
                SetBusy(false);
                Inform(L.F("co-loi-xay-ra", Err(err)), null);
            }
        }

        /// <summary>
        /// Every call rewrites all four buttons, not just the ones named. A null label hides its
        /// button and stores the given (possibly null) handler, so ShowStart, which passes only a
        /// primary, hides and unbinds the other three.
        /// </summary>
        private void SetButtons(string primary,
            Func<Task> onPrimary,
            string second = null, Func<Task> onSecond = null,
            string third = null, Func<Task> onThird = null,
            string fourth = null, Func<Task> onFourth = null)
        {
            Set(_primary, primary, onPrimary, f => _onPrimary = f);
            Set(_second, second, onSecond, f => _onSecond = f);
            Set(_third, third, onThird, f => _onThird = f);
            Set(_fourth, fourth, onFourth, f => _onFourth = f);
        }

        /// <summary>
        /// Shows the button only when a label is given; a null label becomes empty text. The store
        /// callback writes the handler into the field that matches this button.
        /// </summary>
        private static void Set(RoundButton button, string text, Func<Task> action,
            Action<Func<Task>> store)
        {
            button.Text = text ?? string.Empty;
            button.Visible = text != null;
            store(action);
        }

        /// <summary>
        /// Busy disables all four buttons and every flag and shows the activity host and wait
        /// cursor. Leaving busy also clears the progress value.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _activityHost.Visible = busy;
            _art.Working = busy;
            if (!busy) _activity.Progress = null;
            foreach (var button in new[] { _primary, _second, _third, _fourth }) button.Enabled = !busy;
            foreach (var flag in _flags) flag.Enabled = !busy;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Changes only the detail line. It also makes the activity host visible even when the form
        /// is not busy, and Invalidate repaints it with the new text.
        /// </summary>
        private void Status(string detail)
        {
            _activity.Detail = detail;
            _activityHost.Visible = true;
            _activity.Invalidate();
        }

        private void ShowHero(string title, string text)
        {
            _heroTitle.Text = title;
            _heroText.Text = text;
            ShowOnly(_hero);
        }

        private void ShowListMode()
        {
            ShowOnly(_listPanel);
        }

        /// <summary>
        /// Brings the shown control to the front and then sends the activity host to the back.
        /// Layout, invalidation of the control and its children, and Update force an immediate
        /// synchronous repaint.
        /// </summary>
        private void Swap(Control show, Control hide)
        {
            show.Visible = true;
            show.BringToFront();
            hide.Visible = false;
            _activityHost.SendToBack();
            show.PerformLayout();
            show.Invalidate(true);
            show.Update();
        }

        /// <summary>
        /// Records itself as the redraw target and binds only the primary button, which starts a
        /// full scan.
        /// </summary>
        private void ShowStart()
        {
            _redraw = ShowStart;
            _showingResults = false;
            ShowHero(L.T("cai-may-in-chi-voi-mot"), L.T("ung-dung-tu-tim-may-in"));
            SetButtons(L.T("quet-va-cai-may-in"), () => ScanAsync(false));
        }

        /// <summary>
        /// With quick set, a LAN result from an earlier scan is reused instead of searching again;
        /// everything else is always re-read.
        /// </summary>
        private async Task ScanAsync(bool quick = false)
        {
            _showingResults = false;
            ShowHero(L.T("dang-tim-may-in"), L.T("hay-bat-may-in-va-cam"));
            _activity.Title = L.T("dang-tim-may-in-va-driver");
            _activity.Detail = L.F("dang-do-cong-usb-cong-com", _folder == null ? "" : L.F("thu-muc", _folder));
            _activity.Progress = null;
            SetBusy(true);
            // All buttons are hidden while scanning.
            foreach (var button in new[] { _primary, _second, _third, _fourth }) button.Visible = false;
            Log("Bắt đầu quét" + (_folder == null ? "." : ", thêm thư mục " + _folder + "."));
            // The folder is copied to a local before Task.Run, so the driver scan uses the value
            // at the start of the scan even if _folder changes meanwhile.
            string folder = _folder;
            DateTime scanStarted = DateTime.UtcNow;
            var surveyTask = _handlers.DiscoverPrintersAsync();
            var serialTask = _handlers.ListSerialDevicesAsync();
            var existingTask = _handlers.DetectPrintersAsync();
            var localTask = Task.Run(() => LocalDriverScan.Scan(folder, Environment.Is64BitOperatingSystem));
            var idsTask = _handlers.ReadPrinterHardwareIdsAsync();
            var healthTask = ReadHealthAsync(false);
            var datesTask = _handlers.ReadUsbPrinterInstallDatesAsync();
            // The LAN task is kept out of the WhenAll below, because it may be left running when a
            // USB printer has already been found.
            var lanTask = quick && _lastLan != null
                ? Task.FromResult(_lastLan) : FindLanAsync();
            await Task.WhenAll(surveyTask, serialTask, existingTask, localTask, idsTask, healthTask, datesTask);
            _usbFirstInstalled = datesTask.Result;
            var hardwareIds = idsTask.Result;
            _health = healthTask.Result;
            var usedHosts = UsedHosts(existingTask.Result["printers"]);
            bool hasUsb = (surveyTask.Result["candidates"] as JArray ?? new JArray())
                .OfType<JObject>().Any(c => c["source"]?.ToString() == "usb");
            // If the survey found a USB candidate and the LAN search has not finished, the scan
            // goes on without it and JoinLanLaterAsync merges it later. Otherwise the scan waits
            // for the LAN result here.
            bool lanLate = hasUsb && !lanTask.IsCompleted;
            if (!lanLate)
            {
                var found = await lanTask;
                _lastLan = found;
                // Adds LAN printers that are not ignored into the survey result in place and
                // returns how many were added. usedHosts is passed so that hosts with an installed
                // queue can be told apart.
                int fresh = StandaloneSetup.AddLanPrinters(surveyTask.Result, _ignoredLan.Visible(found.Found), usedHosts);
                LogLan(found, usedHosts, fresh);
            }

            var local = localTask.Result;
            _installed = InstalledPrinters.From(existingTask.Result["printers"]);
            // Must run before _queuesSeen is replaced, because Appeared compares the previous
            // snapshot with the new installed list. The snapshot then holds every queue name plus
            // each printer name for the next scan.
            foreach (var p in SetupFunnel.Appeared(_queuesSeen, _installed, _queuesMadeByApp))
                Telemetry.Record("appeared", new JObject
                {
                    ["driver"] = p.Driver, ["connection"] = Telemetry.ConnectionOf(p.Port)
                });
            _queuesSeen = _installed
                .SelectMany(p => p.Queues.Concat(new[] { p.Name }))
                .ToList();
            Log("Máy in đã cài: " + string.Join(", ", _installed.Select(p => p.Name + " (" + p.Port + ", " + p.StatusText + ")")) + ".");
            // Keeps only PortName values that are strings; missing or non-string values are
            // dropped.
            var usedPorts = (existingTask.Result["printers"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Select(p => p["PortName"]?.Type == JTokenType.String ? p["PortName"].Value<string>() : null)
                .Where(p => p != null)
                .ToList();
            var queries = StandaloneSetup.CloudQueries(surveyTask.Result, hardwareIds);
            foreach (var query in queries)
                Log("Máy " + query.Name + ": mã " + string.Join(", ", query.HardwareIds));
            IReadOnlyDictionary<string, CloudMatch> cloud = new Dictionary<string, CloudMatch>();
            _cloudProblem = null;
            // The catalog is only queried when there is at least one query; otherwise cloud stays
            // an empty dictionary. A CommandException is stored in _cloudProblem (which makes
            // cloudOk false in telemetry), while any other exception reaches Run.
            if (queries.Count > 0)
            {
                try
                {
                    cloud = await DriverCloud.LookupAsync(CatalogBaseUrl, queries, CancellationToken.None,
                        (attempt, why) =>
                        {
                            Log("Driver catalog: no answer (" + why + "), try " + attempt + ".");
                            Status(L.T("flow.dang-thu-lai-kho"));
                        });
                    Log("Kho driver: hỏi " + queries.Count + " máy, có " + cloud.Count + " gói.");
                }
                catch (CommandException err)
                {
                    _cloudProblem = Err(err);
                    Log("Kho driver: " + err.Message);
                }
            }

            var inputs = new PlanInputs
            {
                Models = local.Models,
                Installers = local.Installers,
                Serial = serialTask.Result,
                UsedPorts = usedPorts,
                Cloud = cloud,
                HardwareIds = hardwareIds
            };
            _survey = surveyTask.Result;
            _inputs = inputs;
            // Feeds the current USB candidate names to the flap tracker, using an empty string
            // when a name is missing. Its result marks whether the cable looks unstable.
            _cableShaky = _flaps.Record(DateTime.UtcNow,
                ((_survey["candidates"] as JArray) ?? new JArray())
                    .OfType<JObject>().Where(c => c["source"]?.ToString() == "usb")
                    .Select(c => c["name"]?.ToString() ?? string.Empty));
            _usedPrinters = existingTask.Result["printers"];
            _activity.Detail = L.T("dang-chon-driver-phu-hop-cho");
            // PlanAsync reads _survey, _inputs, _health and _installed, so all of these must be
            // assigned before this call.
            _plan = await PlanAsync();
            Log("Driver trên đĩa: " + local.InfFiles + " tệp .inf, " + local.Models.Count + " model, "
                + local.Installers.Count + " bộ cài — tìm ở " + string.Join(", ", local.Roots) + ".");
            Log("Cổng COM: " + string.Join(", ", serialTask.Result.Select(d => d.Name)) + ".");
            Log("Tìm thấy " + _plan.Count + " việc có thể làm.");
            foreach (var item in _plan) Log("  " + Describe(item));
            // found counts proposals that are neither onboard nor unidentified, and moved counts
            // installed printers with a diagnosis code ending in "-moved". seconds is rounded to
            // one decimal, so a scan of 12.34 s is recorded as 12.3.
            Telemetry.Record("scan", new JObject
            {
                ["usb"] = _plan.Count(p => p.Connection == "usb"),
                ["lan"] = _plan.Count(p => p.Connection == "lan"),
                ["com"] = _plan.Count(p => p.Connection == "com"),
                ["installed"] = _installed.Count,
                ["found"] = _plan.Count(p => !p.Onboard && !p.Unidentified),
                ["unknown"] = _plan.Count(p => p.Unidentified),
                ["moved"] = _health == null ? 0
                    : _installed.Count(p => PrinterDoctor.Diagnose(p, _health).Any(f => f.Code.EndsWith("-moved", StringComparison.Ordinal))),
                ["needsFix"] = _installed.Count(p => HealthNote(p) != null),
                ["seconds"] = Math.Round((DateTime.UtcNow - scanStarted).TotalSeconds, 1),
                ["cloudOk"] = _cloudProblem == null,
                ["usbFlaps"] = _flaps.RecentChanges,
                ["lanUnknown"] = UnknownCount
            });
            Telemetry.FlushSoon();
            // Busy is cleared before the late LAN join and the Bluetooth start, so the user can
            // act on the results while those continue.
            SetBusy(false);
            if (lanLate)
            {
                _lanSearching = true;
                JoinLanLaterAsync(lanTask);
            }
            StartBluetooth(quick);
            await AfterScanAsync();
        }

        /// <summary>
        /// Writes two log lines. The ARP table is cut to its first 20 entries, and each responding
        /// address shows its name, or else a receipt-printer label when EscPos is true. Addresses
        /// in usedHosts are marked as already installed.
        /// </summary>
        private void LogLan(LanScanResult lan, ICollection<string> usedHosts, int added)
        {
            Log("Dò máy in mạng: " + (lan.Networks.Count == 0
                ? "KHÔNG có card mạng nào để dò"
                : "card " + string.Join(", ", lan.Networks))
                + " · thử " + lan.Tried + " địa chỉ, cổng 9100"
                + " · bảng ARP: " + (lan.Arp.Count == 0 ? "trống" : string.Join(", ", lan.Arp.Take(20))) + ".");
            Log("Máy in mạng (cổng 9100): " + (lan.Found.Count == 0
                ? "không máy nào trả lời"
                : string.Join(", ", lan.Found.Select(p => p.Address
                    + (p.Name != null ? " " + p.Name : p.EscPos ? " (máy in hóa đơn)" : string.Empty)
                    + (usedHosts.Contains(p.Address) ? " — đã cài rồi" : string.Empty))))
                + (added > 0 ? " · " + added + " máy mới." : "."));
        }

        /// <summary>
        /// The planner runs off the UI thread on local copies of _survey and _inputs. It is then
        /// filtered, probed over IPP and extended with Bluetooth proposals, in that order.
        /// </summary>
        private async Task<List<SetupProposal>> PlanAsync()
        {
            var survey = _survey;
            var inputs = _inputs;
            var plan = await Task.Run(() => StandaloneSetup.Plan(survey, inputs));
            if (_health != null)
            {
                var moved = PrinterDoctor.MovedUsbTargets(_installed, _health);
                int before = plan.Count;
                // Drops USB proposals whose port name is in the moved set from health. Proposals
                // with a null port name, and all non-USB proposals, are kept.
                plan = plan.Where(p => p.Connection != "usb" || p.PortName == null || !moved.Contains(p.PortName)).ToList();
                if (plan.Count < before)
                    Log("Bỏ khỏi danh sách máy mới: máy đã cài, chỉ cắm sang cổng "
                        + string.Join(", ", moved) + ".");
            }

            // At most the first 8 proposals that want IPP are probed, all concurrently.
            var askIpp = plan.Where(StandaloneSetup.WantsIpp).Take(8).ToList();
            if (askIpp.Count > 0)
            {
                var probed = await Task.WhenAll(askIpp.Select(async p => new
                {
                    Proposal = p,
                    Ipp = await IppProbe.ProbeAsync(p.Address, CancellationToken.None)
                }));
                foreach (var done in probed)
                {
                    Log("IPP " + done.Proposal.Address + " (" + done.Proposal.PrinterName + "): "
                        + (done.Ipp == null ? "không trả lời." : "có, " + done.Ipp.Url + (done.Ipp.MakeAndModel != null ? " · " + done.Ipp.MakeAndModel : string.Empty)));
                    if (done.Ipp != null)
                    {
                        // Each answered proposal is replaced at its own index, so the order of the
                        // plan is kept; a proposal no longer in the list is skipped.
                        int at = plan.IndexOf(done.Proposal);
                        if (at >= 0) plan[at] = StandaloneSetup.ViaIpp(done.Proposal, done.Ipp);
                    }
                }
                Telemetry.Record("ipp-probe", new JObject { ["asked"] = askIpp.Count, ["answered"] = probed.Count(a => a.Ipp != null) });
            }
            // Bluetooth proposals are appended last, so the moved-port filter and IPP probing
            // never touch them.
            plan.AddRange(BluetoothProposals());
            return plan;
        }

        /// <summary>
        /// The ARP hosts are read first and passed to the LAN search. Any failure is logged and
        /// turned into an empty result, so a broken LAN search never stops the scan.
        /// </summary>
        private async Task<LanScanResult> FindLanAsync()
        {
            try { return await PosPrinterScan.FindLanPrintersAsync(await _handlers.ReadArpHostsAsync(), CancellationToken.None); }
            catch (Exception err)
            {
                Log("Dò máy in mạng lỗi: " + err.Message);
                return new LanScanResult(new List<LanFound>(), new List<string>(), 0, new List<string>());
            }
        }

        private List<string> UsedHosts(JToken printers)
        {
            var hosts = new List<string>();
            foreach (var printer in (printers as JArray ?? new JArray()).OfType<JObject>().ToList())
            {
                string port = printer["PortName"]?.Type == JTokenType.String ? printer["PortName"].Value<string>() : string.Empty;
                HealthPort seen;
                if (_health != null && _health.Ports.TryGetValue(port, out seen) && seen.Host != null) hosts.Add(seen.Host);
                var match = Regex.Match(port, @"^(?:IP_)?(\d{1,3}(?:\.\d{1,3}){3})(?:_\d+)?$");
                if (match.Success) hosts.Add(match.Groups[1].Value);
            }
            return hosts;
        }

        /// <summary>
        /// Makes sure scan data exists before asking for an address, and gives up quietly if the
        /// scan still leaves it unset.
        /// </summary>
        private async Task EnterIpAsync()
        {
            if (_survey == null || _inputs == null)
            {
                await ScanAsync();
                if (_survey == null || _inputs == null) return;
            }

            string typed = AskIp();
            // A null answer means the dialog was cancelled; a null from Normalize means the text
            // is not a usable address.
            if (typed == null) return;
            string address = NetworkAddress.Normalize(typed);
            if (address == null)
            {
                Inform(L.F("khong-phai-dia-chi-ip-vi", typed), null);
                return;
            }

            var used = UsedHosts(_usedPrinters);
            // outside means a private address on none of this computer's own subnets. For such an
            // address the duplicate check waits until after the probe, so an address that does not
            // answer can still lead to the off-subnet search.
            bool outside = PosNetSet.IsPrivate(address) && !PosNetSet.OnOwnSubnet(address, OwnAddresses(null));
            if (used.Contains(address) && !outside) { Inform(L.F("may-tinh-da-co-may-in", address), null); return; }

            _activity.Title = L.F("dang-thu-ket-noi-may-in", address);
            _activity.Progress = null;
            Status(L.T("dang-ket-noi-cong-in-9100"));
            SetBusy(true);
            LanFound found;
            // The finally block restores the form even when the probe throws; the exception then
            // reaches Run.
            try { found = await PosPrinterScan.ProbeHostAsync(address, CancellationToken.None); }
            finally { SetBusy(false); }
            Log("Nhập IP " + address + ": "
                + (found != null ? (found.Name ?? (found.EscPos ? "máy in hóa đơn" : "có trả lời"))
                    : "không trả lời ở cổng 9100."));
            // This path needs a wired adapter and the user's consent (choice 0). It then searches
            // only the subnet of the typed address, tagged "typed".
            if (found == null && outside)
            {
                var adapter = await _handlers.ReadWiredAdapterAsync();
                if (adapter == null) { Inform(L.T("may-tinh-chua-noi-mang-day"), null); return; }
                if (Ask(L.T("nhap-ip-may-in"),
                        L.F("may-in-x-khac-lop-mang", address, LocalHint()),
                        new[] { L.T("tim-ngay"), L.T("de-sau") }) != 0)
                    return;
                await SearchOffSubnetAsync(adapter, new List<(string, string)> { (PosNetSet.SubnetOf(address), address) }, "typed");
                return;
            }
            if (found == null) { Inform(L.F("chua-ket-noi-duoc-may-in", address, LocalHint()), null); return; }
            // This repeats the duplicate check for outside addresses that did answer.
            if (used.Contains(address)) { Inform(L.F("may-tinh-da-co-may-in", address), null); return; }
            await AddFoundAsync(found, used);
        }
    }
}
