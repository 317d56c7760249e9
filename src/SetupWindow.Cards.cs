/*
 * Builds the setup window's card list. Each pending setup proposal and each installed printer
 * becomes one card, with its status chip, tone, subtitle and main button chosen from recorded
 * install results, proposal state and health notes. Card buttons and card clicks go through shared
 * handlers that install, offer options, fix or set paper use, and most of them redraw afterwards
 * through ShowIdle or RebuildCards. Shared fields such as _plan, _results, _installed,
 * _installRunning, _busy and _askOpen decide both what a card says and whether it gets a button.
 * AfterScanAsync runs after a scan: it clears old results, shows the empty screen when nothing was
 * found, and otherwise installs sure proposals before showing the cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>
    /// Cửa sổ cài máy in: mỗi máy một thẻ — bấm vào là có HẾT các lựa chọn.
    /// Mọi nhãn/chữ/nút lấy từ L.T / L.F.
    /// </summary>
    internal sealed partial class SetupWindow : Form
    {
        private void RebuildCards()
        {
            // Returns early once the form is disposed, since touching child controls after
            // disposal would throw.
            if (IsDisposed) return;
            // Layout stays suspended while the old cards are cleared and the new docked cards are
            // added, so the panel lays out once, at ResumeLayout.
            _cardsHost.SuspendLayout();
            // The children are copied to an array before Clear so the removed cards can still be
            // disposed; Clear alone detaches them without releasing them.
            var old = _cardsHost.Controls.Cast<Control>().ToArray();
            _cardsHost.Controls.Clear();
            foreach (var c in old) c.Dispose();

            var cards = new List<PrinterCard>();
            // Onboard proposals get a card only while _showOnboard is set; unidentified proposals
            // never get a proposal card here.
            foreach (var p in _plan.Where(p => (!p.Onboard || _showOnboard) && !p.Unidentified))
            {
                // Serial-driver and vendor-installer proposals get a fixed card kind; any other
                // kind is inferred by KindOf from the printer name and driver.
                var kind = p.Kind == SetupKind.SerialDriver ? CardKind.Cable :
                           p.Kind == SetupKind.VendorInstaller ? CardKind.Installer :
                                                 KindOf(p.PrinterName, p.Driver?.Driver);
                // Only actionText and action start null. Any branch that leaves them null gives a
                // card with no main button, which is how buttons are hidden while _installRunning
                // is true.
                string chip, actionText = null; CardTone tone; Func<Task> action = null;
                var subtitle = Where(p);
                // A recorded outcome outranks every plan state: once a proposal has been tried,
                // its card shows the result and its detail text.
                if (_results.TryGetValue(p.PrinterName, out var done))
                {
                    // A success whose detail asks for a restart shows the restart chip with Warn
                    // tone instead of Ok.
                    chip = done.Ok ? (NeedsRestart(done) ? L.T("flow.can-khoi-dong-lai") : L.T("flow.da-cai")) : L.T("flow.chua-cai-duoc");
                    tone = done.Ok ? (NeedsRestart(done) ? CardTone.Warn : CardTone.Ok) : CardTone.Error;
                    subtitle = done.Detail;
                }
                else if (p.Kind == SetupKind.VendorInstaller)
                {
                    chip = L.T("flow.bo-cai-hang"); tone = CardTone.Muted; subtitle = p.Hint ?? subtitle;
                    if (!_installRunning) { actionText = L.T("flow.mo-bo-cai"); action = () => RunVendorInstallerAsync(p); }
                }
                else if (p.Onboard)
                {
                    chip = L.T("flow.cong-com-chip"); tone = CardTone.Muted; subtitle = L.T("flow.cong-com-y");
                    if (!_installRunning) { actionText = L.T("flow.cai-o-cong-nay"); action = () => InstallListAsync(new List<SetupProposal> { p }); }
                }
                else if (ReferenceEquals(p, _installingNow)) { chip = L.T("flow.dang-cai"); tone = CardTone.Busy; }
                // A sure driver that is not installed by itself (a network printer that may be an office
                // one) waits for the user's click.
                else if (p.State == SetupState.Ready) { chip = _installRunning ? L.T("flow.cho-cai") : L.T("flow.san-sang-cai"); tone = CardTone.Accent; if (!_installRunning) { actionText = L.T("flow.cai-ngay"); action = () => InstallListAsync(new List<SetupProposal> { p }); } }
                else if (p.State == SetupState.Candidate)
                {
                    // The near-match driver name is appended to the location subtitle, with "?"
                    // when the proposal has no driver.
                    chip = L.T("flow.chua-chac-driver"); tone = CardTone.Muted; subtitle = subtitle + " · " + L.F("flow.driver-gan-dung", p.Driver?.Driver ?? "?");
                    if (!_installRunning) { actionText = p.Kind == SetupKind.VendorInstaller ? L.T("flow.mo-bo-cai") : L.T("flow.van-cai"); action = () => InstallListAsync(new List<SetupProposal> { p }); }
                }
                else if (p.State == SetupState.NeedsPort) { chip = L.T("flow.can-cam-lai"); tone = CardTone.Warn; subtitle = StandaloneSetup.IsUnidentified(p.PrinterName) ? L.T("flow.chua-bao-ten-y") : L.T("flow.rut-cap-cam-lai"); }
                else
                {
                    // Mất kết nối kho driver: nói chưa kết nối được, nút là thử lại.
                    chip = L.T("flow.chua-co-driver"); tone = CardTone.Warn;
                    // This fallback covers NeedsDriver and any other state. A non-null
                    // _cloudProblem means the driver catalogue could not be reached, so the button
                    // retries the scan instead of asking for a driver.
                    subtitle = _cloudProblem != null ? L.T("flow.chua-ket-noi-kho") : L.T("flow.da-ghi-lai-bo-sung");
                    if (!_installRunning)
                    {
                        // The model picker is offered only when the catalogue is reachable and the
                        // proposal is an unidentified USB device on a known port.
                        bool picker = _cloudProblem == null && p.Connection == "usb" && p.PortName != null
                                      && StandaloneSetup.IsUnidentified(p.PrinterName);
                        actionText = _cloudProblem != null ? L.T("flow.thu-lai-kho") : picker ? L.T("flow.chon-loai-may") : L.T("flow.co-dia-driver");
                        // The casts give the conditional expression a single Func<Task> type
                        // across all three lambdas.
                        action = _cloudProblem != null ? (Func<Task>)(() => ScanAsync(false))
                               : picker ? (Func<Task>)(() => PickKindAsync(p))
                               : () => PickFolderAsync();
                        if (picker) subtitle = L.T("flow.chon-loai-may-y");
                    }
                }
                // Unidentified names are replaced by a generic title. NewCard matches the paper
                // guide by this title, not by the printer name.
                var cardTitle = StandaloneSetup.IsUnidentified(p.PrinterName) ? L.T("flow.may-chua-bao-ten") : p.PrinterName;
                cards.Add(NewCard(kind, cardTitle, subtitle, chip, tone, actionText, action, () => ProposalOptionsAsync(p)));
            }
            // The dual-use names are read once and reused for every installed printer's checks
            // below.
            var dualNames = _dualUse.All();
            foreach (var printer in _installed)
            {
                var cardTitle = printer.Name + (printer.IsDualPair ? L.T("in-tem-in-hoa-don") : string.Empty);
                var kind = KindOf(printer.Name, printer.Driver);
                var subtitle = InstalledPrinters.PortText(printer.Port);
                string chip; CardTone tone; string actionText = null; Func<Task> action = null;
                var health = HealthNote(printer);
                // Checks run in order: wrong driver, then a successful outcome in this session,
                // then use choice, then paper size, then health. Because the use and paper checks
                // require a null health note, a printer that needs fixing goes straight to the fix
                // button.
                if (StandaloneSetup.IsUnidentified(printer.Name))
                {
                    // Cài nhầm driver: không chữa — cho gỡ rồi quét lại.
                    chip = L.T("flow.cai-nham"); tone = CardTone.Error;
                    subtitle = L.F("flow.cai-nham-y", printer.Driver);
                    if (!_installRunning)
                    {
                        actionText = L.T("flow.go-may-nay");
                        // The printer is removed first and then a scan is run with true, so the
                        // card list is rebuilt from the new scan.
                        action = async () => { await RemovePrinterAsync(printer); await ScanAsync(true); };
                    }
                }
                else if (_results.TryGetValue(printer.MainQueue, out var o) && o.Ok)
                {
                    // The chip marks the printer as default when any of its queues equals
                    // _madeDefault.
                    chip = NeedsRestart(o) ? L.T("flow.can-khoi-dong-lai") : (printer.Queues.Any(q => q == _madeDefault) ? L.T("flow.san-sang-mac-dinh") : L.T("flow.san-sang"));
                    tone = NeedsRestart(o) ? CardTone.Warn : CardTone.Ok;
                    subtitle = o.Detail;
                }
                else if (health == null && DualUseChoices.NeedsUse(printer, dualNames))
                {
                    chip = L.T("flow.chon-cach-dung"); tone = CardTone.Warn; subtitle = L.T("flow.chon-cach-dung-y");
                    if (!_installRunning) { actionText = L.T("flow.chon-ngay"); action = () => ChooseUseAsync(printer); }
                }
                else if (health == null && DualUseChoices.PaperUnset(printer, dualNames))
                {
                    chip = L.T("flow.chua-dat-kho"); tone = CardTone.Muted; subtitle = L.T("flow.chua-dat-kho-y");
                    if (!_installRunning) { actionText = L.T("flow.dat-kho-giay"); action = () => ChooseUseAsync(printer); }
                }
                else if (health != null)
                {
                    chip = L.T("flow.can-sua"); tone = CardTone.Warn; subtitle = health;
                    if (!_installRunning)
                    {
                        actionText = L.T("flow.sua-ngay");
                        action = async () => { await FixAndRedrawAsync(printer); };
                    }
                }
                else { chip = L.T("flow.dang-chay-tot"); tone = CardTone.Ok; }
                cards.Add(NewCard(kind, cardTitle, subtitle, chip, tone, actionText, action, () => PrinterOptionsAsync(printer)));
            }
            // Cards[0] read first → insert bottom-up so the first proposal ends up on top.
            for (var i = cards.Count - 1; i >= 0; i--)
            {
                cards[i].Dock = DockStyle.Top;
                // Top-docked controls keep the height they are given, so each card is set to its
                // PreferredHeight before it is added.
                cards[i].Height = cards[i].PreferredHeight;
                _cardsHost.Controls.Add(cards[i]);
            }
            _cardsHost.ResumeLayout();
            // Invalidate(true) also repaints the child cards, not only the host panel.
            _cardsHost.Invalidate(true);
        }

        /// <summary>Mọi hành động mở từ thẻ.</summary>
        private PrinterCard NewCard(CardKind kind, string title, string subtitle, string chip, CardTone tone,
                                    string actionText = null, Func<Task> action = null, Func<Task> open = null)
        {
            // The card-click handler does nothing while the window is busy, an install is running
            // or a dialog is open, so a click cannot start a second flow.
            var openAction = open == null ? null : (Func<Task>)(async () =>
            {
                if (_busy || _installRunning || _askOpen) return;
                await Run(open);
            });
            // The guide matches a card by case-insensitive title. On a match, the main button is
            // replaced by one that only sets _guideDone, and any install action is dropped.
            var guide = _guide != null && string.Equals(_guide.Value.printer, title, StringComparison.OrdinalIgnoreCase) ? _guide : null;
            var runAction = action == null ? null : (Func<Task>)(async () => await Run(action));
            if (guide != null)
            {
                actionText = L.T("flow.da-lap-giay");   // một nút, một việc: đã lắp, không lắp lại
                runAction = () => { _guideDone = true; return Task.CompletedTask; };
            }
            var card = new PrinterCard(kind, title, subtitle, chip, tone, actionText, runAction,
                                       guide?.kind ?? default(PaperLoadKind), guide?.title, guide?.text, openAction);
            // The tooltip repeats the title and subtitle because a long subtitle may not fit on
            // the card.
            _cardTips.SetToolTip(card, title + "\n" + subtitle);
            // Both the card and, when present, its guide are registered with _animator.
            _animator.Add(card);
            if (card.Guide != null) _animator.Add(card.Guide);
            return card;
        }

        /// <summary>
        /// Bấm vào THẺ máy đã cài — một chỗ tìm mọi lựa chọn cho máy ấy. Làm xong về lại thẻ.
        /// </summary>
        private async Task PrinterOptionsAsync(InstalledPrinter printer)
        {
            // After the options flow finishes, the window returns to the card view.
            await ManagePrinterAsync(printer);
            ShowIdle();
        }

        /// <summary>
        /// Cho GÕ model, tra kho driver như đường nối dây; vẫn KHÔNG RA thì nói đích danh rồi thôi.
        /// </summary>
        private async Task TypedUsbModelAsync(SetupProposal p)
        {
            var model = AskText(L.T("khong-ten.nhap-model"), L.T("khong-ten.nhap-model-y"),
                                L.T("chua-ro.ten-model"), L.T("chua-ro.tim-driver"));
            // Blank or cancelled input stops silently. Otherwise the text is trimmed and cut to 60
            // characters, so a 75-character entry keeps its first 60.
            if (string.IsNullOrWhiteSpace(model)) return;
            model = model.Trim();
            if (model.Length > 60) model = model.Substring(0, 60);
            await InstallAsModelAsync(p, model);
        }

        /// <summary>Looks the model up in the catalogue and installs the printer at this port with what it finds.</summary>
        private async Task InstallAsModelAsync(SetupProposal p, string model)
        {
            // SetBusy(false) in finally clears the busy state even if the lookup throws.
            // Exceptions other than CommandException still propagate after that.
            SetBusy(true); Status(L.T("khong-ten.dang-tim"));
            CloudMatch cloud = null;
            bool unreachable = false;
            try
            {
                // A single query is sent under the key "typed", and the match is read back by that
                // same key. A missing key leaves cloud null.
                var hits = await DriverCloud.LookupAsync(CatalogBaseUrl,
                    new[] { new CloudQuery("typed", model, new string[0], "usb") }, CancellationToken.None);
                hits.TryGetValue("typed", out cloud);
            }
            catch (CommandException ex) { Log("Kho driver: " + ex.Message); unreachable = true; }
            finally { SetBusy(false); }
            // Telemetry is recorded before the unreachable check, so failed lookups are counted
            // too, with count 0.
            Telemetry.Record("lan-unknown", new Newtonsoft.Json.Linq.JObject { ["action"] = "usb-typed", ["count"] = cloud != null ? 1 : 0 });
            // A failed lookup says nothing about the model, so the user is told the catalogue was not reached.
            if (unreachable) { Inform(L.T("flow.chua-ket-noi-kho"), null); return; }
            if (cloud == null) { Inform(L.F("khong-ten.chua-co", model), null); return; }
            // Đề xuất mới theo model đã gõ.
            var newP = new SetupProposal(SetupKind.Printer,
                cloud.GenericReceipt.HasValue ? StandaloneSetup.GenericReceiptQueueName(cloud.GenericReceipt.Value) : model,
                "usb", null, p.PortName, null,
                new DriverCandidate(cloud.DisplayName, cloud.Vendor, cloud.Score, bundled: false), "cloud", null, null,
                SetupState.Ready, true, null,
                cloud: cloud);
            // The new proposal takes p's slot in _plan so the rebuilt cards show it. If p is no
            // longer in the plan, the new proposal is still installed but not added.
            var idx = _plan.IndexOf(p);
            if (idx >= 0) _plan[idx] = newP;
            await InstallListAsync(new List<SetupProposal> { newP });
        }

        /// <summary>MỌI thao tác của một đề xuất chưa cài — một chỗ duy nhất.</summary>
        private async Task ProposalOptionsAsync(SetupProposal p)
        {
            // A proposal whose recorded outcome succeeded opens no menu, so a finished printer
            // cannot be installed again from its card.
            if (_results.TryGetValue(p.PrinterName, out var done) && done.Ok) return;   // đã cài xong → không cài lại
            var options = new List<(string text, Func<Task> run)>();
            if (p.Kind == SetupKind.VendorInstaller)
                options.Add((L.T("flow.mo-bo-cai"), () => RunVendorInstallerAsync(p)));
            else if (p.State == SetupState.Candidate)
                options.Add((L.T("flow.cai-may-nay"), () => InstallListAsync(new List<SetupProposal> { p })));
            // When Cloud is null, the null-conditional count is null and the comparison is false,
            // so no model choice is offered.
            if (p.Cloud?.Choices.Count > 0)
                options.Add((L.T("flow.chon-dung-model"), async () =>
                {
                    // The index is captured first because ChangeModelForAsync may put a new
                    // proposal in that slot. The new object is then found by position and
                    // installed only if it is a different object in the Candidate state.
                    var indexBefore = _plan.IndexOf(p);
                    await ChangeModelForAsync(p);
                    var newP = indexBefore >= 0 && indexBefore < _plan.Count ? _plan[indexBefore] : null;
                    if (newP != null && !ReferenceEquals(newP, p) && newP.State == SetupState.Candidate)
                        await InstallListAsync(new List<SetupProposal> { newP });
                }));
            if (p.State == SetupState.NeedsDriver || p.State == SetupState.Candidate)
                options.Add((L.T("flow.co-dia-driver-dai"), PickFolderAsync));
            if (p.State == SetupState.NeedsPort)
                options.Add((L.T("quet-lai"), () => ScanAsync(true)));
            if (p.State == SetupState.NeedsPort && p.Connection == "usb" && p.PortName != null
                && StandaloneSetup.IsUnidentified(p.PrinterName))
                options.Add((L.T("khong-ten.nhap-model"), () => TypedUsbModelAsync(p)));
            // The back option is always added last, so the list is never empty and choosing it
            // does nothing.
            options.Add((L.T("flow.quay-lai"), () => Task.CompletedTask));
            var note = p.State == SetupState.NeedsDriver ? L.T("flow.da-ghi-lai-bo-sung")
                     : p.State == SetupState.NeedsPort ? L.T("flow.rut-cap-cam-lai")
                     : p.Driver != null ? L.F("flow.driver-se-dung", p.Driver.Driver)
                     : null;
            // Ask returns an index into options; a negative value means the dialog was dismissed.
            var pick = Ask(p.PrinterName, L.T("flow.muon-lam-gi"), options.Select(o => o.text).ToList(), note);
            if (pick < 0) return;
            await options[pick].run();
            // The card view is redrawn only when no install is running and the card panel is
            // visible, so an install's own screens are not replaced.
            if (!_installRunning && _cardsPanel.Visible) ShowIdle();
        }

        /// <summary>
        /// Restart is detected by text: the outcome detail must contain the trimmed localized
        /// restart phrase.
        /// </summary>
        private static bool NeedsRestart(Outcome outcome) => outcome.Detail.Contains(L.T("windows-yeu-cau-khoi-dong-lai").Trim());

        private async Task RunVendorInstallerAsync(SetupProposal p)
        {
            // Máy cần bộ cài riêng của hãng — hỏi trước rồi mới mở bộ cài.
            var ok = Ask(L.T("flow.bo-cai-hang"),
                L.F("flow.bo-cai-canh-bao", p.PrinterName),
                new[] { L.T("flow.mo-bo-cai"), L.T("flow.quay-lai") }, p.InstallerPath) == 0;
            if (!ok) return;
            await InstallListAsync(new List<SetupProposal> { p });
        }

        /// <summary>
        /// Chữa máy ngay từ thẻ, đọc lại tình trạng rồi vẽ lại thẻ.
        /// </summary>
        private async Task FixAndRedrawAsync(InstalledPrinter printer)
        {
            // The busy state is cleared in finally even if the fix throws. Health and the
            // installed list are then read again before RebuildCards, so the card reflects the
            // repair, and the report appears after the redraw.
            SetBusy(true);
            string report;
            try { report = await FixPrinterAsync(printer); }
            finally { SetBusy(false); }
            _health = await ReadHealthAsync(false);
            await RefreshInstalledAsync();
            RebuildCards();
            if (report != null) Inform(report, printer.Name);
            ShowIdle();
        }

        private async Task AfterScanAsync()
        {
            // Results and the default marker from the previous scan are cleared so old outcomes do
            // not carry over to the new cards.
            _results.Clear(); _madeDefault = null;
            // The empty screen counts only proposals that are neither onboard nor unidentified, so
            // a scan that finds only onboard ports still shows it.
            if (_plan.Count(p => !p.Onboard && !p.Unidentified) == 0 && _installed.Count == 0)
            { ShowNothingFound(); return; }

            // Máy nào chắc ăn thì cài LUÔN, không bắt bấm nút.
            var automatic = _plan.Where(IsAuto).ToList();
            // Sure proposals are installed in one batch. The early return skips ShowIdle here, but
            // AskWatchOnce runs on both paths.
            if (automatic.Count > 0) { await InstallListAsync(automatic); AskWatchOnce(); return; }

            ShowIdle();                          // còn lại: thẻ sẽ cho bấm chọn thủ công
            AskWatchOnce();
        }

        private void ShowNothingFound()
        {
            // Storing this method in _redraw makes later redraws rebuild this same empty screen.
            _redraw = ShowNothingFound;
            _showingResults = false;
            _heroTitle.Text = L.T("flow.chua-thay-may-in");
            _heroText.Text = (_updatedTo != null ? L.F("flow.da-cap-nhat", _updatedTo) + "\n" : string.Empty)
                           + L.T("flow.chua-thay-may-in-y")
                           + (UnknownCount > 0 ? "\n" + L.F("flow.thiet-bi-chua-ro", UnknownCount) : string.Empty);
            // _updatedTo is cleared after it is shown, so the update note appears only on the
            // first showing.
            _updatedTo = null;
            ShowOnly(_hero);
            SetButtons(L.T("quet-lai"), () => ScanAsync(false),
                       L.T("flow.may-cam-day-mang"), FindFactoryPrinterAsync,
                       L.T("flow.them-may-in"), MoreAsync,
                       null, null);
            OfferUpdateLater();
            // Stop then Start restarts the device timer's interval when a device change is
            // pending. IsHandleCreated keeps this from running before the window exists.
            if (_devicePending && IsHandleCreated)
            {
                _deviceTimer.Stop();
                _deviceTimer.Start();
            }
        }

        /// <summary>Chọn cách dùng / khổ giấy cho một máy đã cài, rồi vẽ lại thẻ.</summary>
        private async Task ChooseUseAsync(InstalledPrinter printer)
        {
            // Returns silently while another flow is busy, a dialog is open, an install is
            // running, or the window is closing or disposed.
            if (_busy || _askOpen || _installRunning || IsDisposed || _closing) return;
            // The queue is added to _useAsked before any work, so it stays marked even if the
            // paper setup fails.
            _useAsked.Add(printer.MainQueue);
            _activity.Title = printer.Name;
            _activity.Progress = null;
            string report = null;
            try
            {
                // The report is the setup detail followed by the queue's turn hint. A
                // CommandException becomes an error report instead.
                report = (await SetupPaperAsync(printer.MainQueue, printer.Driver)).Detail + TurnHint(printer.MainQueue);
            }
            catch (CommandException ex) { report = L.F("chua-lam-duoc", Err(ex)); }
            finally
            {
                // The finally block hides the activity panel even when the setup throws.
                SetBusy(false);
                _activityHost.Visible = false;
            }
            if (report != null)
            {
                Log(printer.Name + ": " + report);
                Inform(report, L.F("may-in", printer.Name));
            }
            // The installed list is re-read before ShowIdle so the card drops its use or paper
            // prompt once it is set.
            await RefreshInstalledAsync(null);
            ShowIdle();
        }

        private Task CloseAsync()
        {
            // Close is wrapped in a completed Task so it fits the same Func<Task> handler shape as
            // the other actions.
            Close();
            return Task.CompletedTask;
        }
    }
}
