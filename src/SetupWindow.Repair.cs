/*
 * Handles the telemetry, paper-orientation and repair parts of the setup window. It records one
 * outcome per printer and a closing summary, and keeps what the driver reported when paper size
 * and orientation were set, which later feeds hints and a paper event. FixPrinterAsync reads
 * health facts, probing a network target and scanning the LAN when the target does not answer. It
 * then asks PrinterDoctor for findings, confirms with the user, applies each fix through _handlers
 * and ends with a test print; with no facts or no findings it falls back to GeneralFixAsync.
 * RemovePrinterAsync deletes queues and then rebuilds _installed through RefreshInstalledAsync,
 * which also redraws the plan list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>The setup window: plan → confirm → install → test print.</summary>
    sealed partial class SetupWindow : Form
    {
        /// <summary>
        /// Skips onboard, unidentified and non-printer proposals before touching _outcomeSent, so a
        /// filtered proposal never uses up its printer name. A null installOk means no install
        /// result is known, and SetupFunnel.OutcomeReason receives it as it is.
        /// </summary>
        void RecordOutcome(SetupProposal proposal, bool? installOk)
        {
            if (proposal.Onboard || proposal.Unidentified || proposal.Kind != SetupKind.Printer) return;
            // Because HashSet.Add returns false for a name already present, the null-result pass
            // in RecordFunnelClose cannot overwrite an outcome recorded earlier with a real
            // result.
            if (!_outcomeSent.Add(proposal.PrinterName)) return;     // một máy, một lần
            var metadata = new JObject
            {
                ["reason"] = SetupFunnel.OutcomeReason(proposal, installOk),
                ["connection"] = proposal.Connection,
                ["kind"] = proposal.Kind.ToString()
            };
            // The driver key appears only when the proposal carries a driver, so the event may
            // lack it.
            if (proposal.Driver != null) metadata["driver"] = proposal.Driver.Driver;
            Telemetry.Record("outcome", metadata);
        }

        /// <summary>
        /// Runs when the window closes. It sends a null-result outcome for every plan proposal not
        /// yet reported, then a summary. Any exception is logged and swallowed so closing goes on.
        /// Minutes are rounded to one decimal; for example, 12.34 minutes open is sent as 12.3.
        /// </summary>
        void RecordFunnelClose()
        {
            try
            {
                foreach (var proposal in _plan) RecordOutcome(proposal, null);
                var summary = new JObject
                {
                    ["fixed"] = _fixesThisRun,
                    ["installed"] = _queuesMadeByApp.Count,
                    ["printers"] = _installed.Count,
                    ["minutes"] = Math.Round((DateTime.UtcNow - _openedAt).TotalMinutes, 1)
                };
                // The ready count is added only after health facts have been read. It counts
                // installed printers whose HealthNote is null, which also covers printers whose
                // diagnosis threw.
                if (_health != null)
                    summary["ready"] = _installed.Count(p => HealthNote(p) == null);
                Telemetry.Record("close", summary);
            }
            catch (Exception ex) { Log("Thống kê lúc đóng lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Copies the paper-setting result into fields that RecordPaper sends later. Each value is
        /// kept only when its token has the expected JSON type; a missing or wrongly typed token
        /// gives null. Only an explicit false for mediaApplied is logged, with the ticket error
        /// added when one was given.
        /// </summary>
        void NotePaperResult(JObject result)
        {
            _paperMediaOk = result["mediaApplied"]?.Type == JTokenType.Boolean
                ? (bool?)result["mediaApplied"].Value<bool>() : null;
            _paperMargins = result["marginsApplied"]?.Type == JTokenType.Integer
                ? (int?)result["marginsApplied"].Value<int>() : null;
            _paperError = result["ticketError"]?.Type == JTokenType.String ? result["ticketError"].ToString() : null;
            if (_paperMediaOk == false)
                Log("Driver không nhận loại giấy khi đặt khổ." + (_paperError != null ? " Lỗi: " + _paperError : string.Empty));
        }

        /// <summary>
        /// Returns a hint with a leading space, meant to be appended to a message, or an empty
        /// string. It is empty when the paper was confirmed, when no orientation was read
        /// (_paperTurned is null), or when the current orientation already matches. Otherwise the
        /// hint appears only if the wanted value is missing from the driver's options. For example,
        /// with want ReversePortrait, turned Portrait and turns "Portrait,Landscape", the hint is
        /// shown; if the turns list includes ReversePortrait, the result is empty.
        /// </summary>
        string TurnHint(string printer)
        {
            // With no stored orientation for this printer, ReversePortrait is the wanted value;
            // EnsureTurnedAsync uses the same default.
            var want = _orientations.Get(printer) ?? PrintOrientation.ReversePortrait;
            if (_paperConfirmed || _paperTurned == null || string.Equals(_paperTurned, want, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            // Splitting an empty string yields a single empty entry, so with no recorded options
            // the set never contains a non-empty want and the hint is shown.
            return !new HashSet<string>((_paperTurns ?? string.Empty).Split(','), StringComparer.OrdinalIgnoreCase).Contains(want)
                ? " " + L.T("xoay.driver-cu-khong-lat")
                : string.Empty;
        }

        /// <summary>
        /// Reads the driver's orientation and sets the wanted one when it differs and the driver
        /// lists it. The page size in millimetres is compared before and after; if either side
        /// moves by more than 1.5 mm, setSizeAgain restores the size. Only CommandException is
        /// caught, which leaves _paperTurned null so TurnHint stays silent.
        /// </summary>
        async Task EnsureTurnedAsync(string printer, Func<Task<JObject>> setSizeAgain)
        {
            var want = _orientations.Get(printer) ?? PrintOrientation.ReversePortrait;
            // Cleared first so that, if reading fails, values from an earlier printer are not
            // reported by TurnHint or RecordPaper.
            _paperTurned = null;
            _paperTurns = null;
            try
            {
                var current = await _handlers.ReadOrientationAsync(printer);
                var options = (current["options"] as JArray ?? new JArray()).Select(o => o.ToString()).ToList();
                var turned = current["current"]?.Type == JTokenType.String ? current["current"].ToString() : null;
                // Stored comma-joined because TurnHint splits on commas. An empty options list
                // becomes an empty string.
                _paperTurns = string.Join(",", options);
                // Case-insensitive on both checks. When the driver does not list the wanted value,
                // nothing is set and the current value is kept as read.
                if (!string.Equals(turned, want, StringComparison.OrdinalIgnoreCase)
                    && options.Contains(want, StringComparer.OrdinalIgnoreCase))
                {
                    var before = await _handlers.ReadCurrentPageMmAsync(printer);
                    var set = await _handlers.SetOrientationAsync(printer, want);
                    // An error reply does not stop the flow: the size is still measured and the
                    // orientation reread, to see what actually took effect. This overwrites any
                    // _paperError left by NotePaperResult.
                    if (set["error"]?.Type == JTokenType.String) { _paperError = set["error"].ToString(); Log("Đặt hướng in " + printer + " lỗi: " + _paperError); }
                    var after = await _handlers.ReadCurrentPageMmAsync(printer);
                    // Both reads must have a value. For example, 80×200 turning into 200×80
                    // differs by 120 mm and triggers a resize, while 80.0 against 81.2 stays
                    // within 1.5 mm and does not.
                    if (before.HasValue && after.HasValue
                        && (Math.Abs(before.Value.WidthMm - after.Value.WidthMm) > 1.5
                            || Math.Abs(before.Value.HeightMm - after.Value.HeightMm) > 1.5))
                    {
                        Log("Đặt hướng in làm đổi khổ giấy của " + printer + " — đặt lại khổ.");
                        // The JObject that setSizeAgain returns is not inspected here.
                        await setSizeAgain();
                    }
                    // Reread so that _paperTurned holds what the driver now reports, not merely
                    // what was requested.
                    current = await _handlers.ReadOrientationAsync(printer);
                    turned = current["current"]?.Type == JTokenType.String ? current["current"].ToString() : null;
                }
                _paperTurned = turned;
                // _paperTurns is never null here because it was assigned above.
                Log("Hướng in " + printer + ": " + (turned ?? "?") + " (muốn " + want + "; driver có: " + (_paperTurns.Length > 0 ? _paperTurns : "không có") + ")");
            }
            catch (CommandException ex) { Log("Đọc/đặt hướng in " + printer + " lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Sends one paper event that joins the caller's use, layout and ok with the state left by
        /// NotePaperResult and EnsureTurnedAsync. Those fields keep their last values until those
        /// methods run again.
        /// </summary>
        void RecordPaper(string use, string layout, bool ok)
        {
            Telemetry.Record("paper", new JObject
            {
                ["driver"] = _paperDriver,
                ["use"] = use,
                ["layout"] = layout,
                ["ok"] = ok,
                ["turned"] = _paperTurned,
                ["turns"] = _paperTurns,
                ["mediaOk"] = _paperMediaOk,
                ["margins"] = _paperMargins,
                ["error"] = _paperError
            });
            Telemetry.FlushSoon();  // một lần đặt giấy — không gộp vào đợt lớn
        }

        /// <summary>Lỗi hiện thời của máy này, có thể tự sửa. Null khi sẵn sàng,
        /// hoặc khi không có gì để xét trên máy này.</summary>
        string HealthNote(InstalledPrinter printer)
        {
            // Null here is the same value that means ready, so callers cannot tell "no facts read"
            // from "healthy".
            if (_health == null) return null;
            // A diagnosis exception is logged and returns null, which counts the printer as ready
            // in the closing summary.
            try { return PrinterDoctor.QuickStatus(printer, _health); }
            catch (Exception ex) { Log("Chẩn đoán " + printer.Name + " lỗi: " + ex.Message); return null; }
        }

        /// <summary>Đo tình trạng máy in, rồi nạp các lựa chọn Bluetooth của người dùng
        /// và trạng thái Bluetooth vào kết quả đo.</summary>
        async Task<HealthFacts> ReadHealthAsync(bool rescan)
        {
            try
            {
                // rescan is passed to the handler as given. Any failure in the whole sequence
                // returns null, which FixPrinterAsync treats as a reason to fall back to
                // GeneralFixAsync.
                var facts = await _handlers.ReadPrinterHealthAsync(rescan);
                // The user's Bluetooth choices overwrite any entry with the same key that the
                // health read produced.
                foreach (var entry in _btChoices.Queues()) facts.BluetoothQueues[entry.Key] = entry.Value;
                facts.BluetoothRadio = await BluetoothRadio.StateAsync();
                return facts;
            }
            catch (Exception ex) { Log("Không đọc được tình trạng máy in: " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns the report text for the user, or null when the user chooses to put the repair
        /// off. CommandExceptions from individual fixes and from the test print are turned into
        /// report lines rather than thrown.
        /// </summary>
        async Task<string> FixPrinterAsync(InstalledPrinter printer)
        {
            Status(L.T("dang-kiem-tra-may-in-cong"));
            var facts = await ReadHealthAsync(rescan: true);
            if (facts == null) return await GeneralFixAsync(printer);

            // When the printer has a network target, the host and port are probed with a 2000
            // timeout. The result is stored under PrinterDoctor.Key so that Diagnose can see it.
            var target = PrinterDoctor.NetworkTarget(printer, facts);
            if (target != null)
            {
                Status(L.F("dang-thu-ket-noi-may-in-2", target.Value.Host));
                var reachable = await CommandHandlers.CanConnectAsync(target.Value.Host, target.Value.Port, 2000);
                facts.Reachable[PrinterDoctor.Key(target.Value.Host, target.Value.Port)] = reachable;
                Log("Máy in mạng " + target.Value.Host + ":" + target.Value.Port + (reachable ? " trả lời." : " không trả lời."));
                // Only an unreachable target triggers a LAN scan. Rows without a string address
                // are dropped; the name is optional and stays null when absent.
                if (!reachable)
                {
                    Status(L.F("may-in-khong-tra-loi-o", target.Value.Host));
                    var found = await PosPrinterScan.ScanNetworkAsync(System.Threading.CancellationToken.None);
                    facts.Lan = (found["printers"] as JArray ?? new JArray())
                        .OfType<JObject>()
                        .Where(row => row["address"]?.Type == JTokenType.String)
                        .Select(row => new LanPrinter(row["address"].Value<string>(), row["name"]?.Type == JTokenType.String ? row["name"].Value<string>() : null))
                        .ToList();
                    Log("Máy in trong mạng: " + string.Join(", ", facts.Lan.Select(p => p.Address + (p.Name != null ? " (" + p.Name + ")" : string.Empty))) + ".");
                }
            }

            // Stored before diagnosing so that HealthNote and the closing summary use these fresh
            // facts.
            _health = facts;
            var findings = PrinterDoctor.Diagnose(printer, facts);
            foreach (var finding in findings) Log("Chẩn đoán " + printer.Name + ": [" + finding.Code + "] " + finding.Problem + (finding.Target != null ? " → " + finding.Target : string.Empty));
            if (findings.Count == 0) return await GeneralFixAsync(printer);

            // Findings with FixKind.None cannot be fixed by the app; they become notes that ask
            // the user to check things themselves.
            var actionable = findings.Where(f => f.Fix != FixKind.None).ToList();
            var notes = findings.Where(f => f.Fix == FixKind.None).Select(f => "• " + f.Problem).ToList();
            // With nothing actionable, the fix is recorded with empty fixed and failed lists and a
            // null print result, and only the notes are reported.
            if (actionable.Count == 0)
            {
                RecordFix(printer, findings.Select(f => f.Code), new string[0], new string[0], null, false);
                return L.F("em-da-kiem-tra", printer.Name, string.Join("\n", notes));
            }

            // Busy is cleared while the confirmation dialog is open and restored once the user
            // agrees.
            SetBusy(false);
            var plan = L.F("em-tim-thay-se-sua",
                string.Join("\n", findings.Select(f => "• " + f.Problem)),
                string.Join("\n", actionable.Select(f => "• " + f.FixText)),
                actionable.Any(f => f.Guess) ? L.T("co-buoc-em-suy-ra-tu") : string.Empty);
            if (Ask(L.F("sua-loi", printer.Name), plan, new[] { L.T("sua-ngay"), L.T("de-sau") }) != 0)
                return null;
            SetBusy(true);

            var done = new List<string>();
            var failed = new List<string>();
            var fixedCodes = new List<string>();
            var failedCodes = new List<string>();
            string reinstall = null;
            // Fixes run in findings order. A CommandException marks only that fix as failed and
            // the loop moves on; other exceptions leave the method.
            foreach (var fix in actionable)
            {
                Status(fix.FixText ?? L.T("dang-sua"));
                try
                {
                    switch (fix.Fix)
                    {
                        case FixKind.StartSpooler:
                            await _handlers.StartSpoolerAsync();
                            break;
                        case FixKind.RestartDevice:
                            await _handlers.RestartDeviceAsync(fix.Target);
                            break;
                        case FixKind.MovePort:
                            // A COM target has its port created before the queues are rebound.
                            // Every queue of the printer is moved to the target.
                            if (fix.Target.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                                await _handlers.EnsureComPortAsync(fix.Target);
                            foreach (var queue in printer.Queues)
                                await _handlers.ChangePrinterPortAsync(queue, fix.Target);
                            break;
                        case FixKind.MoveToAddress:
                            foreach (var queue in printer.Queues)
                                await _handlers.MovePrinterToAddressAsync(queue, fix.Target);
                            break;
                        case FixKind.SetOnline:
                            foreach (var queue in printer.Queues)
                                await _handlers.SetPrinterOnlineAsync(queue);
                            break;
                        case FixKind.ClearJobs:
                            foreach (var queue in printer.Queues)
                                await _handlers.ClearPrintQueueAsync(queue);
                            break;
                        case FixKind.ReinstallDriver:
                            SetBusy(false);
                            // ReinstallDriverAsync shows its own dialogs and sets busy itself, so
                            // busy is cleared around the call.
                            reinstall = await ReinstallDriverAsync(printer);
                            SetBusy(true);
                            // Declined, or no driver in the catalogue: nothing was installed, so
                            // the reinstall is neither listed as done nor recorded as fixed.
                            if (reinstall == null || reinstall == L.F("kho-prileza-chua-co-driver", printer.Driver)) continue;
                            break;
                        case FixKind.PairBluetooth:
                            // If this or a later port call throws CommandException, the Bluetooth
                            // fix is listed as failed.
                            var comPort = await RepairBluetoothAsync(fix.Target);
                            // The port name is the COM port with a colon appended. The
                            // port is ensured before the queues are rebound, the same order as
                            // MovePort.
                            var portName = comPort + ":";
                            await _handlers.EnsureComPortAsync(portName);
                            foreach (var queue in printer.Queues)
                                await _handlers.ChangePrinterPortAsync(queue, portName);
                            break;
                    }
                    // Reached only when the switch finishes without an exception and was not left
                    // through continue.
                    done.Add("✓ " + fix.FixText);
                    fixedCodes.Add(fix.Code);
                }
                catch (CommandException ex)
                {
                    failedCodes.Add(fix.Code);
                    failed.Add("✗ " + fix.FixText + " — " + Err(ex));
                    Log("Sửa [" + fix.Code + "] lỗi: " + ex.Message);
                }
            }

            // Waits one second before the test print. A failed test print becomes a message with
            // printOk false, whereas GeneralFixAsync rethrows it.
            bool printOk = false;
            string print;
            try { await Task.Delay(1000); print = await PrintCheckAsync(printer.MainQueue, printer.Driver); printOk = true; }
            catch (CommandException ex) { print = L.F("in-thu-chua-duoc", Err(ex)); }

            // The last argument is false here and true on every RecordFix call in GeneralFixAsync.
            RecordFix(printer, findings.Select(f => f.Code), fixedCodes, failedCodes, printOk, false);
            // The reinstall text is appended whenever it is not null, and that includes the
            // no-driver message.
            return L.F("neu-may-van-chua-in-kiem",
                string.Join("\n", done.Concat(failed)),
                reinstall != null ? "\n" + reinstall : string.Empty,
                notes.Count > 0 ? L.F("can-anh-chi-kiem-tra-them", string.Join("\n", notes)) : string.Empty,
                print);
        }

        /// <summary>
        /// Fallback when there are no facts or no findings. Each queue is brought online and its
        /// jobs cleared, then the spooler is restarted, with every step caught separately so a
        /// failure is only logged and left out of the list. A failed test print is recorded as
        /// failed and rethrown to the caller.
        /// </summary>
        async Task<string> GeneralFixAsync(InstalledPrinter printer)
        {
            var done = new List<string>();
            foreach (var queue in printer.Queues)
            {
                Status(L.F("dang-bat-lai-va-xoa-lenh", queue));
                try { await _handlers.SetPrinterOnlineAsync(queue); done.Add(L.F("bat-lai", queue)); }
                catch (CommandException ex) { Log("Bật lại lỗi: " + ex.Message); }
                try { await _handlers.ClearPrintQueueAsync(queue); done.Add(L.T("xoa-lenh-ket")); }
                catch (CommandException ex) { Log("Xoá lệnh kẹt lỗi: " + ex.Message); }
            }
            Status(L.T("dang-khoi-dong-lai-dich-vu"));
            try { await _handlers.RestartSpoolerAsync(); done.Add(L.T("khoi-dong-lai-dich-vu-in")); }
            catch (CommandException ex) { Log("Spooler lỗi: " + ex.Message); }
            string print;
            try { print = await PrintCheckAsync(printer.MainQueue, printer.Driver); }
            catch (CommandException)
            {
                RecordFix(printer, new string[0], new string[0], new string[0], false, true);
                throw;
            }
            RecordFix(printer, new string[0], new string[0], new string[0], true, true);
            // Distinct is applied because the clear-jobs text has no queue in it; for example, two
            // queues give that line once.
            return L.F("khong-thay-loi-cu-the-nao", string.Join(", ", done.Distinct()), print);
        }

        /// <summary>Cài lại driver cho máy này: tìm driver trong kho → tải và cài
        /// → gắn driver mới cho từng queue → in thử.</summary>
        async Task<string> ReinstallDriverAsync(InstalledPrinter printer)
        {
            // A port starting with USB is looked up as usb, and every other port as network. The
            // query id "again" is the key used to read the match back.
            SetBusy(true);
            Status(L.F("dang-tim-driver-cho-trong-kho", printer.Name));
            var medium = printer.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? "usb" : "network";
            var found = await DriverCloud.LookupAsync(
                CatalogBaseUrl,
                new[] { new CloudQuery("again", printer.Driver, Array.Empty<string>(), medium) },
                System.Threading.CancellationToken.None);
            SetBusy(false);
            // FixPrinterAsync recognises this exact message by comparing strings and does not
            // count it as done.
            if (!found.TryGetValue("again", out var match))
                return L.F("kho-prileza-chua-co-driver", printer.Driver);

            bool wipe = Ask(L.T("flow.xac-nhan"),
                L.F("cai-lai-driver-cho-driver-tai",
                    printer.Name, match.DisplayName, Megabytes(match.SizeBytes), InstalledPrinters.PortText(printer.Port)),
                new[] { L.T("flow.dong-y"), L.T("flow.khong") }) == 0;
            // Declining, or refusing the vendor terms on the next line, returns null with busy
            // left cleared.
            if (!wipe) return null;

            if (match.Download != null && !AcceptVendorTerms(match, printer.Name)) return null;
            SetBusy(true);
            var driverName = match.DisplayName;
            try
            {
                var installJob = await FetchAndInstallAsync(match);
                // The name reported by the install job is preferred over the catalogue display
                // name.
                if (installJob["driverName"]?.Type == JTokenType.String) driverName = installJob["driverName"].ToString();
            }
            catch (CommandException ex) when (ex.ErrorCode == "DRIVER_INSTALL_FAILED" && ex.Message.Contains("(mã 259)"))
            {
                // This one install error, matched by its code text, is logged and treated as
                // non-fatal, and the catalogue display name is kept. Any other exception
                // propagates.
                Log("Gói " + match.PackageId + ": driver đã nạp vào Windows (mã 259).");
            }
            foreach (var queue in printer.Queues)
            {
                Status(L.F("dang-gan-driver-moi-cho", queue));
                // Every queue is rebound to the new driver. A failure here propagates before the
                // test print runs.
                await _handlers.ChangePrinterDriverAsync(queue, driverName);
            }
            // The test print uses the new driver name, and its failure propagates to the caller.
            var print = await PrintCheckAsync(printer.MainQueue, driverName);
            return L.F("da-cai-lai-driver-cho", driverName, string.Join(L.T("va"), printer.Queues.Select(q => "\"" + q + "\"")), print);
        }

        /// <summary>Xoá queue của máy in này khỏi Windows, có xác nhận trước.</summary>
        async Task<List<string>> RemovePrinterAsync(InstalledPrinter printer)
        {
            // Returns the queues actually removed; the list is empty when the user cancels at
            // either dialog.
            var removed = new List<string>();
            var queues = printer.Queues.ToList();
            // For a dual pair, choice 0 removes both queues, 1 only the label queue, 2 only the
            // receipt queue, and a negative value cancels.
            if (printer.IsDualPair)
            {
                int choice = Ask(L.F("go-may-in-2", printer.Name), L.T("may-nay-dang-co-2-may"),
                    new[] { L.T("go-ca-hai"), L.F("chi-go", printer.LabelQueue), L.F("chi-go", printer.ReceiptQueue) });
                if (choice < 0) return removed;
                if (choice == 1) queues = new List<string> { printer.LabelQueue };
                if (choice == 2) queues = new List<string> { printer.ReceiptQueue };
            }

            var confirm = Ask(L.T("flow.xac-nhan"),
                L.F("go-khoi-may-tinh-nay-phan", string.Join(L.T("va"), queues.Select(q => "\"" + q + "\""))),
                new[] { L.T("flow.giu-lai"), L.T("go-may-in") });
            // Button 1 is the remove button; 0 keeps the printer.
            if (confirm != 1) return removed;

            SetBusy(true);
            string failure = null;
            // Each queue is removed on its own, and its _samples entry is dropped only on success.
            // Only the last failure message is kept. The finally block clears busy even if the
            // refresh throws.
            try
            {
                foreach (var queue in queues)
                {
                    Status(L.F("dang-go", queue));
                    try
                    {
                        await _handlers.RemovePrinterAsync(queue);
                        _samples.Remove(queue);
                        removed.Add(queue);
                    }
                    catch (CommandException ex)
                    {
                        failure = L.F("chua-go-duoc", queue, Err(ex));
                        Log(failure);
                    }
                }
                if (removed.Count > 0)
                {
                    Status(L.T("dang-cap-nhat-danh-sach-may"));
                    // The removed queues are passed on so that the refresh waits until Windows
                    // stops listing them.
                    await RefreshInstalledAsync(removed);
                }
            }
            finally { SetBusy(false); }

            Log("Đã gỡ: " + string.Join(", ", removed));
            // Combines the success and failure texts, with a blank line between them when both are
            // present.
            Inform((removed.Count > 0 ? L.F("da-go", string.Join(L.T("va"), removed.Select(q => "\"" + q + "\""))) : string.Empty)
                + (failure != null ? (removed.Count > 0 ? "\n\n" : string.Empty) + failure : string.Empty));
            return removed;
        }

        /// <summary>Đọc lại danh sách máy in; chờ vài lần cho đến khi các queue trong
        /// <paramref name="gone"/> biến mất, và bỏ chúng khỏi danh sách.</summary>
        async Task RefreshInstalledAsync(IReadOnlyCollection<string> gone = null)
        {
            // Matching is case-insensitive. A null argument gives an empty set, so the first
            // detection is used as it is.
            var goneSet = new HashSet<string>(gone ?? new string[0], StringComparer.OrdinalIgnoreCase);
            try
            {
                int attempt = 0;
                // Polls at most eight times (attempt 0 to 7), waiting 500 ms between reads, until
                // no listed printer still has a queue from the set.
                while (true)
                {
                    var detection = await _handlers.DetectPrintersAsync();
                    var printers = InstalledPrinters.From(detection["printers"]);
                    if (!printers.Any(p => p.Queues.Any(goneSet.Contains)) || attempt >= 7)
                    {
                        // When queues were removed, rows whose Name is in the set are filtered out
                        // of the raw detection, so queues still listed after the last attempt are
                        // dropped anyway.
                        _installed = goneSet.Count == 0 ? printers
                            : InstalledPrinters.From(new JArray((detection["printers"] as JArray ?? new JArray())
                                .OfType<JObject>()
                                .Where(row => !(row["Name"]?.Type == JTokenType.String && goneSet.Contains(row["Name"].ToString())))));
                        break;
                    }
                    await Task.Delay(500);
                    attempt++;
                }
            }
            catch (CommandException ex)
            {
                Log("Không đọc lại được danh sách máy in: " + ex.Message);
                // If detection fails, only printers whose every queue was removed are dropped; a
                // dual pair with one removed queue stays.
                if (goneSet.Count > 0) _installed = _installed.Where(p => !p.Queues.All(goneSet.Contains)).ToList();
            }
            // The list is redrawn only while its panel is visible.
            if (!_listPanel.Visible) return;
            // Check marks are saved by row index before ShowPlan rebuilds the list, then restored
            // at the same indices for rows tagged with a SetupProposal, within the shorter of the
            // plan and the item list.
            var checkedIndices = new HashSet<int>(_list.CheckedIndices.Cast<int>());
            ShowPlan();
            for (int i = 0; i < Math.Min(_plan.Count, _list.Items.Count); i++)
                if (_list.Items[i].Tag is SetupProposal)
                    _list.Items[i].Checked = checkedIndices.Contains(i);
        }
    }
}
