using System.Drawing;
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
            var g = Prepare(e.Graphics);
            g.Clear(UiTheme.Brand);
            TextRenderer.DrawText(g, Text, new Font("Segoe UI Semibold", UiFit.Pt(18)), new Point((int)Px(28), (int)Px(30)), Color.White);
            TextRenderer.DrawText(g, Subtitle, Font, new Point((int)Px(30), (int)Px(74)), Color.White);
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

    /// <summary>A drawn printer; it animates while Working.</summary>
    public sealed class PrinterArt : AnimatedControl
    {
        public bool Working { get; set; }

        public override bool Moving { get { return Working; } }
    }

    /// <summary>What the app does, in a few lines.</summary>
    public sealed class FeatureCard : AnimatedControl
    {
    }

    /// <summary>The panel the user watches during a scan or an install: a title, a detail line and a bar.</summary>
    public sealed class ActivityPanel : AnimatedControl
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>0..1, or null for a bar that only shows that work goes on.</summary>
        public double? Progress { get; set; }
    }
}
