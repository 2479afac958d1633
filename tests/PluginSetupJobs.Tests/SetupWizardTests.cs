using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObteVio.Demo.V3.Panel;
using ObteVio.ScriptHostPlugin;
using Xunit;

namespace ObteVio.Tests
{
    public partial class PluginSetupJobsTests
    {
        private static Bitmap Paint(Control c)
        {
            var bmp = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(bmp, new System.Drawing.Rectangle(Point.Empty, bmp.Size));
            return bmp;
        }

        // The first-run wizard (and the demo panel's bar, the tools palette): sizes in device units under Mono.
        [Fact]
        public void Wizard_dots_bar_and_tools_palette_are_laid_out_at_96_dpi_sizes()
        {
            using (var wizard = new SetupWizardForm())
            using (var bar = new SegmentedProgressBar { Width = 400, Label = "Placing panels", TotalSegments = 3, CompletedSegments = 1 })
            using (var tools = new StudioToolsPaletteControl { Dock = DockStyle.None, Size = new Size(100, 200) })
            {
                wizard.CreateControl();
                // The step dots: a 10-pixel active dot at 0, 8-pixel ones at 22 + 1 and 44 + 1.
                var dots = wizard.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Single(c => c.Width == 66);
                using (var bmp = Paint(dots))
                {
                    Assert.Equal(Color.FromArgb(0, 120, 215).ToArgb(), bmp.GetPixel(5, 5).ToArgb());
                    Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), bmp.GetPixel(27, 5).ToArgb());
                    Assert.NotEqual(Color.FromArgb(200, 200, 200).ToArgb(), bmp.GetPixel(32, 5).ToArgb());
                }
                // The welcome icon's rounded box.
                var icon = wizard.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Single(c => c.Size == new Size(250, 80));
                using (var bmp = Paint(icon)) Assert.Equal(Color.FromArgb(0, 120, 215).ToArgb(), bmp.GetPixel(8, 40).ToArgb());
                // The bar keeps 120 units for its label and 8 at its left: its grey track runs to 400 - 120 - 8.
                var track = Color.FromArgb(230, 230, 230).ToArgb();
                using (var bmp = Paint(bar)) Assert.Equal((track, false), (bmp.GetPixel(268, 15).ToArgb(), bmp.GetPixel(276, 15).ToArgb() == track));
                // The palette's labels wrap at no less than 120 units.
                tools.CreateControl();
                Assert.Equal(120, tools.LblTitle.MaximumSize.Width);
            }
        }
    }
}
