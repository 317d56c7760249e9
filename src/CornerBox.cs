/*
 * Shows a borderless, top-most window that does not take focus, in the lower-right corner of the
 * primary screen's working area, with a coloured side stripe, a title with a close glyph, a
 * wrapped message and an optional row of buttons. Its size is computed up front from the measured
 * message, so the box grows with the text. A button click, the close glyph and the optional
 * countdown all go through Answer, which reports to the caller's callback once: the button's
 * index, or -1 for close or timeout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SupportAgent.App;

namespace DriverSetup.App
{
    /// <summary>A compact, non‑activating notification at the desktop’s bottom‑right corner whose
    /// buttons appear only when an answer is needed.</summary>
    internal sealed class CornerBox : Form
    {
        /// <summary>
        /// Receives the index into the constructor's button list, so 0 is the first, brand-coloured
        /// button. Because the row flows right to left, that button sits rightmost.
        /// </summary>
        private readonly Action<int> _onChoice;  // -1 = timed out / dismissed
        /// <summary>
        /// Set by the first Answer so that a late timer tick or a second click cannot report again.
        /// </summary>
        private bool _answered;
        private readonly Timer _timer = new Timer();

        public CornerBox(string title, string message, IReadOnlyList<string> buttons, int seconds,
                         Action<int> onChoice, bool ok = false)
        {
            _onChoice = onChoice;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // The form's Line-coloured background shows through the 1-pixel padding as a thin
            // frame around the filled inner panel.
            BackColor = UiTheme.Line;
            Padding = new Padding(1);
            float scale = UiFit.Dpi / 96f;
            // Px scales 96-dpi pixel sizes, so at 144 dpi Px(380) = 570.
            int Px(int px) => (int)Math.Round(px * scale);
            Width = Px(380);

            var inner = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.CardSurface, Padding = new Padding(Px(16), Px(12), Px(12), Px(12)) };
            var stripe = new Panel { Dock = DockStyle.Left, Width = Px(4), BackColor = ok ? UiTheme.Ok : UiTheme.Brand };

            var header = new Panel { Dock = DockStyle.Top, Height = Px(26) };
            var close = new Label { Text = "×", Dock = DockStyle.Right, Width = Px(24), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12f), ForeColor = UiTheme.Muted, Cursor = Cursors.Hand };
            close.Click += (_, __) => Answer(-1);
            var titleLabel = new Label { Text = title, Dock = DockStyle.Fill, Font = UiTheme.Strong, ForeColor = UiTheme.Ink, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(titleLabel); header.Controls.Add(close);

            var body = new Label { Text = message, Dock = DockStyle.Top, Font = UiTheme.Body, ForeColor = UiTheme.Ink, AutoSize = false };
            // The wrap width for measuring is the form width minus the inner padding, the stripe
            // and the two frame pixels: at 96 dpi that is 380 - 28 - 4 - 2 = 346.
            int contentWidth = Width - inner.Padding.Horizontal - stripe.Width - 2;
            var measured = TextRenderer.MeasureText(message, UiTheme.Body, new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak);
            body.Height = measured.Height + Px(6);

            // With no buttons the row has zero height, so a plain notice adds no empty band.
            var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = buttons.Count > 0 ? Px(40) : 0, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, Px(6), 0, 0), WrapContents = false };
            for (int i = 0; i < buttons.Count; i++)
            {
                // The lambda captures this per-iteration copy; capturing i itself would make every
                // button report buttons.Count.
                int index = i;
                var b = new Button { Text = buttons[i], AutoSize = true, Height = Px(30), FlatStyle = FlatStyle.Flat, Font = UiTheme.Body, Margin = new Padding(Px(8), 0, 0, 0), Padding = new Padding(Px(8), 0, Px(8), 0), Cursor = Cursors.Hand };
                if (i == 0) { b.BackColor = UiTheme.Brand; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; }
                else { b.BackColor = UiTheme.CardSurface; b.ForeColor = UiTheme.Ink; b.FlatAppearance.BorderColor = UiTheme.Line; }
                b.Click += (_, __) => Answer(index);
                buttonRow.Controls.Add(b);
            }

            // Docked controls added later are laid out first. So buttonRow takes the bottom,
            // header takes the top and body stacks under header, and the stripe claims the left
            // edge before inner fills the rest.
            inner.Controls.Add(body); inner.Controls.Add(header); inner.Controls.Add(buttonRow);
            Controls.Add(inner); Controls.Add(stripe);
            // The height is the sum of the parts plus 2 for the frame, matching the widths used in
            // measuring.
            Height = inner.Padding.Vertical + header.Height + body.Height + buttonRow.Height + 2;

            var wa = Screen.PrimaryScreen.WorkingArea;
            // Working-area coordinates keep the box clear of the taskbar, with a 16-pixel (scaled)
            // margin.
            Location = new Point(wa.Right - Width - Px(16), wa.Bottom - Height - Px(16));

            // Zero or negative seconds means no timeout: the box waits for a click.
            if (seconds > 0)
            {
                _timer.Interval = seconds * 1000;
                _timer.Tick += (_, __) => Answer(-1);
                _timer.Start();
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/ | 0x00000008 /*WS_EX_TOPMOST*/;
                return cp;
            }
        }

        private void Answer(int index)
        {
            if (_answered) return;
            _answered = true;
            _timer.Stop();
            Close();
            // The callback runs after Close, so any follow-up it shows does not sit behind this
            // box.
            _onChoice(index);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in a components container, so it is disposed here explicitly.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
