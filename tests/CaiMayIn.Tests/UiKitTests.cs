/*
 * Exercises three UI pieces: the Animator's timer stopping once no added control is working and
 * starting again when one is, the TrayMenu replacing its summary and printer lines under the title
 * on each refresh, and the OrientationPicker highlighting the current orientation even when the
 * driver lists it with a prefix.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DriverSetup.App;
using SupportAgent.App;
using Xunit;

namespace CaiMayIn.Tests
{
    public class UiKitTests
    {
        [Fact]
        public void AnimatorStopsWhenNothingMovesAndStartsAgainWhenAControlDoes()
        {
            var animator = new Animator();
            var art = animator.Add(new PrinterArt());
            // A Step with only an idle art added shows the animator that nothing moves, so Running
            // drops to false.
            animator.Step();
            Assert.False(animator.Running);

            // Setting Working alone restarts the timer; the Step after it advances Phase past
            // zero.
            art.Working = true;
            Assert.True(animator.Running);
            animator.Step();
            Assert.True(art.Phase > 0);

            // A control gone with its form no longer keeps the timer going.
            art.Dispose();
            animator.Step();
            Assert.False(animator.Running);
        }

        [Fact]
        public void TrayLinesReplaceTheOnesBeforeUnderTheTitle()
        {
            var menu = new TrayMenu("title");
            menu.Add("open", TrayMenu.Glyph.Open, delegate { });
            menu.SetSummary(new List<(Color Dot, string Text)> { (Color.Green, "a"), (Color.Red, "b") });
            menu.SetPrinters(new List<(string Name, string State, Color Dot)> { ("p1", "ok", Color.Green) }, delegate { });
            menu.SetSummary(new List<(Color Dot, string Text)> { (Color.Gray, "c") });
            menu.SetPrinters(new List<(string Name, string State, Color Dot)> { ("p2", "ok", Color.Green) }, delegate { });

            var texts = menu.Strip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            // Only the latest summary and printer lines remain, so "a", "b" and "p1" are gone; the
            // empty entry sits between those lines and the "open" action.
            Assert.Equal(new[] { "title", "c", "p2", "", "open" }, texts);
        }

        [Fact]
        public void OrientationPickerMarksTheCurrentOrientationInTheDriverSpelling()
        {
            // The current value "Portrait" must match the listed "psk:Portrait", so the left edge
            // (x 4) is filled with BrandSoft while the right edge (x 196) keeps the Canvas colour.
            var picker = new OrientationPicker(new[] { "psk:Portrait", "psk:Landscape" }, "Portrait", 60) { Width = 200 };
            using (var shot = new Bitmap(200, 60))
            {
                picker.DrawToBitmap(shot, new Rectangle(0, 0, 200, 60));
                Assert.Equal(UiTheme.BrandSoft.ToArgb(), shot.GetPixel(4, 4).ToArgb());
                Assert.Equal(UiTheme.Canvas.ToArgb(), shot.GetPixel(196, 4).ToArgb());
            }
        }
    }
}
