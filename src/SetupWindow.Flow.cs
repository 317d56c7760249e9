using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using SupportAgent.App;

namespace DriverSetup.App
{
    /// <summary>Phần điều phối của cửa sổ: dò → tự cài → chọn tay → hướng dẫn lắp giấy → thêm máy.</summary>
    internal sealed partial class SetupWindow
    {
        // ---------------------------------------------------------------
        // Dò → tự cài máy nhận ra → chừa lại những máy còn lại để chọn
        // ---------------------------------------------------------------

        /// <summary>Menu phụ: các cách khác để thêm máy in. Thiết bị chưa rõ được đưa lên đầu.</summary>
        private async Task MoreAsync()
        {
            var items = new List<(string Label, Func<Task> Go)>();
            // Unknown devices are placed first in the menu, and only when there are any.
            if (UnknownCount > 0)
                items.Add((L.F("flow.xem-thiet-bi-chua-ro", UnknownCount), UnknownDevicesAsync));
            items.AddRange(new[]
            {
                (L.T("flow.quet-lai-tim"), (Func<Task>)(() => ScanAsync(false))),
                (L.T("flow.may-cam-day-mang-tim"), (Func<Task>)FindFactoryPrinterAsync),
                (L.T("flow.nhap-ip"), (Func<Task>)EnterIpAsync),
                (_btFound.Any(d => d.Kind == BluetoothKind.Maybe)
                    ? L.F("bt.menu-n", _btFound.Count(d => d.Kind == BluetoothKind.Maybe)) : L.T("bt.menu"), (Func<Task>)BluetoothMenuAsync),
                (L.T("flow.co-dia-driver-dai"), (Func<Task>)PickFolderAsync),
            });
            if (_plan.Any(p => p.Onboard) && !_showOnboard)
                items.Add((L.T("flow.may-cong-com"), () => { _showOnboard = true; ShowIdle(); return Task.CompletedTask; }));
            items.AddRange(new[]
            {
                (L.T("flow.luu-bao-cao-ho-tro"), (Func<Task>)SaveReportAsync),
                (L.T("flow.xem-chi-tiet"), () => { ShowPlan(); return Task.CompletedTask; }),
                (L.T("flow.quay-lai"), () => Task.CompletedTask),
            });
            var pick = Ask(L.T("flow.them-may-in-tieu-de"), L.T("flow.them-may-in-y"), items.Select(a => a.Label).ToList());
            // A negative pick means the dialog was cancelled, so nothing runs.
            if (pick >= 0) await items[pick].Go();
        }

        private Task StopAsync()
        {
            _stopRequested = true;
            _guideDone = true;
            _primary.Enabled = false;
            Status(L.T("flow.se-dung-sau-may-nay"));
            return Task.CompletedTask;
        }

        private async Task InstallListAsync(List<SetupProposal> chosen)
        {
            if (chosen.Count == 0 || _installRunning) return;
            // Tất cả giấy phép hỏi TRƯỚC khi máy nào bắt đầu cài: máy nào không được đồng ý thì bỏ qua.
            var declined = new HashSet<SetupProposal>();
            foreach (var p in chosen.Where(p => p.DriverSource == "cloud"))
                if (p.Cloud?.Download != null
                    && !AcceptVendorTerms(p.Cloud, p.PrinterName))
                    declined.Add(p);
            _installRunning = true;
            _stopRequested = false;
            _cardsTitle.Text = chosen.Count == 1 ? L.F("flow.dang-cai-may", chosen[0].PrinterName) : L.F("flow.dang-cai-n-may", chosen.Count);
            _cardsText.Text = L.T("flow.khong-can-bam-gi");
            ShowOnly(_cardsPanel);
            SetButtons(L.T("flow.dung-lai"), StopAsync);
            var done = 0;
            int firstOutcome = _outcomes.Count;
            try
            {
                foreach (var p in chosen)
                {
                    // A stop request is checked only between printers. The printer that is
                    // installing finishes first, which is why the status text says the run will
                    // stop after this one.
                    if (_stopRequested) break;
                    if (declined.Contains(p))
                    {
                        _results[p.PrinterName] = new Outcome(p.PrinterName, false,
                            L.F("terms.chua-dong-y", p.Cloud.Vendor), false);
                        continue;
                    }
                    _installingNow = p;
                    RebuildCards();
                    SetBusy(true);
                    // Progress is taken before the counter goes up. With 4 rows the values are 0,
                    // 0.25, 0.5 and 0.75, so the bar never shows full while a row is still
                    // installing. Declined rows are skipped before this line and do not advance
                    // it.
                    _activity.Progress = (double)done++ / chosen.Count;
                    var started = DateTime.UtcNow;
                    string errorCode = null;
                    Outcome r;
                    // Only CommandException is caught here. Any other exception leaves the loop,
                    // but the outer finally still clears _installRunning, so later installs are
                    // not locked out.
                    try { r = await DoAsync(p); }
                    catch (CommandException ex) { errorCode = ex.ErrorCode; r = new Outcome(p.PrinterName, false, Err(ex), false); Log("Lỗi: " + p.PrinterName + " · " + ex.ErrorCode + " · " + ex.Message); }
                    finally { SetBusy(false); }
                    _results[p.PrinterName] = r;
                    // Hàng in có thể mang tên khác với máy được chọn: đánh dấu cả hai.
                    if (!string.Equals(r.Printer, p.PrinterName, StringComparison.OrdinalIgnoreCase))
                        _results[r.Printer] = r;
                    _outcomes.Add(r);
                    // A row counts as a success only when no error code was caught and the result
                    // says Ok. Only those queues are added to _queuesMadeByApp.
                    RecordInstall(p, errorCode == null && r.Ok,
                        errorCode, DateTime.UtcNow - started);
                    RecordOutcome(p, errorCode == null && r.Ok);
                    if (errorCode == null && r.Ok) _queuesMadeByApp.Add(r.Printer);
                }
            }
            finally
            {
                _installingNow = null;
                _installRunning = false;
                // Publisher notes gathered during the run are logged once and then cleared, so the
                // next run does not log them again.
                foreach (var n in _handlers.PublisherNotes) Log("Chữ ký driver: " + n);
                _handlers.PublisherNotes.Clear();
            }
            Telemetry.FlushSoon();
            // Máy in vừa cài xong (trong lượt này) có thể được đặt làm máy in mặc định.
            var installedNow = _outcomes.Skip(firstOutcome).Where(o => o.Ok && o.IsPrinter).Select(o => o.Printer)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            await AutoDefaultAsync(installedNow);
            // Bỏ khỏi kế hoạch những hàng đã cài thành công.
            _plan = _plan.Where(p => !(_results.TryGetValue(p.PrinterName, out var o) && o.Ok)).ToList();
            // Sets a 15-second window starting from the end of the installs.
            _quietUntil = DateTime.UtcNow.AddSeconds(15);
            // ĐỌC LẠI MÁY THẬT: cài chưa chắc đã chạy.
            _health = await ReadHealthAsync(false);
            await RefreshInstalledAsync();
            ShowIdle();
            // After a stop, the automatic rescan below is skipped, so a stop also ends the
            // install-then-rescan chain.
            if (_stopRequested) { return; }
            // Vừa cài driver cáp/driver hãng thì thiết bị đang cắm mới hiện ra: tự quét lại rồi cài luôn.
            if (_outcomes.Skip(firstOutcome).Any(o => o.Ok && !o.IsPrinter))
            {
                Log("Đã cài driver cáp / bộ cài của hãng — tự quét lại để thêm máy in.");
                await ScanAsync(true);
            }
        }

        /// <summary>Đặt một máy vừa cài làm máy in mặc định, chỉ khi máy in mặc định hiện tại cho phép thay.</summary>
        private async Task AutoDefaultAsync(List<string> installedNow)
        {
            // With nothing newly installed, the default printer is never read or changed.
            if (installedNow.Count == 0) return;
            try
            {
                var current = await _handlers.ReadDefaultPrinterAsync();
                // The current default is replaced only when PrintSetup.ShouldTakeDefault allows
                // it. Otherwise the user's choice stays as it is.
                if (!PrintSetup.ShouldTakeDefault(current))
                {
                    Log("Máy in mặc định giữ nguyên: " + current + ".");
                    return;
                }
                var pick = PrintSetup.DefaultCandidate(installedNow.Select(n => (n, (string)null)));
                if (pick == null) return;
                await _handlers.SetDefaultPrinterAsync(pick);
                _madeDefault = pick;
                Log("Tự đặt máy in mặc định: " + pick + " (trước đó: " + (current ?? "không có") + ").");
            }
            catch (Exception ex) { Log("Không tự đặt được máy in mặc định: " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // Máy mạng đến muộn
        // ---------------------------------------------------------------

        private async Task JoinLanLaterAsync(Task<LanScanResult> lanTask)
        {
            LanScanResult lan;
            try { lan = await lanTask; }
            catch (Exception ex) { Log("Dò máy in mạng lỗi: " + ex.Message); _lanSearching = false; return; }
            _lastLan = lan;
            _lanArrived = lan;
            await MergeLanIfIdleAsync();
        }

        /// <summary>Chỉ gộp và vẽ lại khi rảnh.</summary>
        private async Task MergeLanIfIdleAsync()
        {
            // While the app is busy, installing, asking the user or not yet surveyed, the result
            // stays in _lanArrived and is merged on a later call. Nothing is lost; it is only
            // delayed.
            if (_lanArrived == null || _busy || _installRunning || _askOpen || IsDisposed
                || _survey == null || _inputs == null) return;
            var lan = _lanArrived;
            // The result is taken and cleared before any await, so a second call cannot merge the
            // same result twice.
            _lanArrived = null;
            _lanSearching = false;
            // Bỏ những máy đã có hàng in trên máy này.
            var taken = new HashSet<string>(UsedHosts(_usedPrinters), StringComparer.OrdinalIgnoreCase);
            foreach (var p in _installed)
                if (p.Port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)) taken.Add(p.Port.Substring(3));
            var added = StandaloneSetup.AddLanPrinters(_survey, _ignoredLan.Visible(lan.Found), taken);
            LogLan(lan, taken, added);
            if (added > 0)
            {
                // Only models that are not already in the catalog cache are looked up. A failed
                // lookup keeps the old cache, and the new printers are still planned.
                var known = new HashSet<string>(_inputs.Cloud.Keys, StringComparer.Ordinal);
                var qs = StandaloneSetup.CloudQueries(_survey).Where(q => !known.Contains(q.Key)).ToList();
                if (qs.Count > 0)
                {
                    try
                    {
                        var found = await DriverCloud.LookupAsync(CatalogBaseUrl, qs);
                        var merged = _inputs.Cloud.ToDictionary(p => p.Key, p => p.Value);
                        foreach (var kv in found) merged[kv.Key] = kv.Value;
                        _inputs.Cloud = merged;
                    }
                    catch (CommandException ex) { Log("Kho driver (máy mạng): " + ex.Message); }
                }
                _plan = await ReplanAsync();
                // Máy mạng vừa đến mà tự cài được thì cài luôn, trừ khi khách đang chọn ở bảng.
                var newlyReady = _plan.Where(p => p.Connection == "lan" && IsAuto(p)
                    && !_results.ContainsKey(p.PrinterName)).ToList();
                // Automatic installs are skipped while the selection table is open, so the user's
                // ticks are not disrupted. In that case the new LAN rows are only pre-ticked
                // below.
                if (newlyReady.Count > 0 && !_listPanel.Visible)
                {
                    await InstallListAsync(newlyReady);
                    return;
                }
            }
            if (_cardsPanel.Visible) { ShowIdle(); return; }
            if (_hero.Visible && _plan.Any(p => !p.Onboard && !p.Unidentified)) { ShowIdle(); return; }
            if (_listPanel.Visible)
                RedrawPlanKeepingTicks(_plan.Where(p => p.Connection == "lan" && IsAuto(p)
                    && !_results.ContainsKey(p.PrinterName)).Select(p => p.PrinterName));
        }

        /// <summary>Dựng lại kế hoạch, bỏ những máy đã cài thành công. <c>_installed</c>
        /// PHẢI nằm trong <c>UsedPorts</c>: nếu không, thêm máy sẽ chọn trùng đúng cổng máy đang dùng.</summary>
        private async Task<List<SetupProposal>> ReplanAsync()
        {
            if (_inputs != null)
                _inputs.UsedPorts = _installed.Select(p => p.Port)
                    .Concat(_inputs.UsedPorts).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return (await PlanAsync()).Where(p => !_results.TryGetValue(p.PrinterName, out var o) || !o.Ok).ToList();
        }

        // ---------------------------------------------------------------
        // Giấy ra hay chưa — hỏi máy in mạng, rồi hàng máy in
        // ---------------------------------------------------------------

        /// <summary>Máy này có giấy chưa. Máy có địa chỉ mạng thì hỏi thẳng máy, không được thì đọc
        /// trạng thái hàng máy in.</summary>
        private async Task<PaperState?> ReadPaperAsync(string printer)
        {
            var host = _plan.FirstOrDefault(p => p.Connection == "lan"
                && string.Equals(p.PrinterName, printer, StringComparison.OrdinalIgnoreCase))?.Address
                ?? IpOfQueue(printer);
            if (host != null)
            {
                var st = await PosPrinterScan.ReadPaperStateAsync(host);
                // If the printer gives no answer, fall back to the queue status. A null result
                // means "unknown", not "has paper", so callers only act on Out or CoverOpen.
                if (st != null) return st;
            }
            var queueStatus = await ReadQueueStatusAsync(printer);
            if (queueStatus == null) return null;
            // Bit 0x00400000 of the queue status is read as an open cover and is checked before
            // the no-paper test, so an open cover is reported as CoverOpen even when no-paper is
            // also set.
            if ((queueStatus.Value & 0x00400000) != 0) return PaperState.CoverOpen;
            return PaperLoadGuide.SaysNoPaper(queueStatus.Value) ? PaperState.Out : (PaperState?)null;
        }

        private string IpOfQueue(string printer)
        {
            var port = _installed.FirstOrDefault(p => p.Queues.Contains(printer, StringComparer.OrdinalIgnoreCase))?.Port ?? string.Empty;
            return port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)
                ? NetworkAddress.Normalize(port.Substring(3)) : null;
        }

        /// <summary>Máy báo không có giấy ngay lúc cài: chặn và cho lắp.</summary>
        private async Task PaperGateAsync(string printer, string driverName)
        {
            var s = await ReadPaperAsync(printer);
            if (s != PaperState.Out && s != PaperState.CoverOpen) return;
            await PaperHelpAsync(printer, driverName, s == PaperState.CoverOpen ? L.T("flow.may-bao-mo-nap") : L.T("flow.may-bao-het-giay"), true);
        }

        /// <summary>Chỉ từng bước lắp giấy theo đúng loại máy, rồi chờ đến khi máy báo có giấy hoặc
        /// hướng dẫn được đóng.</summary>
        private async Task PaperHelpAsync(string printer, string driverName, string reason, bool printerSaidSo)
        {
            var kind = PaperLoadGuide.KindOf(printer, driverName);
            // An unknown printer kind is treated as a drop-in receipt roll.
            if (kind == PaperLoadKind.Unknown) kind = PaperLoadKind.ReceiptDropIn;
            var hint = kind == PaperLoadKind.LabelRibbon ? L.T("flow.lap-giay-muc")
                : kind == PaperLoadKind.ReceiptDropIn ? L.T("flow.lap-giay-bill")
                : L.T("flow.lap-giay-tem");
            // When the printer itself reported the problem, loading paper ends the guide on its
            // own. Otherwise the user has to press the button.
            var done = printerSaidSo ? L.T("flow.lap-xong-tu-nhan") : L.T("flow.lap-xong-bam-nut");
            _guide = (printer, kind, reason, hint + "\n\n" + done);
            _guideDone = false;
            Log("Hướng dẫn lắp giấy: " + printer + " · " + reason);
            Telemetry.Record("print", new JObject { ["guide"] = kind.ToString(), ["reason"] = printerSaidSo ? "printer" : "customer" });
            // The busy state is dropped while the guide is shown and restored after it, so an
            // install that was running carries on looking busy.
            var wasBusy = _busy;
            SetBusy(false);
            SetButtons(L.T("flow.dung-lai"), StopAsync);
            RebuildCards();
            ShowOnly(_cardsPanel);
            // Hỏi lại máy mỗi 3 giây; đã thấy máy báo hết giấy hoặc mở nắp thì ghi nhớ lại.
            var lastPoll = DateTime.MinValue;
            var sawNoPaper = printerSaidSo;
            while (!_guideDone && !IsDisposed)
            {
                // The loop wakes every 250 ms so closing the guide takes effect quickly, but the
                // printer is only polled about every 3 s.
                await Task.Delay(250);
                if (DateTime.UtcNow - lastPoll < TimeSpan.FromSeconds(3)) continue;
                lastPoll = DateTime.UtcNow;
                var now = await ReadPaperAsync(printer);
                // The guide only counts paper as loaded after it has seen no paper or an open
                // cover at least once. This stops a printer that already read Ok from closing the
                // guide at once.
                if (now == PaperState.Out || now == PaperState.CoverOpen) sawNoPaper = true;
                if (PaperLoadGuide.PaperJustLoaded(sawNoPaper, now == PaperState.Ok || now == PaperState.NearEnd)) { Log("Máy báo đã có giấy: " + printer + "."); break; }
            }
            _guide = null;
            RebuildCards();
            // The Stop button is set back only during an install. The caller sets up the buttons
            // in the other cases.
            if (_installRunning) SetButtons(L.T("flow.dung-lai"), StopAsync);
            if (wasBusy) SetBusy(true);
        }

        /// <summary>Chữ dưới tiêu đề thẻ: cao hơn và màu cảnh báo khi cần khách chú ý, còn lại thấp và nhạt.</summary>
        private void CardsNote(bool warn)
        {
            _cardsText.Height = S(warn ? 46 : 30);
            _cardsText.ForeColor = warn ? UiTheme.Warn : UiTheme.Muted;
        }
    }
}
