/*
 * Tests how PrintSetup and PaperLoadGuide classify printers and pick paper, from the printer's
 * name, its driver and the widths it can print, given as a PrinterExtent. It then sets paper,
 * margins and orientation on the StandIn machine and prints a sample. The printed output lands in
 * printed.txt beside the machine file, so the sample's text can be checked. A missing extent means
 * the width is unknown, and width checks then pass.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DriverSetup.App;
using SupportAgent.Core;
using Xunit;

namespace CaiMayIn.Tests
{
    public class PrintSetupRulesTests
    {
        [Fact]
        public void UseComesFromNameAndDriver()
        {
            // A label word in the name alone is enough, and a null driver is allowed.
            Assert.Equal(PrinterUse.Label, PrintSetup.UseOf("TSC TTP-244 Pro", null));
            Assert.Equal(PrinterUse.Dual, PrintSetup.UseOf("Máy tem", "Xprinter XP-365B"));
            Assert.Equal(PrinterUse.Receipt, PrintSetup.UseOf("Quầy thu ngân", "POS-80 Printer"));
            // "tem" inside "System" is no label word.
            Assert.Equal(PrinterUse.Office, PrintSetup.UseOf("HP LaserJet M402", "HP Universal Printing System"));
            // The dual use also depends on width: the same model counts as dual at 80 mm and not
            // at 58 mm.
            Assert.True(PrintSetup.IsDual("Xprinter XP-365B", new PrinterExtent { MaxWidthMm = 80 }));
            Assert.False(PrintSetup.IsDual("Xprinter XP-365B", new PrinterExtent { MaxWidthMm = 58 }));
        }

        [Fact]
        public void LayoutsAndRollsFollowTheWidth()
        {
            // LayoutsFor splits the label layouts by width: at 80 mm only the one-across layout
            // fits, and 2, 3 and 4 across are too wide.
            var (fits, tooWide) = PrintSetup.LayoutsFor(new PrinterExtent { MaxWidthMm = 80 });
            Assert.Equal(new[] { 1 }, fits.Select(l => l.Across));
            Assert.Equal(new[] { 2, 3, 4 }, tooWide.Select(l => l.Across));
            // An empty extent has no width limit, so all four layouts fit.
            Assert.Equal(4, PrintSetup.LayoutsFor(new PrinterExtent()).fits.Count);
            // The default layout for the label printer is three across. For a model with no rule
            // there is none, and the result is null.
            Assert.Equal(3, PrintSetup.DefaultLabelLayout("TSC TTP-244 Pro", null, PrintSetup.LabelLayouts.ToList()).Across);
            Assert.Null(PrintSetup.DefaultLabelLayout("Xprinter XP-420B", null, PrintSetup.LabelLayouts.ToList()));
            // A 58 mm limit leaves only the 58 mm roll.
            Assert.Equal(new[] { "roll:58" }, PrintSetup.RollsFor(new PrinterExtent { MaxWidthMm = 58 }).Select(r => r.Token));
            // The roll width comes from a number in the name or in the driver. Here "POS-80
            // Printer" gives 80 mm.
            Assert.Equal("roll:58", PrintSetup.ReceiptRollToken("POS-58", null));
            Assert.Equal("roll:80", PrintSetup.ReceiptRollToken("Quầy thu ngân", "POS-80 Printer"));
            // At 56 mm only the single labels 56 mm wide or less are offered: 30, 40 and 50.
            Assert.Equal(new[] { "label:30x20", "label:40x30", "label:50x30" },
                PrintSetup.SingleLabelsFor(new PrinterExtent { MaxWidthMm = 56 }).Select(l => l.Token));
        }

        [Fact]
        public void TypedLabelSizes()
        {
            // The parser accepts a comma as the decimal mark, "×" as the separator and a trailing
            // "mm".
            Assert.Equal((50.0, 30.0), PrintSetup.ParseLabelSize("50x30"));
            Assert.Equal((50.5, 30.0), PrintSetup.ParseLabelSize(" 50,5 × 30 mm"));
            Assert.Null(PrintSetup.ParseLabelSize("năm mươi"));
            Assert.Null(PrintSetup.ParseLabelSize("5x5"));
        }

        [Fact]
        public void DualNamesDefaultsAndSamples()
        {
            // Given the label queue's name, DualQueueNames returns both queue names of the pair.
            Assert.Equal(("Xprinter XP-365B (Tem)", "Xprinter XP-365B (Bill)"), PrintSetup.DualQueueNames("Xprinter XP-365B (Tem)"));
            Assert.True(PrintSetup.ShouldTakeDefault(null));
            // Taking over the default is allowed when there is none or the default is the PDF
            // queue, and never when a real printer holds it.
            Assert.True(PrintSetup.ShouldTakeDefault("Microsoft Print to PDF"));
            Assert.False(PrintSetup.ShouldTakeDefault("HP LaserJet M402"));
            // The first receipt-type printer is picked. The office and label ones are skipped, and
            // with none the result is null.
            Assert.Equal("POS-80", PrintSetup.DefaultCandidate(new[] { ("HP LaserJet", (string)null), ("TSC TTP-244", null), ("POS-80", null) }));
            Assert.Null(PrintSetup.DefaultCandidate(new[] { ("TSC TTP-244", (string)null) }));
            // SampleFor gives no sample for A4 office paper. A 105 x 22 label gets three across,
            // and the bill queue gets one receipt.
            Assert.Null(PrintSetup.SampleFor("HP LaserJet M402", null, 210, 297));
            Assert.Equal(("label", 3), PrintSetup.SampleFor("TSC TTP-244 Pro", null, 105, 22));
            Assert.Equal(("receipt", 1), PrintSetup.SampleFor("Xprinter XP-365B (Bill)", null, 80, 297));
            Assert.Equal(PaperLoadKind.LabelRibbon, PaperLoadGuide.KindOf("TSC TTP-244 Pro", null));
            Assert.True(PaperLoadGuide.SaysNoPaper(0x10) && !PaperLoadGuide.SaysNoPaper(0x80));
            Assert.False(PaperLoadGuide.PaperJustLoaded(false, true));
        }
    }

    /// <summary>Paper size, orientation and printing through the Windows stand-in.</summary>
    public class PaperHandlersTests
    {
        private readonly CommandHandlers _handlers = new CommandHandlers(new PowerShellRunner());
        /// <summary>
        /// Runs once per test, so each test gets a fresh machine and its path, which locates
        /// printed.txt.
        /// </summary>
        private readonly string _machine = StandIn.FreshMachine();

        [Fact]
        public async Task SetSizeThenReadBackAndPrintARowOfLabels()
        {
            // The file is deleted first, so the text read below comes from this test's print.
            string printed = Path.Combine(Path.GetDirectoryName(_machine), "printed.txt");
            File.Delete(printed);
            Assert.Equal(108, (double)(await _handlers.ListPaperSizesAsync("Xprinter XP-420B"))["extent"]["maxWidthMm"]);
            // The 105 x 22 mm label is set with gap sensing, a 0.2 margin and reverse portrait on
            // the label printer.
            var set = await _handlers.SetPaperSizeAsync("Xprinter XP-420B", "label:105x22", "gaps", true, 0.2, "ReversePortrait");
            Assert.True((bool)set["mediaApplied"]);
            // marginsApplied counts the sides set: all four.
            Assert.Equal(4, (int)set["marginsApplied"]);
            Assert.Equal((105.0, 22.0), await _handlers.ReadCurrentPageMmAsync("Xprinter XP-420B"));
            Assert.Equal("ReversePortrait", (string)(await _handlers.ReadOrientationAsync("Xprinter XP-420B"))["current"]);
            // The sample's texts come from the language files, as the program loads them.
            L.Init();
            L.UseForThisRun("vi");
            // Three across prints one row of three sample labels, as checked in the output.
            await _handlers.PrintSampleAsync("Xprinter XP-420B", "label", 3);
            string output = File.ReadAllText(printed);
            Assert.Contains("Xprinter XP-420B · 105 x 22 mm · ReversePortrait · Label", output);
            Assert.Contains("[Tem mẫu 1 · 25.000đ]   [Tem mẫu 2 · 25.000đ]   [Tem mẫu 3 · 25.000đ]", output);
        }

        [Fact]
        public async Task WhatTheDriverRefusesIsReported()
        {
            // The office driver refuses label media, which shows as mediaApplied false and a
            // ticketError naming the refused media.
            var set = await _handlers.SetPaperSizeAsync("HP LaserJet M402", "label:50x30", "gaps", true, 0.2, null);
            Assert.False((bool)set["mediaApplied"]);
            Assert.Contains("media Label", (string)set["ticketError"]);
            Assert.Null((string)(await _handlers.SetOrientationAsync("HP LaserJet M402", "Landscape"))["error"]);
            // Orientation gives a null error when the driver takes it and a message when it
            // refuses, as this driver does for reverse portrait.
            Assert.NotNull((string)(await _handlers.SetOrientationAsync("HP LaserJet M402", "ReversePortrait"))["error"]);
        }
    }
}
