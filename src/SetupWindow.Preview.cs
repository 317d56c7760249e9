/*
 * Fills the setup window with fixed sample content chosen by a string key, so the layout and every
 * card state can be looked at without real hardware. Preview sets the card title and text,
 * rebuilds a four-card list, sets buttons, activity title and status, then for some keys queues a
 * question dialog. WndProc reacts to device arrival and removal by restarting a delay timer, or
 * records the event in _devicePending when the window is busy, installing or already asking. The
 * file also holds a marker-file path and two immutable result records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;

namespace DriverSetup.App
{
    internal sealed partial class SetupWindow : Form
    {
        /// <summary>
        /// Windows sends this message when device configuration changes; WndProc filters on it.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        // Chỉ dùng khi rà mắt giao diện thật. Đủ các màu trạng thái và đủ
        // số thẻ để thấy dàn giao diện trông thế nào.
        internal void Preview(string what)
        {
            // Only "guide" gets the single-printer title; any other key, including unrecognised
            // ones, gets the count form with 3.
            _cardsTitle.Text = what == "guide"
                ? L.F("flow.dang-cai-may", "Xprinter XP-80C") : L.F("flow.dang-cai-n-may", 3);
            _cardsText.Text = what == "cable" ? L.T("flow.cap-usb-chap-chon") : L.T("flow.khong-can-bam-gi");
            // The note is shown only for the "cable" key.
            CardsNote(what == "cable");
            if (what == "guide")
            {
                // Preview cho QA soát từng loại giấy ngoài máy trống được.
                _guide = ("Xprinter XP-80C", PaperLoadKind.ReceiptDropIn,
                    L.T("flow.may-bao-het-giay"),
                    L.T("flow.lap-giay-bill") + "\n\n" + L.T("flow.lap-xong-tu-nhan"));
            }
            // The four cards cover each tone; the first switches between Progress and Ok depending
            // on "guide", and the Warn card carries an action that completes at once.
            var cardList = new List<PrinterCard>
            {
                NewCard(CardKind.Receipt, "Xprinter XP-80C",
                    L.T("flow.cam-usb"), what == "guide" ? L.T("flow.dang-cai") : L.T("flow.da-cai"),
                    what == "guide" ? CardTone.Progress : CardTone.Ok),
                NewCard(CardKind.Label, "Xprinter XP-365B", L.T("flow.cam-usb"),
                    L.T("flow.dang-cai"), CardTone.Busy),
                NewCard(CardKind.Label, "Label printer LP-4", L.T("flow.da-ghi-lai-bo-sung"),
                    L.T("flow.chua-co-driver"), CardTone.Warn, L.T("flow.co-dia-driver"),
                    () => Task.CompletedTask),
                NewCard(CardKind.Office, "HP LaserJet M402", L.F("flow.may-in-mang", "192.168.1.20"),
                    L.T("flow.dang-chay-tot"), CardTone.Ok),
            };
            // Clearing first keeps repeated Preview calls from stacking cards.
            _cardsHost.Controls.Clear();
            // With Dock Top, a control added later is placed above earlier ones, so adding from
            // last to first leaves the cards on screen in list order, with the receipt card on
            // top.
            for (int i = cardList.Count - 1; i >= 0; i--)
            {
                cardList[i].Dock = DockStyle.Top;
                // A Top-docked control keeps its own height, so each card is sized to its content.
                cardList[i].Height = cardList[i].PreferredHeight;
                _cardsHost.Controls.Add(cardList[i]);
            }
            ShowOnly(_cardsPanel);
            // Only the first button gets a label and a no-op action; the null arguments leave the
            // other slots empty.
            SetButtons(L.T("flow.dung-lai"), () => Task.CompletedTask, null, null, null, null);
            _activity.Title = L.F("dang-cai", "Xprinter XP-365B");
            Status(L.T("vui-long-cho-co-the-mat"));
            // BeginInvoke runs Ask after the current message, so the cards are laid out before the
            // dialog opens.
            if (what == "dual")
                BeginInvoke(new Action(() => Ask(L.F("may-in", "Xprinter XP-365B"), L.T("may-nay-in-duoc-ca-tem"),
                    new List<string> { L.T("in-tem-ma-vach"), L.T("in-hoa-don"), L.T("ca-hai-tao-2-may-in") })));
            if (what == "rotate" || what == "rotated")
            {
                // One list feeds both the captions and the picker, so option positions match
                // orientations.
                var all = PrintOrientation.All.ToList();
                BeginInvoke(new Action(() =>
                {
                    // "rotate" lists every orientation, tags ReversePortrait as the current one
                    // and adds a back option; "rotated" asks about a print just made in Portrait.
                    if (what == "rotate")
                        Ask(L.F("xoay.tieu-de", "Xprinter XP-365B"), L.T("xoay.chon-huong"),
                            all.Select(o => OrientationPicker.Caption(o) + (o == PrintOrientation.ReversePortrait ? L.T("xoay.dang-dung") : string.Empty))
                               .Concat(new[] { L.T("flow.quay-lai") }).ToList(), null, new OrientationPicker(all, PrintOrientation.ReversePortrait, S(82)));
                    else
                        Ask(L.F("xoay.tieu-de", "Xprinter XP-365B"), L.F("xoay.vua-in", OrientationPicker.Caption(PrintOrientation.Portrait)),
                            new List<string> { L.T("xoay.dung-roi"), L.T("xoay.xoay-tiep"), L.T("flow.quay-lai") }, null, new OrientationPicker(all, PrintOrientation.Portrait, S(82)));
                }));
            }
            // These keys run after the common setup, so they override the title, text, note and
            // buttons and hide the activity area.
            if (what == "unknown" || what == "unknown-list")
            {
                _cardsTitle.Text = L.T("flow.may-in-da-san-sang"); _cardsText.Text = L.F("flow.thiet-bi-chua-ro", 5);
                CardsNote(false);
                SetButtons(L.T("flow.xong"), () => Task.CompletedTask, L.T("flow.them-may-in"), () => Task.CompletedTask,
                    null, null);
                _activityHost.Visible = false;
                if (what == "unknown-list")
                {
                    // The sample entries are joined by newlines and passed as one format argument.
                    string list = string.Join("\n", new[] { "• 192.168.14.22 — Hikvision NVR", "• 192.168.14.31", "• 192.168.14.51", "• 192.168.14.128 — Web Server", "• 192.168.14.177" });
                    BeginInvoke(new Action(() => Ask(L.T("chua-ro.tieu-de"), L.F("chua-ro.y", list),
                        new List<string> { L.T("chua-ro.la-may-in"), L.T("chua-ro.trang-tu-kiem"), L.T("chua-ro.khong-phai"), L.T("flow.quay-lai") })));
                }
            }
            if (what == "oldip")
                BeginInvoke(new Action(() => Ask(L.T("tim-may-in-mang-moi-cam"), L.F("may-in-ip-co-dinh-cu", "192.168.10.50", "192.168.1.x"),
                    new List<string> { L.T("tim-ngay"), L.T("de-sau") })));
            if (what == "ask")
                BeginInvoke(new Action(() => Ask(L.F("hoa-don-mau-2", "Xprinter XP-80C"), L.T("may-vua-in-mot-hoa-don"),
                    new List<string> { L.T("on-roi"), L.T("flow.khong-ra-giay"), L.T("flow.mat-chu-lech") })));
        }

        // Cắm và rút thiết bị:
        //   DBT_DEVICEARRIVAL    (7)     cắm thêm máy
        //   DBT_DEVICEREMOVECOMPLETE (32768) rút máy
        protected override void WndProc(ref Message m)
        {
            // Only WParam 7 and 32768 are handled; other device-change subtypes fall through to
            // the base handler.
            if (m.Msg == WM_DEVICECHANGE
                && (m.WParam.ToInt64() == 7 || m.WParam.ToInt64() == 32768))
            {
                // Restarting the timer folds a burst of events into one tick; without a handle, or
                // while busy, installing or asking, the event is only flagged.
                if (IsHandleCreated && !_busy && !_installRunning && !_askOpen)
                {
                    // Độn lên cuối để thiết bị mới nhận có thời gian xuất hiện
                    _deviceTimer.Stop(); _deviceTimer.Start();
                }
                else
                    _devicePending = true;
            }
            // The base handler always runs so default message processing continues.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Computed once, under the machine-wide application data folder.
        /// </summary>
        private static readonly string AliasMarker = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SupportHubAI", "CaiMayIn", "ip-tam.txt");

        /// <summary>
        /// Immutable result for one device after an install attempt.
        /// </summary>
        private sealed class Outcome
        {
            public Outcome(string printer, bool ok, string detail, bool isPrinter) { Printer = printer; Ok = ok; Detail = detail; IsPrinter = isPrinter; }
            public string Printer { get; }
            public bool Ok { get; }
            public string Detail { get; }
            public bool IsPrinter { get; }
        }

        /// <summary>
        /// Immutable paper-loading message tied to one printer.
        /// </summary>
        private sealed class PaperOutcome
        {
            public PaperOutcome(string printer, string detail) { Printer = printer; Detail = detail; }
            public string Printer { get; }
            public string Detail { get; }
        }
    }
}
