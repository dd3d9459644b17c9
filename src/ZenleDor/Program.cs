/*
 * Entry point with three modes. --self-test runs EngineTests to completion and exits.
 * --render-preview or --render-download-preview followed by a path snapshots the form, repaints
 * each child control through its own Region, checks the sidebar clipping, makes the window corners
 * transparent and saves the image. Any other arguments start the launcher's message loop.
 */
namespace ZenleDor;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Anything after --self-test is ignored.
        if (args.Length > 0 && args[0] == "--self-test")
        {
            // Blocks until the test finishes; a failed check surfaces here as its original
            // exception.
            EngineTests.Run().GetAwaiter().GetResult();
            return;
        }
        using var form = new LauncherForm();
        // Exactly two arguments are needed, and the second is the output path.
        if (args.Length == 2 && (args[0] is "--render-preview" or "--render-download-preview"))
        {
            form.PreparePreview(args[0] == "--render-download-preview");
            form.CreateControl();
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
            using var graphics = Graphics.FromImage(bitmap);
            foreach (Control control in form.Controls)
            {
                control.CreateControl();
                if (control is SidebarButton button)
                {
                    // Confirm native clipping drops source corners and keeps the tab center.
                    if (button.Region is null || button.Region.IsVisible(0, 0) ||
                        button.Region.IsVisible(button.Width - 1, 0) || button.Region.IsVisible(0, button.Height - 1) ||
                        button.Region.IsVisible(button.Width - 1, button.Height - 1) ||
                        !button.Region.IsVisible(button.Width / 2, button.Height / 2))
                        throw new InvalidOperationException("Navigation button corner clipping failed.");
                }
                using var paintedControl = new Bitmap(control.Width, control.Height);
                control.DrawToBitmap(paintedControl, new Rectangle(Point.Empty, control.Size));
                // The side border is half the width difference, and the top offset is the height
                // difference minus the bottom border. Width 816 over a client width of 800 gives
                // 8; Height 639 over a client height of 600 gives 39 - 8 = 31.
                var paintOffset = new Point((form.Width - form.ClientSize.Width) / 2,
                    form.Height - form.ClientSize.Height - (form.Width - form.ClientSize.Width) / 2);
                var saved = graphics.Save();
                if (control.Region is not null)
                {
                    using var controlClip = control.Region.Clone();
                    controlClip.Translate(control.Left + paintOffset.X, control.Top + paintOffset.Y);
                    // Intersecting with the control's region, shifted to its place in the window,
                    // leaves the clipped corners of rounded controls showing the form snapshot
                    // beneath.
                    graphics.SetClip(controlClip, System.Drawing.Drawing2D.CombineMode.Intersect);
                }
                graphics.DrawImageUnscaled(paintedControl,
                    control.Left + paintOffset.X, control.Top + paintOffset.Y);
                graphics.Restore(saved);
            }
            // The whole window minus the radius-12 outline leaves only the four corner pieces.
            using var roundedWindow = new Region(new Rectangle(Point.Empty, form.Size));
            using var roundedOutline = LauncherForm.RoundedOutline(new Rectangle(Point.Empty, form.Size), 12);
            roundedWindow.Exclude(roundedOutline);
            // SourceCopy writes alpha 0 into the corners; normal blending with a transparent brush
            // would leave the pixels unchanged.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            using var transparent = new SolidBrush(Color.Transparent);
            graphics.FillRegion(transparent, roundedWindow);
            bitmap.Save(args[1]);
            return;
        }
        System.Windows.Forms.Application.Run(form);
    }
}
