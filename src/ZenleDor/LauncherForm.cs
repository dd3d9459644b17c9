/*
 * Builds and runs a borderless launcher window that checks for and installs client updates through
 * UpdateEngine, then starts the game client. The constructor lays out the controls, and the Shown
 * event starts CheckUpdate. CheckUpdate shares the busy, verified and closing flags with the play
 * button and FormClosing handlers. A close request during an update cancels the shared token
 * instead of closing at once; CheckUpdate's finally block then closes the form. The window's
 * rounded shape, title strip and background band are all drawn or set in the overrides at the
 * bottom.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Drawing;

namespace ZenleDor;

internal sealed class LauncherForm : Form
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Finds the single manifest resource whose name ends with "." + name. Single throws if there
    /// is no match or more than one. The decoded image is copied into a new Bitmap because GDI+
    /// images loaded from a stream need that stream kept open, and here the stream is disposed on
    /// return.
    /// </summary>
    private static Image Asset(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var source = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + name)))!;
        using var image = Image.FromStream(source);
        return new Bitmap(image);
    }

    private readonly Image background = Asset("background.png");
    private readonly Image logo = Asset("logo.png");
    private readonly Image emblem = Asset("emblem.png");
    /// <summary>
    /// Holds the generated link icons so Dispose can release them, since the buttons do not own
    /// them.
    /// </summary>
    private readonly List<Image> linkImages = [];
    private readonly Label status = new() { ForeColor = Color.White, BackColor = Color.Transparent, Text = "0%", AutoSize = false };
    private readonly Label percent = new() { ForeColor = Color.White, BackColor = Color.Transparent, Text = "0%", TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label version = new() { ForeColor = Color.FromArgb(183, 180, 205), BackColor = Color.Transparent, Text = "GLOBAL CUSTOM BAIAK", AutoSize = false };
    /// <summary>
    /// Stays disabled until the first CheckUpdate finishes; its finally block enables it whatever
    /// the outcome.
    /// </summary>
    private readonly Button play = new OrnatePlayButton { Text = "ABRIR JOGO", Enabled = false };
    private readonly SmoothProgressBar progress = new() { Minimum = 0, Maximum = 100 };
    /// <summary>
    /// Shared by every CheckUpdate run and cancelled only from FormClosing, so after one close
    /// request it stays cancelled for good.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string root = AppContext.BaseDirectory;
    /// <summary>
    /// True while CheckUpdate runs. It blocks a second run and makes FormClosing defer the close.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only after a successful update; the play button starts the client only when this is
    /// true.
    /// </summary>
    private bool verified;
    /// <summary>
    /// Set when the user asked to close mid-update. It suppresses progress label updates and makes
    /// CheckUpdate close the form when it ends.
    /// </summary>
    private bool closing;
    private bool nativeRoundedCorners;

    public LauncherForm()
    {
        Text = "TorreRa Launcher";
        ClientSize = new(980, 540);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(10, 13, 25);
        Font = new("Segoe UI", 10F);
        var path = Path.Combine(root, "TorreRa.ico");
        if (File.Exists(path)) Icon = new(path);
        var links = new[]
        {
            ("DISCORD", "https://discord.gg/examplecode", "discord.png"),
            ("WEBSITE", "https://game.example/", "globe"),
            ("WIKI", "https://game.example/wiki/", "book"),
            ("BUY POINTS", "https://game.example/?points", "roulette.bmp")
        };
        // Centres the row of link buttons: four 92-pixel buttons with 12-pixel gaps span 4*92+3*12
        // = 404 pixels, so the first starts at (980-404)/2 = 288 and each next one is 104 pixels
        // further right.
        var linksLeft = (ClientSize.Width - (links.Length * 92 + (links.Length - 1) * 12)) / 2;
        for (var index = 0; index < links.Length; index++)
        {
            var (label, url, icon) = links[index];
            var button = new SidebarButton { Text = label, Location = new(linksLeft + index * 104, 42), Size = new(92, 54) };
            Style(button, Color.FromArgb(18, 27, 49));
            // "globe" and "book" are drawn in code; the other two names are embedded resources
            // loaded by LinkIcon.
            var image = LinkIcon(icon);
            linkImages.Add(image);
            button.Image = image;
            button.Font = new("Segoe UI", 8.5F, FontStyle.Bold);
            button.AccessibleName = label;
            button.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Controls.Add(button);
        }
        {
            // Minimize and close buttons are placed at the right end of the 30-pixel top strip.
            // The close button goes through Close, so the FormClosing guard still applies.
            var controls = new[] { ("−", 898, (Action)(() => WindowState = FormWindowState.Minimized)), ("×", 937, (Action)(() => Close())) };
            foreach (var (label, left, action) in controls)
            {
                var button = new Button { Text = label, Location = new(left, 3), Size = new(34, 24), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(255, 216, 139), BackColor = BackColor, Font = new("Segoe UI", 12F), TabStop = false };
                button.FlatAppearance.BorderSize = 0;
                button.Click += (_, _) => action();
                Controls.Add(button);
            }
        }
        status.SetBounds(30, 451, 660, 25);
        progress.SetBounds(30, 482, 675, 17);
        percent.SetBounds(710, 476, 48, 27);
        version.SetBounds(30, 509, 650, 24);
        play.SetBounds(777, 463, 173, 51);
        Style(play, Color.FromArgb(151, 80, 12));
        Controls.AddRange([status, progress, percent, version, play]);
        play.Click += async (_, _) =>
        {
            // An unverified state, whether after a failure or a cancel, makes the button retry the
            // update instead of launching.
            if (!verified) { await CheckUpdate(); return; }
            // EnsureClosed throws if this folder's client is already running, which shows the
            // message box and keeps the launcher open. The form closes only after Process.Start
            // succeeds.
            try { EnsureClosed(); Process.Start(ClientLaunch.CreateStartInfo(root)); Close(); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "TorreRa", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        // The update check starts once the window is first shown, so progress is visible from the
        // start.
        Shown += async (_, _) => await CheckUpdate();
        FormClosing += (_, e) =>
        {
            // Cancelling the close while busy lets the update unwind through its own cancellation
            // and rollback. CheckUpdate then calls Close again once busy is false.
            if (busy) { e.Cancel = true; closing = true; status.Text = "Finishing safely..."; cancel.Cancel(); }
        };
    }

    private static void Style(Button button, Color color)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(188, 152, 68);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(88, 67, 118);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(53, 35, 78);
        button.BackColor = color;
        button.ForeColor = Color.FromArgb(255, 233, 164);
        button.Font = new("Segoe UI", 10F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Returns a new 30x30 bitmap that the caller owns. It is filled either by drawing or by
    /// scaling an embedded image.
    /// </summary>
    private static Bitmap LinkIcon(string name)
    {
        var icon = new Bitmap(30, 30);
        using var graphics = Graphics.FromImage(icon);
        if (name == "globe")
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new LinearGradientBrush(new Rectangle(2, 2, 26, 26), Color.FromArgb(101, 223, 255), Color.FromArgb(21, 72, 164), 90F);
            graphics.FillEllipse(brush, 2, 2, 26, 26);
            using var land = new SolidBrush(Color.FromArgb(210, 242, 219));
            graphics.FillPolygon(land, [new Point(8, 5), new Point(17, 4), new Point(19, 8), new Point(15, 10), new Point(17, 13), new Point(12, 15), new Point(11, 12), new Point(6, 10)]);
            graphics.FillPolygon(land, [new Point(14, 15), new Point(20, 14), new Point(23, 17), new Point(20, 21), new Point(18, 26), new Point(14, 23), new Point(12, 18)]);
            using var outline = new Pen(Color.FromArgb(151, 220, 255), 1.5F);
            graphics.DrawEllipse(outline, 2, 2, 26, 26);
            return icon;
        }
        if (name == "book")
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var page = new SolidBrush(Color.FromArgb(246, 210, 127));
            using var outline = new Pen(Color.FromArgb(178, 120, 31), 1.4F);
            graphics.FillPolygon(page, [new Point(2, 5), new Point(13, 7), new Point(15, 9), new Point(17, 7), new Point(28, 5), new Point(28, 25), new Point(17, 26), new Point(15, 28), new Point(13, 26), new Point(2, 25)]);
            graphics.DrawLine(outline, 15, 9, 15, 27);
            graphics.DrawRectangle(outline, 2, 5, 11, 20);
            graphics.DrawRectangle(outline, 17, 5, 11, 20);
            return icon;
        }
        // The loaded resource is a temporary copy and is disposed after it has been drawn into the
        // icon.
        using var source = (Bitmap)Asset(name);
        if (name == "roulette.bmp")
        {
            // Magenta pixels become transparent. Only the top-left 32x32 area of the bitmap is
            // drawn, scaled with smoothing to 30x30.
            source.MakeTransparent(Color.Magenta);
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, 30, 30), new Rectangle(0, 0, 32, 32), GraphicsUnit.Pixel);
            return icon;
        }
        // Other images are stretched to 30x30 with nearest-neighbour sampling, which keeps hard
        // pixel edges.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.DrawImage(source, new Rectangle(0, 0, 30, 30));
        return icon;
    }

    /// <summary>
    /// Only a process running this folder's TorreRa.exe blocks. A same-named process elsewhere is
    /// ignored. One whose path cannot be read also blocks, because it might be this client.
    /// </summary>
    private void EnsureClosed()
    {
        foreach (var process in Process.GetProcessesByName("TorreRa"))
        {
            // Each Process returned by GetProcessesByName is disposed after its check, including
            // when the check throws.
            using (process)
            {
                string? executable;
                try { executable = process.MainModule?.FileName; }
                catch { throw new IOException("Feche o cliente TorreRa antes de atualizar."); }
                // A null path, meaning no main module was found, does not match and so does not
                // block.
                if (string.Equals(executable, Path.Combine(root, "TorreRa.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Feche este cliente TorreRa antes de atualizar ou abrir novamente.");
            }
        }
    }

    private async Task CheckUpdate()
    {
        // Guards against overlapping runs from Shown and the play button.
        if (busy) return;
        busy = true; verified = false; play.Enabled = false;
        try
        {
            var engine = new UpdateEngine(http, root, new Uri("https://game.example/client-updates/manifest.json"))
            {
                EnsureClientClosed = EnsureClosed
            };
            // The Progress callback is created on the UI thread, so the label updates are posted
            // back to it. The engine's message is mapped to English by its prefix. Any other
            // message reads "Installing updates..." unless the percent is 100.
            var version = await engine.Update(new Progress<UpdateProgress>(p => { if (!closing) { progress.Value = Math.Clamp(p.Percent, 0, 100); percent.Text = $"{progress.Value}%"; status.Text = p.Message.StartsWith("Verificando", StringComparison.Ordinal) ? "Checking for updates..." : p.Message.StartsWith("Baixando", StringComparison.Ordinal) ? "Downloading updates..." : p.Percent == 100 ? "Ready to play." : "Installing updates..."; } }), cancel.Token);
            this.version.Text = $"GLOBAL CUSTOM BAIAK  •  {version}";
            verified = true;
            play.Text = "ABRIR JOGO";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { status.Text = "Update cancelled."; }
        catch (Exception exception)
        {
            status.Text = "Unable to check for updates.";
            // On failure the button becomes a retry, and because verified stays false a click
            // reruns CheckUpdate.
            play.Text = "TENTAR NOVAMENTE";
            MessageBox.Show(this, exception.Message, "Atualização TorreRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            busy = false; play.Enabled = true;
            // Completes a close that FormClosing deferred while busy was true.
            if (closing) Close();
        }
    }

    /// <summary>
    /// Sets the progress area to a fixed downloading state (57%) or ready state (100%) without
    /// contacting the server.
    /// </summary>
    internal void PreparePreview(bool downloading)
    {
        progress.Value = downloading ? 57 : 100;
        percent.Text = $"{progress.Value}%";
        status.Text = downloading ? "Downloading updates..." : "Ready to play.";
        version.Text = "GLOBAL CUSTOM BAIAK  •  2026.10.13.3";
        play.Enabled = !downloading;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Regions for very small sizes are skipped because the 12-pixel radius gives 24-pixel
        // corner arcs.
        if (Width < 32 || Height < 32) return;
        using var path = RoundedOutline(new(0, 0, Width, Height), 12);
        var previous = Region;
        // The new region is assigned before the old one is disposed, so the form never holds a
        // disposed region.
        Region = new(path);
        previous?.Dispose();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var previous = Region;
        Region = null;
        previous?.Dispose();
        var corner = 2;
        // Records whether the DWM call returned 0. The region is rebuilt straight after either
        // way.
        nativeRoundedCorners = DwmSetWindowAttribute(Handle, 33, ref corner, sizeof(int)) == 0;
        OnSizeChanged(EventArgs.Empty);
    }

    /// <summary>
    /// Builds a rounded rectangle from four 90-degree arcs, one in each diameter-sized corner
    /// square, in the order top-left, top-right, bottom-right, bottom-left. CloseFigure joins them
    /// with straight edges. The caller disposes the path.
    /// </summary>
    internal static GraphicsPath RoundedOutline(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only left presses in the strip above y=30, above the image band, are handed to
        // ReleaseCapture and SendMessage on the form's own handle.
        if (e.Button == MouseButtons.Left && e.Y < 30)
        {
            ReleaseCapture();
            SendMessage(Handle, 0x00A1, (IntPtr)2, IntPtr.Zero);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        var imageBandBounds = new Rectangle(0, 30, ClientSize.Width, 410);
        graphics.SetClip(imageBandBounds);
        // Scales the background so it covers the whole 980x410 band. For a 1920x1080 image,
        // max(0.510, 0.380) = 0.510 gives about 980x551, centred vertically and cropped by the
        // clip.
        var imageScale = Math.Max(imageBandBounds.Width / (float)background.Width, imageBandBounds.Height / (float)background.Height);
        graphics.DrawImage(background, (imageBandBounds.Width - background.Width * imageScale) / 2, imageBandBounds.Top + (imageBandBounds.Height - background.Height * imageScale) / 2, background.Width * imageScale, background.Height * imageScale);
        // The veil darkens from light at the top to heavier at the bottom of the band, behind the
        // tagline drawn near its bottom.
        using var veil = new LinearGradientBrush(imageBandBounds, Color.FromArgb(35, 7, 10, 23), Color.FromArgb(160, 7, 10, 23), 90F);
        graphics.FillRectangle(veil, imageBandBounds);
        graphics.ResetClip();
        // The logo is drawn 440 pixels wide with its height kept in proportion and centred in the
        // band. It is drawn after ResetClip, so it is not clipped.
        var logoHeight = (int)(440F * logo.Height / logo.Width);
        graphics.DrawImage(logo, new Rectangle((ClientSize.Width - 440) / 2, imageBandBounds.Top + (imageBandBounds.Height - logoHeight) / 2, 440, logoHeight));
        using var frame = new Pen(Color.FromArgb(183, 139, 55));
        graphics.DrawLine(frame, 0, imageBandBounds.Top, Width, imageBandBounds.Top);
        graphics.DrawLine(frame, 0, imageBandBounds.Bottom, Width, imageBandBounds.Bottom);
        using var title = new Font("Georgia", 16F, FontStyle.Bold);
        using var gold = new SolidBrush(Color.FromArgb(255, 225, 151));
        using var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString("Sua próxima aventura começa aqui.", title, gold, new RectangleF(20, 392, ClientSize.Width - 40, 38), centered);
        graphics.DrawImage(emblem, new Rectangle(12, 5, 21, 21));
        using var titleFont = new Font("Georgia", 11F, FontStyle.Bold);
        graphics.DrawString("TorreRa Launcher", titleFont, gold, 40F, 6F);
        // The border is inset by one pixel and shrunk by three so the 1-pixel pen stays inside the
        // region clipped by OnSizeChanged.
        using var path = RoundedOutline(new Rectangle(1, 1, Width - 3, Height - 3), 12);
        graphics.DrawPath(frame, path);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the images and clients this form created; child controls are disposed by
            // the base class.
            background.Dispose(); logo.Dispose(); emblem.Dispose(); foreach (var image in linkImages) image.Dispose();
            http.Dispose(); cancel.Dispose();
        }
        base.Dispose(disposing);
    }
}
