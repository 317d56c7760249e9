/*
 * Draws a row of equal tiles, one per orientation option, each showing a paper outline, an arrow
 * turned to that orientation and a localized caption, and highlights the tile matching the current
 * value. The options and the current value are fixed at construction and are compared after
 * PrintOrientation.Parse, so different spellings of one orientation match. Caption maps the four
 * known orientations to L.T texts and can also be used without the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SupportAgent.App;
using SupportAgent.Core;

namespace DriverSetup.App
{
    internal sealed class OrientationPicker : Control
    {
        private readonly IReadOnlyList<string> _options;
        private readonly string _current;
        private readonly int _height;

        public OrientationPicker(IReadOnlyList<string> options, string current, int height)
        {
            _options = options;
            // Kept in parsed form so OnPaint compares normalized values with each parsed option.
            _current = PrintOrientation.Parse(current);
            _height = height;
            Height = height;
            // All drawing happens in OnPaint with double buffering; ResizeRedraw repaints on every
            // resize because tile widths depend on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            TabStop = false;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Any proposed width is accepted, but height stays at the value given to the
            // constructor.
            return new Size(proposedSize.Width, _height);
        }

        public static string Caption(string orientation)
        {
            switch (PrintOrientation.Parse(orientation))
            {
                case PrintOrientation.Portrait: return L.T("xoay.doc");
                case PrintOrientation.ReversePortrait: return L.T("xoay.doc-nguoc");
                case PrintOrientation.Landscape: return L.T("xoay.ngang");
                case PrintOrientation.ReverseLandscape: return L.T("xoay.ngang-nguoc");
                // A value Parse does not recognize is shown as given.
                default: return orientation;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            if (_options.Count == 0) return;

            // The gap grows with width, never below 6 px. Example: Width 600 and 4 options give
            // margin 10 and tile width (600 - 30) / 4 = 142.
            int margin = Math.Max(6, Width / 60);
            int w = (Width - margin * (_options.Count - 1)) / _options.Count;
            int h = Height;

            for (int i = 0; i < _options.Count; i++)
            {
                // One pixel less than Height keeps the bottom border line inside the control.
                var item = new Rectangle(i * (w + margin), 0, w, h - 1);
                // Each option is parsed like the current value, so any spelling of the current
                // orientation shows as selected; an option that does not parse keeps its own text.
                bool selected = string.Equals(PrintOrientation.Parse(_options[i]) ?? _options[i], _current, StringComparison.OrdinalIgnoreCase);
                using (var back = new SolidBrush(selected ? UiTheme.BrandSoft : UiTheme.Canvas))
                using (var border = new Pen(selected ? UiTheme.Brand : UiTheme.Line, selected ? 2 : 1))
                {
                    g.FillRectangle(back, item);
                    g.DrawRectangle(border, item);
                }

                // Tờ giấy: mảnh + mũi tên chỉ CHIỀU như nó sẽ in ra vậy.
                string orient = PrintOrientation.Parse(_options[i]);
                bool landscape = orient == PrintOrientation.Landscape || orient == PrintOrientation.ReverseLandscape;
                // The paper takes 62% of the shorter tile side; landscape moves the 0.72 ratio to
                // the height, so size 50 gives 50 by 36 instead of 36 by 50.
                float size = Math.Min(item.Width, item.Height) * 0.62f;
                float paperW = landscape ? size : size * 0.72f;
                float paperH = landscape ? size * 0.72f : size;
                float cx = item.Left + item.Width / 2f;
                // Centred at 42% of the height, the paper leaves room for the caption band that
                // starts at 76%.
                float cy = item.Top + item.Height * 0.42f;

                RectangleF paper = new RectangleF(cx - paperW / 2f, cy - paperH / 2f, paperW, paperH);
                g.FillRectangle(Brushes.White, paper);
                using (var ink = new Pen(UiTheme.Ink, 1.5f))
                    g.DrawRectangle(ink, paper.X, paper.Y, paper.Width, paper.Height);

                // The arrow is built pointing up and turned: 180 for reverse portrait, -90 (left)
                // for landscape, 90 (right) for reverse landscape, 0 otherwise.
                float angle = orient == PrintOrientation.ReversePortrait ? 180
                            : orient == PrintOrientation.Landscape ? -90
                            : orient == PrintOrientation.ReverseLandscape ? 90 : 0;
                float arrow = Math.Min(paperW, paperH) * 0.62f;
                // Restoring the saved state undoes the translate and rotate so the caption and
                // later tiles draw in plain coordinates.
                GraphicsState state = g.Save();
                g.TranslateTransform(cx, cy);
                g.RotateTransform(angle);
                // Tip at the top, a head as wide as the arrow is tall, then a shaft two fifths as
                // wide down to the bottom.
                var pts = new PointF[]
                {
                    new PointF(0, -arrow / 2), new PointF(-arrow / 2, 0), new PointF(-arrow / 5, 0),
                    new PointF(-arrow / 5, arrow / 2), new PointF(arrow / 5, arrow / 2),
                    new PointF(arrow / 5, 0), new PointF(arrow / 2, 0)
                };
                using (var ink = new SolidBrush(selected ? UiTheme.Brand : UiTheme.Ink))
                    g.FillPolygon(ink, pts);
                g.Restore(state);

                string caption = Caption(_options[i]);
                var textRect = new Rectangle(item.Left + 2, (int)(item.Top + item.Height * 0.76f),
                                             item.Width - 4, (int)(item.Height * 0.22f));
                // EndEllipsis trims a caption too long for its tile instead of wrapping it.
                TextRenderer.DrawText(g, caption, Font, textRect, selected ? UiTheme.Brand : UiTheme.Muted,
                    TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
