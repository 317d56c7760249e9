using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using DriverSetup.App;

namespace SupportAgent.App
{
    /// <summary>The window's header: the product name, a subtitle and the app icon; the flags sit on it.</summary>
    public sealed class WaveHeader : AnimatedControl
    {
        public string Subtitle { get; set; }
        public Icon AppIcon { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prepare(e.Graphics);
            g.Clear(UiTheme.Brand);
            // A lighter band and then the canvas curve across the bottom, so the header flows into the body.
            using (var light = new SolidBrush(Color.FromArgb(34, Color.White)))
            using (GraphicsPath band = Wave(Px(30f), Px(14f)))
                g.FillPath(light, band);
            using (var canvas = new SolidBrush(UiTheme.Canvas))
            using (GraphicsPath wave = Wave(Px(16f), -Px(8f)))
                g.FillPath(canvas, wave);

            float left = Px(28f);
            if (AppIcon != null)
            {
                var tile = new RectangleF(left, Px(24f), Px(52f), Px(52f));
                Box(g, tile, Px(14f), Color.FromArgb(56, Color.White), Color.Empty);
                g.DrawIcon(AppIcon, Rectangle.Round(RectangleF.Inflate(tile, -Px(8f), -Px(8f))));
                left = tile.Right + Px(14f);
            }
            // The text stops short of the flags, which the window places on the header's right.
            int right = Controls.Count > 0 ? Controls.Cast<Control>().Min(c => c.Left) - (int)Px(12f) : Width - (int)Px(28f);
            const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            using (var title = new Font("Segoe UI Semibold", UiFit.Pt(18f)))
            using (var sub = new Font("Segoe UI", UiFit.Pt(10f)))
            {
                TextRenderer.DrawText(g, Text, title, new Rectangle((int)left, (int)Px(24f), right - (int)left, (int)Px(36f)), Color.White, flags);
                TextRenderer.DrawText(g, Subtitle, sub, new Rectangle((int)left, (int)Px(62f), right - (int)left, (int)Px(22f)),
                                      Color.FromArgb(222, 233, 254), flags);
            }
        }

        /// <summary>The area under a gentle curve that starts depth above the bottom and swings by swing.</summary>
        private GraphicsPath Wave(float depth, float swing)
        {
            float w = Width, h = Height;
            var path = new GraphicsPath();
            path.AddBezier(0, h - depth, w * 0.3f, h - depth - swing, w * 0.7f, h - depth + swing, w, h - depth - swing / 2f);
            path.AddLine(w, h, 0, h);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>The thin footer line under the buttons.</summary>
    public sealed class FooterLine : AnimatedControl
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(UiTheme.Canvas);
            using (var pen = new Pen(UiTheme.Line))
                e.Graphics.DrawLine(pen, 0, 0, Width, 0);
        }
    }

    /// <summary>A drawn printer; while Working, a printed sheet feeds out of it.</summary>
    public sealed class PrinterArt : AnimatedControl
    {
        private bool _working;

        public bool Working
        {
            get { return _working; }
            set { _working = value; Phase = 0; Wake(); }
        }

        public override bool Moving { get { return _working; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prepare(e.Graphics);
            // The picture is drawn on a 300 x 260 grid, centred and scaled to the control (never past 1.5x).
            float s = Math.Min(Px(1.5f), Math.Min(Width / 300f, Height / 260f));
            g.TranslateTransform((Width - 300f * s) / 2f, (Height - 260f * s) / 2f);
            g.ScaleTransform(s, s);
            var edge = Color.FromArgb(203, 213, 225);
            using (var halo = new SolidBrush(UiTheme.BrandSoft)) g.FillEllipse(halo, 30, 4, 240, 240);
            using (var shadow = new SolidBrush(Color.FromArgb(26, UiTheme.Ink))) g.FillEllipse(shadow, 58, 224, 184, 14);
            // The sheet waiting at the back, then the body in front of it.
            Box(g, new RectangleF(94, 34, 112, 66), 3, Color.White, edge, 2);
            Box(g, new RectangleF(44, 84, 212, 110), 18, Color.White, edge, 2);
            Box(g, new RectangleF(84, 92, 132, 8), 4, Color.FromArgb(226, 232, 240), Color.Empty);
            using (var pen = new Pen(UiTheme.Line, 2)) g.DrawLine(pen, 46, 148, 254, 148);
            Box(g, new RectangleF(190, 106, 46, 22), 6, UiTheme.BrandSoft, Color.Empty);
            // The light blinks in the brand colour while working and stays green when idle.
            bool lit = !_working || (int)(Phase * 3) % 2 == 0;
            using (var led = new SolidBrush(_working ? Color.FromArgb(lit ? 255 : 70, UiTheme.Brand) : UiTheme.Ok))
                g.FillEllipse(led, 64, 110, 10, 10);
            Box(g, new RectangleF(80, 156, 140, 9), 4.5f, Color.FromArgb(51, 65, 85), Color.Empty);

            // The printed sheet: 48 long at rest; while working it grows over 2 s, holds, and starts again.
            double t = Phase % 2.6;
            float length = _working ? 8f + 64f * (float)Math.Sin(Math.Min(1.0, t / 2.0) * Math.PI / 2) : 48f;
            float top = 160f, bottom = top + length;
            Box(g, new RectangleF(90, top, 120, length), 2, Color.White, edge, 1.5f);
            // Printed lines keep their place from the sheet's leading edge, so they move out with it.
            using (var ink = new Pen(Color.FromArgb(148, 163, 184), 3) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var brand = new Pen(UiTheme.Brand, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                for (int i = 0; i < 7; i++)
                {
                    float y = bottom - 10 - 9 * i;
                    if (y < top + 6) break;
                    float w = i == 6 ? 40 : i % 3 == 0 ? 60 : 88 - 10 * (i % 2);
                    g.DrawLine(i == 6 ? brand : ink, 104, y, 104 + w, y);
                }
            }
        }
    }

    /// <summary>What the app does, in a few lines with check marks.</summary>
    public sealed class FeatureCard : AnimatedControl
    {
        private static readonly string[] Keys = { "feature.tim-may-in", "feature.cai-driver", "feature.giay-in", "feature.theo-doi" };

        public FeatureCard()
        {
            // The lines are read when painting, so a change of language only needs a repaint.
            L.Changed += Invalidate;
            Disposed += delegate { L.Changed -= Invalidate; };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prepare(e.Graphics);
            var card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Box(g, card, Px(12f), UiTheme.CardSurface, UiTheme.Line);
            float pad = Px(18f), chip = Px(22f), rowH = (Height - 2 * pad) / Keys.Length;
            int textLeft = (int)(pad + chip + Px(12f));
            var size = new Size(Width - textLeft - (int)pad, (int)rowH);
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            using (var font = new Font("Segoe UI", UiFit.Pt(10f)))
            using (var pen = new Pen(UiTheme.Ok, Px(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                for (int i = 0; i < Keys.Length; i++)
                {
                    float mid = pad + rowH * (i + 0.5f);
                    var dot = new RectangleF(pad, mid - chip / 2, chip, chip);
                    using (var soft = new SolidBrush(UiTheme.OkSoft)) g.FillEllipse(soft, dot);
                    g.DrawLines(pen, new[] { new PointF(dot.X + chip * 0.28f, mid), new PointF(dot.X + chip * 0.44f, mid + chip * 0.16f),
                                             new PointF(dot.X + chip * 0.72f, mid - chip * 0.16f) });
                    // The text block is centred on the check, on one line or two.
                    string text = L.T(Keys[i]);
                    int h = Math.Min(size.Height, TextRenderer.MeasureText(text, font, size, flags).Height);
                    TextRenderer.DrawText(g, text, font, new Rectangle(textLeft, (int)(mid - h / 2f), size.Width, h), UiTheme.Ink, flags);
                }
            }
        }
    }

    /// <summary>The panel the user watches during a scan or an install: a title, a detail line and a bar.</summary>
    public sealed class ActivityPanel : AnimatedControl
    {
        private string _title;
        private string _detail;
        private double? _progress;

        public string Title
        {
            get { return _title; }
            set { _title = value; Invalidate(); }
        }

        public string Detail
        {
            get { return _detail; }
            set { _detail = value; Invalidate(); }
        }

        /// <summary>0..1, or null for a bar that only shows that work goes on.</summary>
        public double? Progress
        {
            get { return _progress; }
            set { _progress = value; Wake(); }
        }

        public override bool Moving { get { return Visible && _progress == null; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prepare(e.Graphics);
            Box(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Px(12f), UiTheme.CardSurface, UiTheme.Line);
            float pad = Px(20f), r = Px(17f);
            // The ring at the left turns while the length of the work is unknown and fills with the progress otherwise.
            var ring = new RectangleF(pad, Height / 2f - r, 2 * r, 2 * r);
            using (var track = new Pen(UiTheme.BrandSoft, Px(4f)))
            using (var arc = new Pen(UiTheme.Brand, Px(4f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawEllipse(track, ring);
                if (_progress == null) g.DrawArc(arc, ring, (float)(Phase * 360 % 360), 100f);
                else if (_progress > 0) g.DrawArc(arc, ring, -90f, (float)(Math.Min(1, _progress.Value) * 360));
            }

            int left = (int)(ring.Right + Px(16f)), right = Width - (int)pad;
            var bar = new RectangleF(left, Height - Px(26f), right - left, Px(6f));
            using (var titleFont = new Font("Segoe UI Semibold", UiFit.Pt(11f)))
            using (var detailFont = new Font("Segoe UI", UiFit.Pt(9.5f)))
            {
                TextRenderer.DrawText(g, _title, titleFont, new Rectangle(left, (int)Px(16f), right - left, (int)Px(24f)),
                                      UiTheme.Ink, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _detail, detailFont, new Rectangle(left, (int)Px(42f), right - left, (int)(bar.Top - Px(46f))),
                                      UiTheme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }

            Box(g, bar, bar.Height / 2, UiTheme.BrandSoft, Color.Empty);
            RectangleF fill = bar;
            if (_progress == null)
            {
                // A third of the bar slides across and out at the right, then comes in again from the left.
                double t = Phase * 0.7 % 1.3 - 0.3;
                fill = RectangleF.Intersect(bar, new RectangleF(bar.X + (float)t * bar.Width, bar.Y, bar.Width * 0.3f, bar.Height));
            }
            else fill.Width = (float)(bar.Width * Math.Max(0, Math.Min(1, _progress.Value)));
            if (fill.Width > 1) Box(g, fill, fill.Height / 2, UiTheme.Brand, Color.Empty);
        }
    }
}
