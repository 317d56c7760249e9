/*
 * Builds the tray's context menu and keeps it in a fixed order: the title, the summary lines, the
 * printer lines, a separator, then the commands. The constructor styles the strip and adds the
 * title and that separator. Add, AddToggle and Separator append below it. SetSummary and
 * SetPrinters each rebuild only their own block in place through Replace, which tracks the items
 * each block owns. Icons and dots come from Draw, sized to the screen's DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using SupportAgent.App;

namespace DriverSetup.App
{
    /// <summary>The tray's menu: a title, the summary and printer lines, then the commands.</summary>
    internal sealed class TrayMenu
    {
        /// <summary>
        /// Any value not named in Draw's switch falls to the default case, which draws the power
        /// icon.
        /// </summary>
        public enum Glyph
        {
            Open,
            Check,
            Pause,
            Moon,
            Power
        }

        /// <summary>
        /// The labels now shown as the summary. Replace removes and disposes exactly these, so this
        /// list must match what sits in the strip.
        /// </summary>
        private readonly List<ToolStripItem> _summary = new List<ToolStripItem>();
        /// <summary>
        /// The printer lines now shown. They sit right after the summary, so their position depends
        /// on _summary.Count.
        /// </summary>
        private readonly List<ToolStripItem> _printers = new List<ToolStripItem>();

        public TrayMenu(string title)
        {
            Strip.Renderer = new ToolStripProfessionalRenderer(new Palette()) { RoundedEdges = false };
            Strip.BackColor = UiTheme.CardSurface;
            Strip.ForeColor = UiTheme.Ink;
            Strip.Font = new Font("Segoe UI", 9.5f);
            // The title is item 0, so the summary block always starts at index 1.
            Strip.Items.Add(new ToolStripMenuItem(title) { Font = new Font("Segoe UI Semibold", 10f) });
            // The summary and printer lines go between the title and this separator; the commands follow it.
            Strip.Items.Add(new ToolStripSeparator());
        }

        public static Color UnknownDot { get; } = Color.FromArgb(167, 139, 250);

        public ContextMenuStrip Strip { get; } = new ContextMenuStrip();

        /// <summary>
        /// Appends at the end, below the separator. With danger set, both the icon and the text
        /// take the error colour.
        /// </summary>
        public ToolStripMenuItem Add(string text, Glyph glyph, Action onClick, bool danger = false)
        {
            var item = new ToolStripMenuItem(text) { Image = Draw(glyph, danger ? UiTheme.Error : UiTheme.Muted) };
            if (danger) item.ForeColor = UiTheme.Error;
            item.Click += delegate { onClick(); };
            Strip.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Has no icon; the tick shows in the check margin, painted with the palette's
        /// CheckBackground.
        /// </summary>
        public ToolStripMenuItem AddToggle(string text, bool on, Action onClick)
        {
            var item = new ToolStripMenuItem(text) { Checked = on };
            item.Click += delegate { onClick(); };
            Strip.Items.Add(item);
            return item;
        }

        public static void SetToggle(ToolStripMenuItem item, bool on)
        {
            item.Checked = on;
        }

        public void Separator()
        {
            Strip.Items.Add(new ToolStripSeparator());
        }

        /// <summary>Replaces the summary under the title: one line with a coloured dot each.</summary>
        public void SetSummary(IEnumerable<(Color Dot, string Text)> lines)
        {
            // Each line is a label with a plain dot (no glyph). The Select is lazy and is
            // enumerated once, inside Replace.
            Replace(_summary, 1, lines.Select(l => (ToolStripItem)new ToolStripLabel(l.Text) { Image = Draw(null, l.Dot), ForeColor = UiTheme.Ink }));
        }

        /// <summary>Replaces the printer lines under the summary: the name, its state at the right, and a dot.</summary>
        public void SetPrinters(List<(string Name, string State, Color Dot)> printers, Action onClick)
        {
            // Starts after the summary: with 2 summary lines, the printers go at index 3, still
            // above the separator. Every printer line runs the same onClick, and
            // ShortcutKeyDisplayString puts the state at the right.
            Replace(_printers, 1 + _summary.Count, printers.Select(p =>
            {
                var item = new ToolStripMenuItem(p.Name) { Image = Draw(null, p.Dot), ShortcutKeyDisplayString = p.State };
                item.Click += delegate { onClick(); };
                return (ToolStripItem)item;
            }));
        }

        /// <summary>
        /// Removes and disposes the old block, then inserts the new items in order. Because old
        /// grows as items go in, at + old.Count gives at, at+1, at+2… An empty input leaves the
        /// block empty.
        /// </summary>
        private void Replace(List<ToolStripItem> old, int at, IEnumerable<ToolStripItem> items)
        {
            foreach (var item in old)
            {
                Strip.Items.Remove(item);
                item.Dispose();
            }
            old.Clear();
            foreach (var item in items)
            {
                Strip.Items.Insert(at + old.Count, item);
                old.Add(item);
            }
        }

        /// <summary>A menu-sized bitmap at the screen's scale: the glyph, or a plain dot when there is none.</summary>
        private static Bitmap Draw(Glyph? glyph, Color color)
        {
            // The scale from the 96-DPI design size: at 144 DPI, k = 1.5 and the bitmap is 24×24.
            float k = UiFit.Dpi / 96f;
            var bitmap = new Bitmap((int)Math.Round(16 * k), (int)Math.Round(16 * k));
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Glyphs are drawn on a 16-unit grid.
                g.ScaleTransform(k, k);
                switch (glyph)
                {
                    case null:
                        // A 9-unit dot centred on the 16-unit grid (3.5 + 4.5 = 8).
                        g.FillEllipse(brush, 3.5f, 3.5f, 9, 9);
                        break;
                    case Glyph.Open: // a window with an arrow leaving it
                        g.DrawLines(pen, new[] { new PointF(7, 3), new PointF(3, 3), new PointF(3, 13), new PointF(13, 13), new PointF(13, 9) });
                        g.DrawLine(pen, 7.5f, 8.5f, 13, 3);
                        g.DrawLines(pen, new[] { new PointF(9.5f, 3), new PointF(13, 3), new PointF(13, 6.5f) });
                        break;
                    case Glyph.Check: // a magnifier
                        g.DrawEllipse(pen, 2.5f, 2.5f, 8, 8);
                        g.DrawLine(pen, 9.5f, 9.5f, 13.5f, 13.5f);
                        break;
                    case Glyph.Pause:
                        g.FillRectangle(brush, 4, 3, 2.8f, 10);
                        g.FillRectangle(brush, 9.2f, 3, 2.8f, 10);
                        break;
                    case Glyph.Moon: // a full disc with a smaller one cut out of it
                        g.FillEllipse(brush, 2, 2.5f, 11, 11);
                        // SourceCopy makes the transparent fill replace pixels rather than blend
                        // over them. Without it, the cut-out disc would leave the full disc
                        // unchanged.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        using (var clear = new SolidBrush(Color.Transparent)) g.FillEllipse(clear, 6, 0.5f, 10, 10);
                        break;
                    default: // power: a ring open at the top and a stroke through the gap
                        // The sweep starts at 300° and runs 300°, leaving a 60° gap centred on
                        // 270°, which is the top because y grows downward.
                        g.DrawArc(pen, 2.5f, 3, 11, 11, 300, 300);
                        g.DrawLine(pen, 8, 1.5f, 8, 7.5f);
                        break;
                }
            }
            return bitmap;
        }

        /// <summary>The menu's colours: white, a hairline border, the soft brand tint under the pointer.</summary>
        private sealed class Palette : ProfessionalColorTable
        {
            /// <summary>
            /// Begin, middle and end are all set to the same colour, so the margins and background
            /// draw flat, with no gradient.
            /// </summary>
            public override Color ToolStripDropDownBackground => UiTheme.CardSurface;
            public override Color ImageMarginGradientBegin => UiTheme.CardSurface;
            public override Color ImageMarginGradientMiddle => UiTheme.CardSurface;
            public override Color ImageMarginGradientEnd => UiTheme.CardSurface;
            public override Color ToolStripGradientBegin => UiTheme.CardSurface;
            public override Color ToolStripGradientMiddle => UiTheme.CardSurface;
            public override Color ToolStripGradientEnd => UiTheme.CardSurface;
            public override Color MenuBorder => UiTheme.Line;
            public override Color MenuItemBorder => UiTheme.BrandSoft;
            public override Color MenuItemSelected => UiTheme.BrandSoft;
            public override Color SeparatorDark => UiTheme.Line;
            public override Color SeparatorLight => UiTheme.CardSurface;
            public override Color CheckBackground => UiTheme.BrandSoft;
        }
    }
}
