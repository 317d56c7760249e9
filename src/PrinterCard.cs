/*
 * Draws one printer's status as a card. The title row holds a tinted tile with a line-drawn glyph
 * chosen by Kind, a title and subtitle, a pill-shaped tone chip, an optional action button and,
 * for clickable cards, a chevron. An optional paper-loading band with a picture and instructions
 * sits below. OnLayout and OnPaint derive positions from the same values (RowHeight, the Px(14)
 * pad, ChevronRoom and the button's Left), so the chip and text stop short of the button and
 * chevron. Both the action button and the title-row opener block re-entry while their task runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SupportAgent.App;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>One printer’s remedy as a card — not a spec row.</summary>
    internal sealed class PrinterCard : AnimatedControl
    {
        public CardKind Kind { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public string Chip { get; }
        public CardTone Tone { get; }
        /// <summary>
        /// Busy is also the only tone whose chip text is rebuilt from Phase on each paint.
        /// </summary>
        public override bool Moving { get { return Tone == CardTone.Busy; } }

        private readonly RoundButton _action;
        private readonly PaperGuideArt _guide;
        private readonly Label _guideText;
        /// <summary>
        /// Stays empty unless a guide is requested; OnPaint draws it only when _guide exists.
        /// </summary>
        public string GuideTitle { get; } = string.Empty;

        public PrinterCard(
            CardKind kind, string title, string subtitle, string chip, CardTone tone,
            string actionText = null, Func<System.Threading.Tasks.Task> action = null,
            PaperLoadKind guideKind = PaperLoadKind.None, string guideTitle = null, string guideText = null,
            Func<System.Threading.Tasks.Task> open = null)
        {
            // A null opener means no hand cursor, no hover highlight, no chevron room and ignored
            // clicks.
            _open = open;
            if (open != null) Cursor = Cursors.Hand;
            Kind = kind; Title = title; Subtitle = subtitle; Chip = chip; Tone = tone;
            BackColor = Color.Transparent;
            // The button exists only when both its text and its action are given; layout and chip
            // placement check _action for null.
            if (actionText != null && action != null)
            {
                _action = UiTheme.NewGhost(actionText);
                _action.Font = new Font("Segoe UI Semibold", UiFit.Pt(9.5f));
                _action.Click += async (_, __) =>
                {
                    // Disabling the button while the task runs blocks double clicks. The finally
                    // re-enables it unless the card was disposed during the await.
                    if (!_action.Enabled) return;
                    _action.Enabled = false;
                    try { await action(); }
                    finally { if (!_action.IsDisposed) _action.Enabled = true; }
                };
                Controls.Add(_action);
            }
            // Creating the guide controls is what makes GuideHeight nonzero and enlarges
            // PreferredHeight.
            if (guideKind != PaperLoadKind.None)
            {
                GuideTitle = guideTitle ?? string.Empty;
                _guide = new PaperGuideArt(guideKind) { BackColor = Color.White };
                _guideText = new Label
                {
                    Text = guideText ?? string.Empty, ForeColor = UiTheme.Muted,
                    BackColor = Color.White, AutoSize = false,
                };
                Controls.Add(_guide);
                Controls.Add(_guideText);
            }
        }

        /// <summary>The main load picture for a printer.</summary>
        public PaperGuideArt Guide { get { return _guide; } }

        /// <summary>Runs when the card’s title row is clicked; null for a card that opens nothing.</summary>
        private readonly Func<System.Threading.Tasks.Task> _open;
        private bool _opening;
        private bool _hover;

        /// <summary>A left-button release inside the title row runs the opener once, guarded against re-entry.</summary>
        protected override async void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release within the title row counts, and only when no earlier
            // open is still awaiting.
            if (_open == null || _opening || e.Button != MouseButtons.Left || e.Y > RowHeight) return;
            _opening = true;
            try { await _open(); }
            finally { _opening = false; }
        }

        /// <summary>
        /// Hover is tracked only for openers; it turns the border and chevron brand-coloured.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = _open != null; Invalidate(); }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        /// <summary>Room kept clear at the right for the chevron — only openers have one.</summary>
        private float ChevronRoom { get { return _open == null ? 0f : Px(26f); } }

        private int RowHeight { get { return (int)Px(68f); } }
        /// <summary>The full guide strip below the title row: picture + instruction, in one band.</summary>
        private int GuideHeight { get { return _guide != null ? (int)Px(176f) : 0; } }

        /// <summary>
        /// The extra Px(10) matches the gap OnPaint leaves below the card's outline.
        /// </summary>
        public int PreferredHeight { get { return RowHeight + GuideHeight + (int)Px(10f); } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int pad = (int)Px(14f);
            if (_action != null)
            {
                int bw = (int)Px(150f), bh = (int)Px(36f);
                // The button is right-aligned before any chevron room and centred vertically in
                // the row.
                _action.Bounds = new Rectangle(Width - pad - (int)ChevronRoom - bw, (RowHeight - bh) / 2, bw, bh);
            }
            if (_guide != null && _guideText != null)
            {
                int top = RowHeight;
                // The picture fills the guide band less Px(8). The text column starts Px(34) down,
                // just under the guide title that OnPaint draws from Px(8) to Px(32), and keeps at
                // least 10 pixels of width.
                _guide.Bounds = new Rectangle(pad, top, (int)Px(230f), GuideHeight - (int)Px(8f));
                int left = _guide.Right + (int)Px(10f);
                _guideText.Bounds = new Rectangle(left, top + (int)Px(34f),
                    Math.Max(10, Width - left - pad), GuideHeight - (int)Px(46f));
            }
        }

        /// <summary>
        /// Returns the soft tint for the tile and chip backgrounds and the ink for the glyph and
        /// chip text. Busy and Accent share the brand pair, and any other tone falls back to a
        /// fixed light slate with Muted ink.
        /// </summary>
        private static (Color soft, Color ink) Colors(CardTone tone)
        {
            switch (tone)
            {
                case CardTone.Ok: return (UiTheme.OkSoft, UiTheme.Ok);
                case CardTone.Busy: case CardTone.Accent: return (UiTheme.BrandSoft, UiTheme.Brand);
                case CardTone.Warn: return (UiTheme.WarnSoft, UiTheme.Warn);
                case CardTone.Error: return (UiTheme.ErrorSoft, UiTheme.Error);
                default: return (Color.FromArgb(241, 245, 249), UiTheme.Muted);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prepare(e.Graphics);
            // The half-pixel inset keeps the 1-pixel outline crisp, and the bottom Px(10) is left
            // empty as spacing between stacked cards.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - Px(10f) - 1f);
            float radius = Px(10f);
            using (GraphicsPath path = Rounded(r, radius))
            {
                using (var fill = new SolidBrush(Color.White))
                using (var pen = new Pen(_hover ? UiTheme.Brand
                    : Tone == CardTone.Warn ? UiTheme.WarnLine : Tone == CardTone.Error ? UiTheme.ErrorLine : UiTheme.Line,
                    Math.Max(1f, Px(_hover ? 1.5f : 1f))))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
            }

            var (soft, ink) = Colors(Tone);
            float pad = Px(14f);
            float tile = Px(40f);
            // The tile is centred vertically in the title row at the same pad as the outline.
            var tileRect = new RectangleF(pad, (RowHeight - tile) / 2f, tile, tile);
            using (GraphicsPath p = Rounded(tileRect, Px(9f)))
            using (var brush = new SolidBrush(soft))
                g.FillPath(brush, p);
            DrawKind(g, tileRect, ink);

            float textLeft = tileRect.Right + Px(12f);
            float textRight;

            // Tone chip on the card’s right, left of the action button or of the opener’s chevron.
            using (var chipFont = new Font("Segoe UI Semibold", UiFit.Pt(8.5f)))
            {
                SizeF cs = g.MeasureString(Chip, chipFont);
                // The chip's right edge sits Px(10) left of the action button when there is one,
                // or else at the chevron's reserved room.
                float right = _action != null ? _action.Left - Px(10f)
                    : Width - pad - ChevronRoom;
                if (_open != null)
                {
                    var pen = new Pen(_hover ? UiTheme.Brand : UiTheme.Idle, Math.Max(1.5f, Px(2f)))
                    { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    using (pen)
                    {
                        // The chevron is a three-point stroke centred in the title row, inside the
                        // room kept by ChevronRoom.
                        float cx = Width - pad - Px(8f), cy = RowHeight / 2f;
                        g.DrawLines(pen, new[] {
                            new PointF(cx - Px(4f), cy - Px(7f)), new PointF(cx + Px(3f), cy), new PointF(cx - Px(4f), cy + Px(7f)) });
                    }
                }
                // The chip is padded around its measured text, and its corner radius of half its
                // height gives round ends.
                float cw = cs.Width + Px(18f), ch = cs.Height + Px(6f);
                var chipRect = new RectangleF(right - cw, (RowHeight - ch) / 2f, cw, ch);
                // The title and subtitle stop Px(10) before the chip.
                textRight = chipRect.X - Px(10f);
                using (GraphicsPath p = Rounded(chipRect, ch / 2f))
                using (var bg = new SolidBrush(soft))
                using (var fg = new SolidBrush(ink))
                {
                    g.FillPath(bg, p);
                    string shown = Chip;
                    if (Tone == CardTone.Busy) // a living spinner instead of a frozen word
                    {
                        // The chip cycles through 0 to 3 dots: Phase 1.0 gives 2 dots, and Phase
                        // 1.6 gives 4 % 4 = 0. Any trailing ellipsis or dots in Chip are trimmed
                        // first, so the count is not doubled.
                        int dots = (int)(Phase * 2.5) % 4;
                        shown = Chip.TrimEnd('…', '.') + new string('.', dots);
                    }
                    g.DrawString(shown, chipFont, fg, chipRect.X + Px(9f), chipRect.Y + Px(3f));
                }
            }

            // Title / subtitle block, up to the chip.
            float textWidth = Math.Max(Px(40f), textRight - textLeft);
            // The title sits just above the row's middle and the subtitle just below. Each is cut
            // to one line with an ellipsis inside the width computed above, which has a floor of
            // Px(40) so a wide chip cannot make it negative.
            using (var titleFont = new Font("Segoe UI Semibold", UiFit.Pt(10.5f)))
            using (var subFont = new Font("Segoe UI", UiFit.Pt(9f)))
            using (var dark = new SolidBrush(UiTheme.Ink))
            using (var muted = new SolidBrush(UiTheme.Muted))
            using (var trim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.DrawString(Title, titleFont, dark, new RectangleF(textLeft, RowHeight / 2f - Px(20f), textWidth, Px(22f)), trim);
                g.DrawString(Subtitle, subFont, muted, new RectangleF(textLeft, RowHeight / 2f + Px(2f), textWidth, Px(20f)), trim);
            }

            // The load guidance: picture left, instruction right.
            if (_guide != null)
            {
                // A hairline under the row so the picture reads as its own band.
                using (var sep = new Pen(UiTheme.Line, Math.Max(1f, Px(1f))))
                    g.DrawLine(sep, pad, RowHeight - Px(2f), Width - pad, RowHeight - Px(2f));
                // The guide title shares the left edge of the instruction label so the two read as
                // one column.
                using (var hint = new Font("Segoe UI Semibold", UiFit.Pt(10f)))
                using (var brush = new SolidBrush(UiTheme.Warn))
                {
                    // Title above the text column — between the picture and the instruction.
                    float left = _guide.Right + Px(10f);
                    g.DrawString(GuideTitle, hint, brush, new RectangleF(left, RowHeight + Px(8f), Width - left - pad, Px(24f)));
                }
            }
        }

        /// <summary>A drawn glyph for each card kind (no asset dependencies).</summary>
        private void DrawKind(Graphics g, RectangleF r, Color ink)
        {
            // The glyphs are drawn on a 40-unit grid scaled to the tile. A 60-pixel tile gives s =
            // 1.5, so X(8) = r.X + 12.
            float s = r.Width / 40f;
            Func<float, float> X = v => r.X + v * s, Y = v => r.Y + v * s;
            var pen = new Pen(ink, Math.Max(1.2f, 1.8f * s)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            using (pen)
            using (var brush = new SolidBrush(ink))
            {
                switch (Kind)
                {
                    case CardKind.Cable: // plug + tail
                        g.DrawBezier(pen, X(8f), Y(28f), X(16f), Y(28f), X(16f), Y(12f), X(24f), Y(12f));
                        g.DrawRectangle(pen, X(24f), Y(8f), 8f * s, 8f * s);
                        g.DrawRectangle(pen, X(4f), Y(24f), 6f * s, 8f * s);
                        break;
                    case CardKind.Installer: // download into tray
                        g.DrawRectangle(pen, X(10f), Y(8f), 20f * s, 24f * s);
                        g.DrawLine(pen, X(20f), Y(13f), X(20f), Y(24f));
                        g.DrawLine(pen, X(15f), Y(20f), X(20f), Y(25f));
                        g.DrawLine(pen, X(25f), Y(20f), X(20f), Y(25f));
                        break;
                    default: // printer
                        g.DrawRectangle(pen, X(7f), Y(15f), 26f * s, 12f * s);
                        g.DrawLine(pen, X(12f), Y(15f), X(12f), Y(10f));
                        g.DrawLine(pen, X(12f), Y(10f), X(28f), Y(10f));
                        g.DrawLine(pen, X(28f), Y(10f), X(28f), Y(15f));
                        // The printer body is shared; the output below it differs: a torn strip
                        // for Receipt, two filled labels for Label, and a plain sheet otherwise.
                        if (Kind == CardKind.Receipt) // torn strip
                            g.DrawLines(pen, new[] { new PointF(X(14f), Y(27f)), new PointF(X(14f), Y(34f)), new PointF(X(17f), Y(32f)),
                                new PointF(X(20f), Y(34f)), new PointF(X(23f), Y(32f)), new PointF(X(26f), Y(34f)), new PointF(X(26f), Y(27f)) });
                        else if (Kind == CardKind.Label) // two label squares leaving the back
                        {
                            g.FillRectangle(brush, X(13f), Y(29f), 6f * s, 4f * s);
                            g.FillRectangle(brush, X(21f), Y(29f), 6f * s, 4f * s);
                        }
                        else
                            g.DrawRectangle(pen, X(12f), Y(27f), 16f * s, 7f * s);
                        // Every kind that falls to the printer branch gets the power dot, whatever
                        // its output shape.
                        g.FillEllipse(brush, X(28f), Y(19f), 2.5f * s, 2.5f * s); // power dot
                        break;
                }
            }
        }

        private static GraphicsPath Rounded(RectangleF r, float radius)
        {
            // The arc diameter is capped by the shorter side, so small rectangles still close. A
            // chip given radius ch/2 gets d = ch, which makes fully round ends.
            float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            var path = new GraphicsPath();
            // The arcs run clockwise from the top-left corner, and CloseFigure draws the last
            // straight edge back to the start.
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
