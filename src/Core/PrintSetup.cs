using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>What a printer is used for.</summary>
    public enum PrinterUse
    {
        Office,
        Receipt,
        Label,
        /// <summary>Price tags.</summary>
        Tag,
        /// <summary>One printer that prints labels and receipts; split into a label queue and a receipt queue.</summary>
        Dual
    }

    /// <summary>How wide a printer can print, as its driver's paper sizes tell; unknown when empty.</summary>
    public sealed class PrinterExtent
    {
        public double? MaxWidthMm { get; set; }

        /// <summary>The <c>extent</c> that ListPaperSizesAsync answers: <c>{"maxWidthMm": 80}</c>.</summary>
        public static PrinterExtent From(JToken extent)
        {
            var width = extent?["maxWidthMm"];
            return new PrinterExtent
            {
                MaxWidthMm = width != null && (width.Type == JTokenType.Float || width.Type == JTokenType.Integer) ? (double?)width : null
            };
        }

        internal bool Fits(double widthMm)
        {
            return MaxWidthMm == null || widthMm <= MaxWidthMm + 0.5;
        }
    }

    /// <summary>A label roll: N labels across one row.</summary>
    public sealed class LabelLayout
    {
        public string Button { get; set; }
        public string Describe { get; set; }
        /// <summary>The paper token the handlers set: "label:WxH", the size of one row.</summary>
        public string Token { get; set; }
        public int Across { get; set; }
    }

    /// <summary>A receipt roll width.</summary>
    public sealed class ReceiptRoll
    {
        public string Button { get; set; }
        public string Describe { get; set; }
        /// <summary>"roll:W": a roll W mm wide whose length follows the bill.</summary>
        public string Token { get; set; }
        public int WidthMm { get; set; }
    }

    /// <summary>Rules for setting a printer up for its use: what it prints, on which paper, what its sample is.</summary>
    public static class PrintSetup
    {
        private const string LabelSuffix = " (Tem)";
        private const string ReceiptSuffix = " (Bill)";
        // Words in a printer's name or driver that tell its use; the first group that matches wins.
        private static readonly string[] DualWords = { "xp-365b", "xp-370b", "xp-420b", "xp-460b" };
        private static readonly string[] TagWords = { "price tag", "tem gia", "tem giá" };
        private static readonly string[] LabelWords = { "label", "barcode", "tsc", "godex", "zebra", "argox", "ttp-", "tdp-", "tem" };
        private static readonly string[] ReceiptWords = { "pos", "receipt", "bill", "hoa don", "hóa đơn", "tm-t", "tm-m", "xp-58", "xp-80", "58mm", "80mm", "thermal" };
        // Printers that print through an ink ribbon (thermal transfer); other label printers are direct thermal.
        internal static readonly string[] RibbonWords = { "ttp-", "tt ", "g500", "g530", "ez", "ribbon" };
        // Virtual printers that a real printer may take the default from.
        private static readonly string[] VirtualWords = { "pdf", "xps", "onenote", "fax" };
        // Each layout: labels across and the size of one label (mm); one across asks for its size.
        private static readonly (int Across, double Width, double Height)[] Layouts = { (1, 50, 30), (2, 50, 30), (3, 35, 22), (4, 25, 15) };

        public static PrinterUse UseOf(string name, string driver)
        {
            string text = ((name ?? string.Empty) + " " + (driver ?? string.Empty)).ToLowerInvariant();
            if (Has(text, DualWords)) return PrinterUse.Dual;
            if (Has(text, TagWords)) return PrinterUse.Tag;
            if (Has(text, LabelWords)) return PrinterUse.Label;
            if (Has(text, ReceiptWords)) return PrinterUse.Receipt;
            return PrinterUse.Office;
        }

        /// <summary>A printer named as dual that can also take an 80 mm receipt roll (or whose width is unknown).</summary>
        public static bool IsDual(string nameAndDriver, PrinterExtent extent)
        {
            return Has((nameAndDriver ?? string.Empty).ToLowerInvariant(), DualWords) && (extent.MaxWidthMm ?? 80) >= 76;
        }

        /// <summary>The label queue and the receipt queue a dual printer is split into.</summary>
        public static (string, string) DualQueueNames(string printer)
        {
            string name = DualBaseName(printer);
            return (name + LabelSuffix, name + ReceiptSuffix);
        }

        /// <summary>The printer's name without the suffix of a dual queue.</summary>
        internal static string DualBaseName(string queue)
        {
            foreach (string suffix in new[] { LabelSuffix, ReceiptSuffix })
                if (queue.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return queue.Substring(0, queue.Length - suffix.Length);
            return queue;
        }

        public static IEnumerable<LabelLayout> LabelLayouts
        {
            get
            {
                return Layouts.Select(l => l.Across == 1
                    ? new LabelLayout { Across = 1, Button = CoreText.Format("kho.tem-1-hang"), Describe = CoreText.Format("kho.tem-1-hang"), Token = Token(l.Width, l.Height) }
                    : new LabelLayout
                    {
                        Across = l.Across,
                        Button = CoreText.Format("kho.tem-hang", l.Across, l.Width, l.Height),
                        Describe = CoreText.Format("kho.tem-hang-y", l.Across, l.Width, l.Height),
                        Token = Token(l.Across * l.Width, l.Height)
                    });
            }
        }

        /// <summary>The layouts whose row fits the printer's width, and those too wide for it.</summary>
        public static (List<LabelLayout> fits, List<LabelLayout> tooWide) LayoutsFor(PrinterExtent extent)
        {
            var all = LabelLayouts.ToList();
            return (all.Where(l => extent.Fits(RowWidth(l))).ToList(), all.Where(l => !extent.Fits(RowWidth(l))).ToList());
        }

        /// <summary>The layout to start with without asking: 3 across for TSC and Godex printers, which ship on it.</summary>
        public static LabelLayout DefaultLabelLayout(string printer, string driver, List<LabelLayout> fits)
        {
            string text = (printer + " " + driver).ToLowerInvariant();
            return text.Contains("tsc") || text.Contains("godex") ? fits.FirstOrDefault(l => l.Across == 3) : null;
        }

        public static IEnumerable<(double width, double height)> SingleLabelSizes
        {
            get { return new[] { (30.0, 20.0), (40.0, 30.0), (50.0, 30.0), (60.0, 40.0), (100.0, 150.0) }; }
        }

        public static LabelLayout SingleLabel(double widthMm, double heightMm)
        {
            return new LabelLayout
            {
                Across = 1,
                Button = Mm(widthMm) + "×" + Mm(heightMm) + " mm",
                Describe = CoreText.Format("kho.tem-don", Mm(widthMm), Mm(heightMm)),
                Token = Token(widthMm, heightMm)
            };
        }

        public static List<LabelLayout> SingleLabelsFor(PrinterExtent extent)
        {
            return SingleLabelSizes.Where(s => extent.Fits(s.width)).Select(s => SingleLabel(s.width, s.height)).ToList();
        }

        /// <summary>A typed label size such as "50x30", "50 × 30 mm" or "50,5*30"; null when it is none (15–110 mm wide).</summary>
        public static (double w, double h)? ParseLabelSize(string text)
        {
            var m = Regex.Match(text ?? string.Empty, @"^\s*(\d+(?:[.,]\d+)?)\s*[x×*]\s*(\d+(?:[.,]\d+)?)\s*(mm)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            double w = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            double h = double.Parse(m.Groups[2].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return w >= 15 && w <= 110 && h >= 10 && h <= 300 ? (w, h) : ((double, double)?)null;
        }

        public static IEnumerable<ReceiptRoll> ReceiptRolls
        {
            get
            {
                return new[] { 80, 58 }.Select(w => new ReceiptRoll
                {
                    WidthMm = w, Button = CoreText.Format("kho.cuon", w), Describe = CoreText.Format("kho.cuon-y", w), Token = "roll:" + w
                });
            }
        }

        public static List<ReceiptRoll> RollsFor(PrinterExtent extent)
        {
            return ReceiptRolls.Where(r => extent.Fits(r.WidthMm)).ToList();
        }

        /// <summary>The roll a receipt printer holds: 58 mm when its name or driver says so, else 80 mm.</summary>
        public static string ReceiptRollToken(string printer, string driver)
        {
            return "roll:" + (Regex.IsMatch(printer + " " + driver, @"58|5[0-7]\s*mm") ? 58 : 80);
        }

        /// <summary>A new printer may become the default when there is none, or when the default is a virtual printer.</summary>
        public static bool ShouldTakeDefault(string currentDefault)
        {
            return string.IsNullOrWhiteSpace(currentDefault) || Has(currentDefault.ToLowerInvariant(), VirtualWords);
        }

        /// <summary>The printer to make the default: a receipt printer first, else an office one; never a label printer.</summary>
        public static string DefaultCandidate(IEnumerable<(string, string)> printers)
        {
            var list = printers.ToList();
            return list.Where(p => UseOf(p.Item1, p.Item2) == PrinterUse.Receipt).Select(p => p.Item1).FirstOrDefault()
                   ?? list.Where(p => UseOf(p.Item1, p.Item2) == PrinterUse.Office).Select(p => p.Item1).FirstOrDefault();
        }

        /// <summary>
        /// The sample that proves a queue prints, from its use and its current page: ("label", labels across)
        /// or ("receipt", 1); null for an office printer, which prints the test page.
        /// </summary>
        public static (string text, int copies)? SampleFor(string queue, string driver, double? widthMm, double? heightMm)
        {
            PrinterUse use = UseOf(queue, driver);
            if (use == PrinterUse.Dual) use = queue.EndsWith(ReceiptSuffix, StringComparison.OrdinalIgnoreCase) ? PrinterUse.Receipt : PrinterUse.Label;
            if (use == PrinterUse.Office) return null;
            if (use == PrinterUse.Receipt) return ("receipt", 1);
            var row = LabelLayouts.FirstOrDefault(l => l.Across > 1 && widthMm.HasValue && Math.Abs(RowWidth(l) - widthMm.Value) <= 2);
            return ("label", row?.Across ?? 1);
        }

        /// <summary>Whether a word starts somewhere in the text (so "tem" is not found in "system").</summary>
        internal static bool Has(string text, string[] words)
        {
            return words.Any(w => Regex.IsMatch(text, "(^|[^a-z0-9])" + Regex.Escape(w)));
        }

        private static string Token(double widthMm, double heightMm)
        {
            return "label:" + Mm(widthMm) + "x" + Mm(heightMm);
        }

        private static string Mm(double mm)
        {
            return mm.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static double RowWidth(LabelLayout layout)
        {
            return double.Parse(layout.Token.Substring(6).Split('x')[0], CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Print directions, as the print ticket names them.</summary>
    public static class PrintOrientation
    {
        public const string Portrait = "Portrait";
        public const string ReversePortrait = "ReversePortrait";
        public const string Landscape = "Landscape";
        public const string ReverseLandscape = "ReverseLandscape";

        public static IEnumerable<string> All
        {
            get { return new[] { Portrait, ReversePortrait, Landscape, ReverseLandscape }; }
        }

        /// <summary>One of the four names, from any case or a print-ticket keyword ("psk:Portrait"); null when it is none.</summary>
        public static string Parse(string orientation)
        {
            string name = (orientation ?? string.Empty).Trim();
            if (name.StartsWith("psk:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
            return All.FirstOrDefault(o => string.Equals(o, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>How paper goes into a printer; None (the default) means no guide.</summary>
    public enum PaperLoadKind
    {
        None,
        Unknown,
        /// <summary>A receipt roll dropped into the printer.</summary>
        ReceiptDropIn,
        /// <summary>A label roll with an ink ribbon.</summary>
        LabelRibbon,
        /// <summary>A label roll without ribbon (direct thermal).</summary>
        LabelDirect
    }

    public enum PaperState
    {
        Ok,
        NearEnd,
        Out,
        CoverOpen
    }

    /// <summary>When and how to show the paper-loading guide.</summary>
    public static class PaperLoadGuide
    {
        // PRINTER_STATUS_PAPER_OUT and PRINTER_STATUS_PAPER_PROBLEM, which thermal printers report when the roll ends.
        private const int NoPaperBits = 0x10 | 0x40;

        public static bool SaysNoPaper(int queueStatus)
        {
            return (queueStatus & NoPaperBits) != 0;
        }

        public static PaperLoadKind KindOf(string printer, string driver)
        {
            switch (PrintSetup.UseOf(printer, driver))
            {
                case PrinterUse.Receipt: return PaperLoadKind.ReceiptDropIn;
                case PrinterUse.Office: return PaperLoadKind.Unknown;
                default:
                    return PrintSetup.Has((printer + " " + driver + " ").ToLowerInvariant(), PrintSetup.RibbonWords)
                        ? PaperLoadKind.LabelRibbon : PaperLoadKind.LabelDirect;
            }
        }

        /// <summary>Paper counts as just loaded only after the printer was seen without it.</summary>
        public static bool PaperJustLoaded(bool sawNoPaper, bool hasPaperNow)
        {
            return sawNoPaper && hasPaperNow;
        }
    }
}
