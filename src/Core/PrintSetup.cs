using System;
using System.Collections.Generic;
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
        /// <summary>One printer split into a label queue and a receipt queue.</summary>
        Dual
    }

    /// <summary>How wide a printer can print, as its driver's paper sizes tell; unknown when empty.</summary>
    public sealed class PrinterExtent
    {
        public double? MaxWidthMm { get; set; }

        public static PrinterExtent From(JToken extent) => throw new NotImplementedException("paper");
    }

    /// <summary>A label roll: N labels across.</summary>
    public sealed class LabelLayout
    {
        public string Button { get; set; }
        public string Describe { get; set; }
        /// <summary>The paper size token the handlers set.</summary>
        public string Token { get; set; }
        public int Across { get; set; }
    }

    /// <summary>A receipt roll width.</summary>
    public sealed class ReceiptRoll
    {
        public string Button { get; set; }
        public string Describe { get; set; }
        public string Token { get; set; }
    }

    /// <summary>Rules for setting a printer up for its use.</summary>
    public static class PrintSetup
    {
        public static PrinterUse UseOf(string name, string driver) => throw new NotImplementedException("paper");

        public static bool IsDual(string nameAndDriver, PrinterExtent extent) => throw new NotImplementedException("paper");

        private const string LabelSuffix = " (Tem)";
        private const string ReceiptSuffix = " (Bill)";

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

        public static IEnumerable<LabelLayout> LabelLayouts => throw new NotImplementedException("paper");

        public static (List<LabelLayout> fits, List<LabelLayout> tooWide) LayoutsFor(PrinterExtent extent) => throw new NotImplementedException("paper");

        public static LabelLayout DefaultLabelLayout(string printer, string driver, List<LabelLayout> fits) => throw new NotImplementedException("paper");

        public static IEnumerable<(double width, double height)> SingleLabelSizes => throw new NotImplementedException("paper");

        public static LabelLayout SingleLabel(double widthMm, double heightMm) => throw new NotImplementedException("paper");

        public static List<LabelLayout> SingleLabelsFor(PrinterExtent extent) => throw new NotImplementedException("paper");

        public static (double w, double h)? ParseLabelSize(string text) => throw new NotImplementedException("paper");

        public static IEnumerable<ReceiptRoll> ReceiptRolls => throw new NotImplementedException("paper");

        public static List<ReceiptRoll> RollsFor(PrinterExtent extent) => throw new NotImplementedException("paper");

        public static string ReceiptRollToken(string printer, string driver) => throw new NotImplementedException("paper");

        public static bool ShouldTakeDefault(string currentDefault) => throw new NotImplementedException("paper");

        public static string DefaultCandidate(IEnumerable<(string, string)> printers) => throw new NotImplementedException("paper");

        public static (string text, int copies)? SampleFor(string queue, string driver, double? widthMm, double? heightMm) => throw new NotImplementedException("paper");
    }

    /// <summary>Print directions, as the print ticket names them.</summary>
    public static class PrintOrientation
    {
        public const string Portrait = "Portrait";
        public const string ReversePortrait = "ReversePortrait";
        public const string Landscape = "Landscape";
        public const string ReverseLandscape = "ReverseLandscape";

        public static IEnumerable<string> All => throw new NotImplementedException("paper");

        public static string Parse(string orientation) => throw new NotImplementedException("paper");
    }

    /// <summary>How paper goes into a printer; None (the default) means no guide.</summary>
    public enum PaperLoadKind
    {
        None,
        Unknown,
        ReceiptDropIn,
        LabelRibbon,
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
        public static bool SaysNoPaper(int queueStatus) => throw new NotImplementedException("paper");

        public static PaperLoadKind KindOf(string printer, string driver) => throw new NotImplementedException("paper");

        public static bool PaperJustLoaded(bool sawNoPaper, bool hasPaperNow) => throw new NotImplementedException("paper");
    }
}
