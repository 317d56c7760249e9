/*
 * Builds the options menu of an installed printer's card and runs the chosen option.
 * ManagePrinterAsync pairs each caption with its action, asks once, and runs the action at the
 * returned index. PrintCheckAsync is shared by the test-print option and by the direction loop. It
 * reads the queue's page size, then prints either a matching sample or the Windows test page, and
 * records each sample it prints in _samples. TurnAsync reads the directions the driver offers,
 * then repeats set, print and ask until the user confirms one, goes back or closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>An installed printer's own options, opened from its card.</summary>
    internal sealed partial class SetupWindow : Form
    {
        /// <summary>
        /// Prints what this printer's use calls for on its current paper (a receipt, a row of labels), or the
        /// test page of an office printer; returns the sentence for the report. A failed print throws.
        /// </summary>
        private async Task<string> PrintCheckAsync(string queue, string driverName)
        {
            var page = await _handlers.ReadCurrentPageMmAsync(queue);
            // The page read can be null, and its null width and height go straight to SampleFor. A
            // null sample sends the queue to the plain test page instead.
            var sample = PrintSetup.SampleFor(queue, driverName, page?.WidthMm, page?.HeightMm);
            if (sample == null)
            {
                await _handlers.PrintTestPageAsync(queue);
                return L.F("da-gui-toi-anh-chi-xem", L.T("trang-in-thu"), queue);
            }
            // The title stored for this queue in _sampleTitles is passed when there is one;
            // otherwise null is passed.
            await _handlers.PrintSampleAsync(queue, sample.Value.text, sample.Value.copies,
                _sampleTitles.TryGetValue(queue, out string title) ? title : null);
            // Stored only after the print call returned, because a failed print throws before
            // reaching this line.
            _samples[queue] = sample.Value;
            // A sample whose text is "label" is reported as a label sample, and any other as a
            // receipt sample.
            return L.F("da-gui-toi-anh-chi-xem", sample.Value.text == "label" ? L.T("tem-mau-2") : L.T("hoa-don-mau"), queue);
        }

        /// <summary>The options of an installed printer's card: print, use and paper, direction, fix, default, remove.</summary>
        private async Task ManagePrinterAsync(InstalledPrinter printer)
        {
            var options = new List<(string text, Func<Task> run)>
            {
                (L.T("tuy-chon.in-thu"), async () =>
                {
                    // A CommandException from the print becomes a message instead of leaving the
                    // menu.
                    try { Inform(await PrintCheckAsync(printer.MainQueue, printer.Driver), printer.Name); }
                    catch (CommandException ex) { Inform(L.F("chua-in-duoc", Err(ex)), printer.Name); }
                }),
                (L.T("tuy-chon.cach-dung"), () => ChooseUseAsync(printer)),
                (L.T("tuy-chon.xoay"), () => TurnAsync(printer)),
                (L.T("tuy-chon.sua"), () => FixAndRedrawAsync(printer)),
                (L.T("tuy-chon.mac-dinh"), async () =>
                {
                    try
                    {
                        await _handlers.SetDefaultPrinterAsync(printer.MainQueue);
                        // Set only after the call succeeded, so a failed default change leaves
                        // _madeDefault as it was.
                        _madeDefault = printer.MainQueue;
                        Log("Đặt mặc định: " + printer.MainQueue);
                        Inform(L.F("da-la-may-in-mac-dinh", printer.MainQueue));
                    }
                    catch (CommandException ex) { Inform(L.F("chua-lam-duoc", Err(ex))); }
                }),
                (L.T("tuy-chon.go"), async () => { if ((await RemovePrinterAsync(printer)).Count > 0) ShowIdle(); }),
            };
            // The back caption is appended last, so its index equals options.Count and fails the
            // range check below, as does a negative answer.
            int pick = Ask(printer.Name, InstalledPrinters.PortText(printer.Port) + " · " + printer.Driver,
                options.Select(o => o.text).Concat(new[] { L.T("flow.quay-lai") }).ToList());
            if (pick >= 0 && pick < options.Count) await options[pick].run();
        }

        /// <summary>
        /// Turns the print direction: the user picks one, a sample prints, and "đúng rồi" remembers it for this
        /// printer; "xoay tiếp" tries the next direction.
        /// </summary>
        private async Task TurnAsync(InstalledPrinter printer)
        {
            string queue = printer.MainQueue;
            List<string> all;
            string current;
            try
            {
                var read = await _handlers.ReadOrientationAsync(queue);
                // Keeps the order of PrintOrientation.All, limited to the directions the driver
                // lists. Both sides are compared after Parse.
                all = PrintOrientation.All.Where(o => read["options"].Any(x => PrintOrientation.Parse((string)x) == o)).ToList();
                current = PrintOrientation.Parse((string)read["current"]);
            }
            catch (CommandException ex) { Inform(L.F("chua-lam-duoc", Err(ex)), printer.Name); return; }
            // With fewer than two directions there is nothing to switch to, so the loop is never
            // entered.
            if (all.Count < 2) { Inform(L.T("xoay.driver-cu-khong-lat").Trim(), printer.Name); return; }
            int pick = Ask(L.F("xoay.tieu-de", printer.Name), L.T("xoay.chon-huong"),
                all.Select(o => OrientationPicker.Caption(o) + (o == current ? L.T("xoay.dang-dung") : string.Empty))
                   .Concat(new[] { L.T("flow.quay-lai") }).ToList(), null, new OrientationPicker(all, current, S(82)));
            // The back option at index all.Count, or a negative answer, ends the loop.
            while (pick >= 0 && pick < all.Count)
            {
                string want = all[pick];
                try
                {
                    var set = await _handlers.SetOrientationAsync(queue, want);
                    // An error string from the driver is only logged. The sample still prints, so
                    // the user judges the real result.
                    if (set["error"]?.Type == Newtonsoft.Json.Linq.JTokenType.String) Log("Đặt hướng in " + queue + " lỗi: " + set["error"]);
                    await PrintCheckAsync(queue, printer.Driver);
                }
                catch (CommandException ex) { Inform(L.F("chua-lam-duoc", Err(ex)), printer.Name); return; }
                int answer = Ask(L.F("xoay.tieu-de", printer.Name), L.F("xoay.vua-in", OrientationPicker.Caption(want)),
                    new List<string> { L.T("xoay.dung-roi"), L.T("xoay.xoay-tiep"), L.T("flow.quay-lai") }, null,
                    new OrientationPicker(all, want, S(82)));
                // Answer 0 confirms the direction. For example, with three directions, pick 2 and
                // answer 1, pick becomes (2+1)%3 = 0. Any other answer sets -1 and leaves the
                // loop.
                if (answer == 0)
                {
                    // Only a direction the user confirmed is remembered for this queue.
                    _orientations.Remember(queue, want);
                    Log("Hướng in " + queue + ": " + want + " (khách xác nhận).");
                    return;
                }
                // "Turn on" moves to the next direction the driver offers, round to the first.
                pick = answer == 1 ? (pick + 1) % all.Count : -1;
            }
        }
    }
}
