/*
 * Runs the closing part of the printer setup: it confirms a receipt sample on each printer, shows
 * the result list and runs that screen's buttons (test print, set default, save report). Nearly
 * every step talks to the customer through Ask. Ask draws a question card on _askPanel and
 * disables the main and flag buttons. It then pumps window messages until a button, Enter, closing
 * or disposal ends the wait, and returns the chosen index or -1. These methods share _outcomes,
 * _samples and _log, so the list rows, the reprint and the saved report all describe the same run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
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
        /// Returns the line for this printer's result. Each of up to three rounds first sets the
        /// roll. On a dual printer the customer picks the size each round; on a single printer the
        /// known size is set on the first round only. The round then prints a sample and asks in a
        /// loop. A single printer always returns within its first round, so only a dual printer
        /// whose sample is rejected with the third answer goes on to another round.
        /// </summary>
        private async Task<string> ReceiptSampleAsync(string printer, PrinterExtent dualExtent)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                string describe = L.T("giay-hoa-don");
                string token = null;
                // Dual printer, both roll sizes: the CUSTOMER decides which size
                // comes off — we only treat and print. Knowing the roll the
                // printer really holds is exactly what fixes it; guessing here is
                // what made a 72mm bill print on 80mm paper.
                if (dualExtent != null)
                {
                    // Offers the rolls that fit the dual extent, or every known receipt roll when
                    // none fits, so the question never has zero buttons.
                    var rolls = PrintSetup.RollsFor(dualExtent);
                    if (rolls.Count == 0) rolls = PrintSetup.ReceiptRolls.ToList();

                    // The buttons follow the order of rolls, so pick indexes rolls directly; -1
                    // means the window closed or is closing.
                    int pick = Ask(L.F("kho-hoa-don", printer), L.T("cuon-giay-hoa-don-cua-anh"),
                        rolls.Select(r => r.Button).ToList());
                    if (pick < 0) return L.T("chua-dat-kho-hoa-don-anh");

                    // A VARIABLE-height roll, never the driver's fixed cut page: a
                    // fixed page puts its form feed AFTER the fixed length on every
                    // cut, ejecting the printer's whole leader — "ra thêm vài
                    // dòng". A cursor-stopping roll ends every bill where its text
                    // ends; what a bill carries past 3 inches is already what a
                    // letter rides on.
                    Status(L.F("dang-dat-cho", rolls[pick].Describe, printer));
                    // Kept in a local so the retry delegate below sets the same roll the customer
                    // picked.
                    var roll = rolls[pick];
                    NotePaperResult(await _handlers.SetPaperSizeAsync(printer, roll.Token,
                        "variable", true, 0.2, _orientations.Get(printer)));
                    // One read, nothing more: a printer still standing sideways
                    // after the set signals rotate and settles a second later,
                    // and the read that guarded this cost the customer ten
                    // seconds at every dual printer. Whatever that read
                    // would have flipped is caught by the check the readback
                    // REQUIRES before any judged page.
                    await EnsureTurnedAsync(printer, () => _handlers.SetPaperSizeAsync(printer, roll.Token,
                        "variable", true, 0.2, _orientations.Get(printer)));
                    // describe goes into the log and the final message; token is what RecordPaper
                    // stores for this printer.
                    describe = rolls[pick].Describe;
                    token = rolls[pick].Token;
                }
                else if (attempt == 0)
                {
                    // Single printer: report the size its paper is ACTUALLY cut to
                    // when it is a bill size we know (50/57/76/80 mm) — 203 DPI, or
                    // 152 DPI only when the printer itself reports it — and only
                    // keep its own driver size when it is something we can't name.
                    string roll = PrintSetup.ReceiptRollToken(printer, _paperDriver);
                    // When the driver refuses the size, token stays null and the paper is recorded
                    // as "driver" below.
                    try
                    {
                        await _handlers.SetPaperSizeAsync(printer, roll);
                        token = roll;
                        Log("Bill roll: " + printer + " set to " + roll + " (cut at the end of the bill).");
                    }
                    catch (CommandException cex)
                    {
                        Log("Bill roll: " + printer + " kept the driver's size (" + cex.Message + ").");
                    }
                }
                // Print and ASK, until the customer says the paper is out or
                // goes back and changes something. "Mất chữ" / "lệch" are not "ON
                // ROI" and are not "HỦY": they open the existing paper-help
                // screen, answer it, and print another sample under the same gate.

                int helpRounds = 0;
                while (true)
                {
                    // The gate runs before every print, including each reprint after paper help,
                    // so no sample goes out ungated.
                    await PaperGateAsync(printer, _paperDriver);
                    Status(L.F("dang-in-hoa-don-mau-tren", printer));
                    await _handlers.PrintSampleAsync(printer, "receipt", 1,
                        _sampleTitles.TryGetValue(printer, out var title) ? title : null);
                    // Remembered so that PrintTestAsync later reprints this same receipt sample
                    // instead of a plain test page.
                    _samples[printer] = ("receipt", 1);
                    Log("Hóa đơn mẫu: " + printer + " · " + describe);
                    // Answer 0 confirms, 1 reports no paper out, and 2 differs by printer: another
                    // size on a dual printer, a text/offset problem on a single one.
                    int answer = Ask(L.F("hoa-don-mau-2", printer), L.T("may-vua-in-mot-hoa-don"),
                        new[] { L.T("on-roi"), L.T("flow.khong-ra-giay"),
                            dualExtent != null ? L.T("chua-on-chon-kho-khac") : L.T("flow.mat-chu-lech") });
                    // Trace: answer 1 twice runs paper help twice (helpRounds becomes 2), and a
                    // third answer 1 enters here and returns the no-paper result. An Ask that ends
                    // with -1 also enters, records nothing and returns the printed message without
                    // the confirmation note.
                    if (answer != 1 || helpRounds >= 2)
                    {
                        // Only an explicit first answer sets _paperConfirmed.
                        if (answer == 0) { _paperConfirmed = true; }
                        if (answer == 0 || answer == 2)
                        {
                            // Answer 2 is recorded as not confirmed, so the rejected size is kept
                            // alongside the confirmed ones.
                            RecordPaper("receipt", token ?? "driver", answer == 0);
                        }
                        if (answer == 1) return L.T("flow.chua-ra-giay-ket-qua");
                        if (answer != 2) return L.F("da-in-hoa-don-mau",
                            dualExtent != null ? " (" + describe + ")" : "",
                            answer == 0 ? L.T("anh-chi-xac-nhan-on") : "");
                        // A single printer has no other size to try, so its rejection ends here; a
                        // dual printer breaks out to the next round and a new pick.
                        if (dualExtent == null) return L.T("hoa-don-mau-chua-on-neu");
                        token = null;
                        break;
                    }
                    await PaperHelpAsync(printer, _paperDriver, L.T("flow.to-mau-chua-ra"), false);
                    helpRounds++;
                }
            }
            // Reached only after three dual-printer rounds each ended with answer 2.
            return L.T("da-thu-3-kho-hoa-don");
        }

        /// <summary>
        /// Rebuilds the result screen from _outcomes. Example: three outcomes, two Ok, one of them
        /// a printer, give a headline with 2 and 3, printed = 1 and toolsDone = true.
        /// </summary>
        private void ShowResults()
        {
            // Stored so that a later call through _redraw rebuilds this screen rather than an
            // earlier one.
            _redraw = ShowResults;
            _showingResults = true;
            int installed = _outcomes.Count(o => o.Ok);
            int printed = _outcomes.Count(o => o.Ok && o.IsPrinter);
            bool toolsDone = _outcomes.Any(o => o.Ok && !o.IsPrinter);

            _list.Groups.Clear();
            _list.ShowGroups = false;
            _headline.Text = installed > 0 ? L.F("da-xong-viec", installed, _outcomes.Count)
                : L.T("chua-lam-duoc-viec-nao");
            _message.Text = L.F("neu-co-loi-bam-luu-bao",
                printed > 0 ? L.T("moi-may-in-da-duoc-in") : "",
                toolsDone ? L.T("da-co-driver-moi-bam-quet") : "");

            // Batches the clear and refill into one repaint of the list.
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Columns.Clear();
            _list.CheckBoxes = false;
            _list.Columns.Add(L.T("may-in-thiet-bi"), S(230));
            _list.Columns.Add(L.T("ket-qua"), S(90));
            _list.Columns.Add(L.T("chi-tiet"), S(420));
            foreach (Outcome outcome in _outcomes)
            {
                // Rows are added in the same order as _outcomes, which SelectedInstalled relies on
                // to map a row back to its outcome.
                var item = new ListViewItem(outcome.Printer);
                item.SubItems.Add(outcome.Ok ? L.T("ket-qua-xong") : L.T("chua"));
                item.SubItems.Add(outcome.Detail);
                item.ToolTipText = outcome.Detail;
                item.ForeColor = outcome.Ok ? UiTheme.Ok : UiTheme.Error;
                _list.Items.Add(item);
            }
            // Preselects the first installed printer, so the test-print and default buttons work
            // without a click.
            int first = _outcomes.FindIndex(o => o.Ok && o.IsPrinter);
            if (first >= 0)
            {
                _list.Items[first].Selected = true;
            }
            _list.EndUpdate();

            ShowListMode();
            // The test-print and set-default buttons appear only when at least one printer was
            // installed.
            if (printed > 0)
            {
                SetButtons(L.T("in-trang-thu"), () => PrintTestAsync(), L.T("dat-lam-mac-dinh"), () => SetDefaultAsync(),
                    L.T("luu-bao-cao"), () => SaveReportAsync(), L.T("quet-lai-2"), () => ScanAsync(false));
            }
            else
            {
                SetButtons(L.T("quet-lai-2"), () => ScanAsync(false), L.T("luu-bao-cao"), () => SaveReportAsync());
            }
            OfferUpdateLater();
        }

        /// <summary>The printer the customer highlighted in the result list, if it is one of this run's installed printers.</summary>
        private Outcome SelectedInstalled()
        {
            // Only the first selected row counts; a failed outcome or a non-printer tool gives
            // null.
            if (_list.SelectedIndices.Count == 0) return null;
            Outcome o = _outcomes[_list.SelectedIndices[0]];
            return (o.Ok && o.IsPrinter) ? o : null;
        }

        /// <summary>Prints a test page, or a receipt/label sample if this setup prints one, to the selected printer.</summary>
        private async Task PrintTestAsync()
        {
            // Both actions of this screen check the selection the same way and tell the customer
            // to pick one when there is none.
            Outcome outcome = SelectedInstalled();
            if (outcome == null) { Inform(L.T("chon-mot-may-in-da-cai")); return; }

            SetBusy(true);
            try
            {
                string what;
                if (_samples.TryGetValue(outcome.Printer, out var sample))
                {
                    // Reprints the remembered kind and count, without the title that
                    // ReceiptSampleAsync passed for the first print.
                    await _handlers.PrintSampleAsync(outcome.Printer, sample.Kind, sample.Count);
                    what = sample.Kind == "label" ? L.T("tem-mau-2") : L.T("hoa-don-mau");
                }
                else
                {
                    await _handlers.PrintTestPageAsync(outcome.Printer);
                    what = L.T("trang-in-thu");
                }
                Log("In thử: " + outcome.Printer + " · " + what);
                // Busy is cleared before Inform because Inform blocks inside Ask, which re-enables
                // the flag buttons according to _busy when it closes.
                SetBusy(false);
                Inform(L.F("da-gui-toi-anh-chi-xem", what, outcome.Printer));
            }
            catch (CommandException ex)
            {
                Log("In thử lỗi: " + outcome.Printer + " · " + ex.Message);
                SetBusy(false);
                Inform(L.F("chua-in-duoc", Err(ex)));
            }
        }

        /// <summary>Makes the selected installed printer the default Windows printer.</summary>
        private async Task SetDefaultAsync()
        {
            Outcome outcome = SelectedInstalled();
            if (outcome == null) { Inform(L.T("chon-mot-may-in-da-cai")); return; }
            // Any answer but 0, including -1 when the window closes, leaves the default printer
            // unchanged.
            if (Ask(L.T("flow.xac-nhan"), L.F("dat-lam-may-in-mac-dinh-2", outcome.Printer),
                    new[] { L.T("flow.dong-y"), L.T("flow.khong") }) != 0)
            {
                return;
            }

            SetBusy(true);
            try
            {
                await _handlers.SetDefaultPrinterAsync(outcome.Printer);
                Log("Đặt mặc định: " + outcome.Printer);
                SetBusy(false);
                Inform(L.F("da-la-may-in-mac-dinh", outcome.Printer));
            }
            catch (CommandException ex)
            {
                Log("Đặt mặc định lỗi: " + outcome.Printer + " · " + ex.Message);
                SetBusy(false);
                Inform(L.F("chua-dat-duoc", Err(ex)));
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, so it fits the same button-action shape
        /// as the async handlers. Sections follow this order: header, proposals found, outcomes,
        /// session log, recent incidents.
        /// </summary>
        private Task SaveReportAsync()
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = L.T(""),
                FileName = "bao-cao-cai-may-in-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            })
            {
                // A cancelled dialog writes nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;

                var sb = new StringBuilder();
                sb.AppendLine(L.T("bao-cao-cai-may-in-support"));
                sb.AppendLine(L.F("luc", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
                sb.AppendLine(L.F("may-tinh", Environment.MachineName, Environment.OSVersion.VersionString,
                    Environment.Is64BitOperatingSystem ? " · 64-bit" : " · 32-bit"));
                sb.AppendLine();

                sb.AppendLine(L.T("tim-thay"));
                // An empty plan still gets a line, so the section is never blank.
                if (_plan.Count == 0) { sb.AppendLine(L.T("khong-co-may-in-moi")); }
                foreach (SetupProposal proposal in _plan)
                {
                    sb.AppendLine("  " + Describe(proposal));
                }
                sb.AppendLine();

                sb.AppendLine(L.T("ket-qua-2"));
                if (_outcomes.Count == 0) { sb.AppendLine(L.T("chua-lam-viec-nao")); }
                foreach (Outcome o in _outcomes)
                {
                    // Each outcome reads as a mark, the printer and its detail, in the order the
                    // list showed them.
                    sb.AppendLine("  " + (o.Ok ? "✓ " : "✗ ") + o.Printer + " — " + o.Detail);
                }
                sb.AppendLine();

                sb.AppendLine(L.T("nhat-ky"));
                foreach (string line in _log) sb.AppendLine("  " + line);

                // The incident log rides along with the customer's own report:
                // a session the customer sends us is usually a failed one.
                string incidents = IncidentLog.Recent(7);
                // An empty incident text skips the whole section, header included.
                if (incidents.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(L.T("watch.nhat-ky-su-co"));
                    sb.AppendLine(incidents);
                }

                // The true argument writes a UTF-8 byte-order mark, so editors read the Vietnamese
                // text and the ✓/✗ marks correctly.
                File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// One report line: name, connection, driver with its score to two places (0.8666 shows as
        /// 0.87), then the INF and installer paths only when present, then the state.
        /// </summary>
        private string Describe(SetupProposal proposal)
        {
            return proposal.PrinterName + " · " + ConnectionText(proposal) + " · driver: "
                + (proposal.Driver == null ? L.T("khong-co") : proposal.Driver.Driver + " (" + proposal.Driver.Score.ToString("0.00") + ")")
                + (proposal.InfPath != null ? L.F("tep", proposal.InfPath) : "")
                + (proposal.InstallerPath != null ? " · " + proposal.InstallerPath : "")
                + " · " + StateText(proposal);
        }

        /// <summary>
        /// Entries carry only the time of day, not the date; SaveReportAsync prints them in order.
        /// </summary>
        private void Log(string line) { _log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + line); }

        /// <summary>
        /// Builds the card and question panels inside body and wires the device timer that starts a
        /// rescan when hardware changes.
        /// </summary>
        private void BuildFlowControls(Panel body)
        {
            // Closing the window stops the setup the same way Cancel does.
            FormClosing += (_, __) => { _stopRequested = true; _guideDone = true; _closing = true; };
            _cardsPanel.Dock = DockStyle.Fill;
            _cardsPanel.Visible = false;
            _cardsTitle.Dock = DockStyle.Top;
            _cardsTitle.Height = S(40);
            _cardsTitle.Font = new Font("Segoe UI Semibold", UiFit.Pt(16));
            _cardsTitle.ForeColor = UiTheme.Ink;
            _cardsTitle.AutoEllipsis = true;
            _cardsText.Dock = DockStyle.Top;
            _cardsText.Height = S(30);
            _cardsText.ForeColor = UiTheme.Muted;
            _cardsText.AutoEllipsis = true;
            _cardsHost.Dock = DockStyle.Fill;
            _cardsHost.AutoScroll = true;
            // A right margin, so a walkthrough card's picture does not run
            // flush against the card edge.
            _cardsHost.Padding = new Padding(0, S(4), S(4), 0);
            // Docking runs from the last control added back to the first, so the title docks
            // topmost, the text below it, and the host fills what is left.
            _cardsPanel.Controls.Add(_cardsHost);
            _cardsPanel.Controls.Add(_cardsText);
            _cardsPanel.Controls.Add(_cardsTitle);
            _askPanel.Dock = DockStyle.Fill;
            _askPanel.Visible = false;
            _askPanel.BackColor = UiTheme.Canvas;
            body.Controls.Add(_cardsPanel);
            body.Controls.Add(_askPanel);
            // The handler stops the timer first, so no second tick can start while a rescan is
            // being awaited.
            _deviceTimer.Tick += async (_, __) =>
            {
                _deviceTimer.Stop();
                if (IsDisposed) return;
                // While a question, busy work or an install is running, the tick only marks
                // _devicePending and does not restart the timer, so the rescan waits until that
                // flag is acted on.
                if (_busy || _askOpen || _installRunning) { _devicePending = true; return; }
                // Inside the quiet period the timer restarts and checks again on its next tick.
                if (DateTime.UtcNow < _quietUntil) { _deviceTimer.Start(); return; }
                _devicePending = false;
                Log("Có thiết bị vừa cắm/rút — quét lại.");
                await Run(() => ScanAsync(true));
            };
        }

        /// <summary>
        /// Blocks its caller on the UI thread while it keeps the window alive with DoEvents, so
        /// timer ticks and clicks still run during the wait. That is why the device tick checks
        /// _askOpen. -2 means no answer yet: each button stores its index, and Enter in a TextBox
        /// input stores 0.
        /// </summary>
        private int Ask(string title, string message, IList<string> options,
                        string why = null, Control input = null)
        {
            // Empty options would leave no button to focus or press, so the call returns -1.
            if (IsDisposed || _closing || options.Count == 0) return -1;

            int answer = -2;
            _askPanel.SuspendLayout();
            _askPanel.Controls.Clear();
            var card = new Panel { BackColor = Color.White };
            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semibold", UiFit.Pt(14)),
                ForeColor = UiTheme.Ink,
                AutoSize = false
            };
            var messageLabel = new Label { Text = message, ForeColor = UiTheme.Ink, AutoSize = false };
            Label whyLabel = why != null
                ? new Label { Text = why, ForeColor = UiTheme.Muted, AutoSize = false, Font = new Font("Segoe UI", UiFit.Pt(9)) }
                : null;
            card.Controls.Add(titleLabel);
            card.Controls.Add(messageLabel);
            if (whyLabel != null) card.Controls.Add(whyLabel);
            if (input != null)
            {
                input.Font = Font;
                card.Controls.Add(input);
                var textBox = input as TextBox;
                if (textBox != null)
                {
                    textBox.KeyDown += (_, e) =>
                    {
                        if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; answer = 0; }
                    };
                }
            }

            var buttons = new List<RoundButton>();
            for (int i = 0; i < options.Count; i++)
            {
                // The index is copied into a local so that each button's handler stores its own
                // position, not the loop's final value.
                int index = i;
                RoundButton button = i == 0 ? UiTheme.NewPrimary(options[i]) : UiTheme.NewGhost(options[i]);
                button.Font = _primary.Font;
                button.Click += (_, __) => answer = index;
                buttons.Add(button);
                card.Controls.Add(button);
            }

            // The card is clamp(panel width − S(48), S(320), S(620)) wide and is centred in the
            // panel. Its height is the sum of the rows it measures, and word-wrapped text is
            // measured at the inner width.
            void LayoutCard()
            {
                int pad = S(24);
                int width = Math.Min(S(620), Math.Max(S(320), _askPanel.ClientSize.Width - S(48)));
                int inner = width - 2 * pad;
                int y = pad;
                titleLabel.SetBounds(pad, y, inner, S(34));
                y += S(40);
                int messageHeight = TextRenderer.MeasureText(messageLabel.Text ?? "", messageLabel.Font,
                    new Size(inner, 0), TextFormatFlags.WordBreak).Height;
                messageLabel.SetBounds(pad, y, inner, messageHeight + S(4));
                y += messageHeight + S(12);
                if (whyLabel != null)
                {
                    int whyHeight = TextRenderer.MeasureText(whyLabel.Text ?? "", whyLabel.Font,
                        new Size(inner, 0), TextFormatFlags.WordBreak).Height;
                    whyLabel.SetBounds(pad, y, inner, whyHeight + S(4));
                    y += whyHeight + S(12);
                }
                if (input != null)
                {
                    input.SetBounds(pad, y, inner, input.Height);
                    y += input.Height + S(12);
                }
                int x = pad;
                int rowHeight = S(40);
                foreach (RoundButton option in buttons)
                {
                    int optionWidth = Math.Max(S(110), TextRenderer.MeasureText(option.Text ?? "", option.Font).Width + S(32));
                    // A button moves to a new row when it would pass the right padding, unless it
                    // is already first in its row, so a very wide button still gets placed.
                    if (x > pad && x + optionWidth > width - pad)
                    {
                        x = pad;
                        y += rowHeight + S(8);
                    }
                    option.SetBounds(x, y, optionWidth, rowHeight);
                    x += optionWidth + S(8);
                }
                y += rowHeight + pad;
                card.Size = new Size(width, y);
                // Centring is clamped at 0, so a panel smaller than the card keeps the card's
                // top-left corner visible.
                card.Location = new Point(Math.Max(0, (_askPanel.ClientSize.Width - width) / 2),
                    Math.Max(0, (_askPanel.ClientSize.Height - y) / 2));
            }

            _askPanel.Controls.Add(card);
            // Kept in a variable so the same handler can be removed after the answer; otherwise
            // every Ask would leave a handler that lays out cards already cleared.
            LayoutEventHandler relayout = (_, __) => LayoutCard();
            _askPanel.Layout += relayout;
            _askPanel.ResumeLayout();

            // The four main buttons return to exactly their earlier states; the flag buttons
            // return to !_busy instead.
            bool[] wasEnabled = new[] { _primary, _second, _third, _fourth }.Select(b => b.Enabled).ToArray();
            foreach (RoundButton other in new[] { _primary, _second, _third, _fourth })
            {
                other.Enabled = false;
            }
            foreach (FlagButton flag in _flags)
            {
                flag.Enabled = false;
            }
            _askOpen = true;
            _askPanel.Visible = true;
            _askPanel.BringToFront();
            LayoutCard();
            _askPanel.Invalidate(true);
            if (input != null) input.Focus();
            else buttons[0].Focus();

            // Ends on an answer, on disposal, when the window is hidden or when closing starts;
            // Sleep(15) keeps the wait from spinning a core.
            while (answer == -2 && !IsDisposed && Visible && !_closing)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }

            _askOpen = false;
            _askPanel.Layout -= relayout;
            // After disposal no control is touched.
            if (IsDisposed) return -1;
            _askPanel.Visible = false;
            _askPanel.Controls.Clear();
            RoundButton[] restore = { _primary, _second, _third, _fourth };
            for (int m = 0; m < restore.Length; m++)
            {
                restore[m].Enabled = wasEnabled[m];
            }
            foreach (FlagButton flag in _flags)
            {
                flag.Enabled = !_busy;
            }
            // A wait ended without a click (-2) reaches the caller as -1, the same value as a
            // refusal to open.
            return answer >= 0 ? answer : -1;
        }

        /// <summary>
        /// A one-button Ask, so it blocks until the customer dismisses the message or the window
        /// closes.
        /// </summary>
        private void Inform(string message, string title = null) => Ask(title ?? L.T("flow.thong-bao"), message, new [] { L.T("flow.da-hieu") });

        /// <summary>
        /// Shows one of the three main views and hides the other two; _activityHost goes behind it.
        /// </summary>
        private void ShowOnly(Control show)
        {
            foreach (Control p in new Control[] { _hero, _listPanel, _cardsPanel })
            {
                if (!ReferenceEquals(p, show)) { p.Visible = false; }
            }
            show.Visible = true;
            show.BringToFront();
            _activityHost.SendToBack();
            show.PerformLayout();
            show.Invalidate(true);
            // Paints at once instead of waiting, because the caller may block in Ask before the
            // next paint message.
            show.Update();
        }

        /// <summary>
        /// Label and Tag uses both give the label card; every use other than Receipt gives the
        /// office card.
        /// </summary>
        private static CardKind KindOf(string name, string driver)
        {
            PrinterUse use = PrintSetup.UseOf(name, driver);
            return use == PrinterUse.Label || use == PrinterUse.Tag ? CardKind.Label
                : use == PrinterUse.Receipt ? CardKind.Receipt : CardKind.Office;
        }

        // The same wording the results screen's activity rows use, in the
        // plain words this page is for.
        private static string Where(SetupProposal p)
            => p.Connection == "lan" ? L.F("flow.may-in-mang", p.Address ?? "?")
             : p.Connection == "com" ? L.F("flow.cong-com", (p.PortName ?? "COM").TrimEnd(':'))
             : p.Connection == "file" ? L.T("flow.bo-cai-tren-o")
             : L.T("flow.cam-usb");

        /// <summary>Work the printer's own data settles — no judgement for the customer: one
        /// ringing USB office printer must not wait for an ASK the customer would have to answer mechanically.</summary>
        private static bool IsAuto(SetupProposal p)
        {
            // Only ready work that is not onboard can skip the question.
            if (p.State != SetupState.Ready || p.Onboard) return false;

            // A serial driver runs on its own only when it was preselected; other kinds that are
            // not printers always ask.
            if (p.Kind == SetupKind.SerialDriver) { return p.Preselected; }
            if (p.Kind != SetupKind.Printer) { return false; }

            // A network socket says nothing about what the printer does, and
            // an office driver in its place is how a receipt printer ended
            // up printing forms. A cable is different —
            // the operator plugged it in.
            if (p.Connection == "lan"
                && PrintSetup.UseOf(p.PrinterName, p.Driver?.Driver) == PrinterUse.Office)
            {
                return false;
            }
            // Example: a preselected USB office printer returns true, while the same printer on a
            // lan connection returned false above.
            return p.Preselected || (p.Cloud?.IsGeneric ?? false);
        }
    }
}
