using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DriverSetup.App
{
    /// <summary>The tray's menu: a title, the summary and printer lines, then the commands.</summary>
    internal sealed class TrayMenu
    {
        public enum Glyph
        {
            Open,
            Check,
            Pause,
            Moon,
            Power
        }

        public TrayMenu(string title)
        {
            Strip.Items.Add(new ToolStripMenuItem(title) { Font = new Font("Segoe UI Semibold", 10f) });
        }

        public static Color UnknownDot { get; } = Color.FromArgb(167, 139, 250);

        public ContextMenuStrip Strip { get; } = new ContextMenuStrip();

        public ToolStripMenuItem Add(string text, Glyph glyph, Action onClick, bool danger = false)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += delegate { onClick(); };
            Strip.Items.Add(item);
            return item;
        }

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

        public void SetSummary(IEnumerable<(Color Dot, string Text)> lines) => throw new NotImplementedException("ui");

        public void SetPrinters(List<(string Name, string State, Color Dot)> printers, Action onClick) => throw new NotImplementedException("ui");
    }
}
