/*
 * Provides owner-drawn launcher controls. PaintedButton tracks hover and press state from mouse,
 * keyboard and focus events and repaints on every change. Its subclasses read that state in
 * OnPaint. SidebarButton clips itself to a rounded region and paints its parent behind it,
 * OrnatePlayButton draws a cut-corner gilded button, and SmoothProgressBar draws a rounded track
 * with a clamped gradient fill.
 */
using System.Drawing.Drawing2D;

namespace ZenleDor;

internal class PaintedButton : Button
{
    protected bool Hovered, Pressed;
    /// <summary>
    /// UserPaint together with AllPaintingInWmPaint hands all drawing to OnPaint, and the double
    /// buffer keeps the repeated Invalidate calls from flickering.
    /// </summary>
    protected PaintedButton() { DoubleBuffered = true; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hovered = true; Invalidate(); }
    /// <summary>
    /// Leaving clears both flags, so dragging off while the button is held drops the pressed look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hovered = Pressed = false; Invalidate(); }
    /// <summary>
    /// Only the left button shows as pressed; a right click clears the flag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Pressed = e.Button == MouseButtons.Left; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Pressed = false; Invalidate(); }
    /// <summary>
    /// Space is the key that shows the pressed look; any key release clears it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space) { Pressed = true; Invalidate(); } }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); Pressed = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    /// <summary>
    /// Focus moving away in the middle of a press clears the pressed look.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Pressed = false; Invalidate(); }
}

internal sealed class SidebarButton : PaintedButton
{
    /// <summary>
    /// Clips the window to a radius-9 outline of its full bounds. Below 20px in either dimension
    /// the previous region stays in place, and the old region is disposed only after the new one is
    /// assigned.
    /// </summary>
    private void UpdateRoundedRegion()
    {
        if (Width < 20 || Height < 20) return;
        using var outline = LauncherForm.RoundedOutline(new Rectangle(0, 0, Width, Height), 9);
        var previous = Region;
        Region = new Region(outline);
        previous?.Dispose();
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); UpdateRoundedRegion(); }
    /// <summary>
    /// Also runs here, so the clip exists once the window does even if the size never changes
    /// afterward.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateRoundedRegion(); }

    /// <summary>
    /// Fakes transparency by painting the parent into this button. Shifting by -Left,-Top maps the
    /// parent's coordinates onto the button; for a button at (10,40), the parent's point (10,40)
    /// lands on (0,0). Bounds limits the parent paint to the button's area.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (Parent is null) { base.OnPaintBackground(e); return; }
        var state = e.Graphics.Save();
        e.Graphics.TranslateTransform(-Left, -Top);
        using var parentPaint = new PaintEventArgs(e.Graphics, Bounds);
        InvokePaintBackground(Parent, parentPaint);
        InvokePaint(Parent, parentPaint);
        e.Graphics.Restore(state);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // The outline is inset by one pixel with radius 8, inside the radius-9 region, so the
        // border stroke stays inside the clip.
        using var outline = LauncherForm.RoundedOutline(new Rectangle(1, 1, Width - 3, Height - 3), 8);
        // Pressed wins over hovered, and both win over the normal BackColor.
        using var fill = new SolidBrush(Pressed ? FlatAppearance.MouseDownBackColor :
            Hovered ? FlatAppearance.MouseOverBackColor : BackColor);
        g.FillPath(fill, outline);
        using var border = new Pen(FlatAppearance.BorderColor);
        g.DrawPath(border, outline);

        int pressedOffset = Pressed ? 1 : 0;
        // The 24px icon is centred horizontally; at Width 80 it starts at x 28. Icon and text both
        // drop by 1px while pressed.
        if (Image is not null) g.DrawImage(Image, new Rectangle((Width - 24) / 2, 5 + pressedOffset, 24, 24));
        // The caption sits on a single line in a 17px band starting at y 32, below the icon.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(3, 32 + pressedOffset, Width - 6, 17), ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, new Rectangle(3, 3, Width - 6, Height - 6), ForeColor, BackColor);
    }
}

internal sealed class OrnatePlayButton : PaintedButton
{
    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to a fixed dark colour first gives the area outside the polygon a defined
        // colour.
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.FromArgb(0x0A, 0x0D, 0x19));
        var bounds = new Rectangle(2, 2, Width - 5, Height - 5);
        // Disabled wins over pressed, and pressed wins over hovered; the gradient runs vertically
        // from this colour to a fixed dark brown.
        var start = !Enabled ? Color.FromArgb(0x6B, 0x41, 0x1D) : Pressed ? Color.FromArgb(0x7E, 0x3E, 0x09) :
            Hovered ? Color.FromArgb(0xF5, 0xA6, 0x2C) : Color.FromArgb(0xDC, 0x8F, 0x19);
        using var fill = new LinearGradientBrush(bounds, start, Color.FromArgb(0x62, 0x2C, 0x08), 90F);
        using var path = new GraphicsPath();
        // An octagon with 6px diagonal corners. For Width 200 and Height 60 the points are (8,2),
        // (191,2), (197,8), (197,51), (191,57), (8,57), (2,51) and (2,8).
        path.AddPolygon(new[] {
            new Point(8, 2), new Point(Width - 9, 2), new Point(Width - 3, 8), new Point(Width - 3, Height - 9),
            new Point(Width - 9, Height - 3), new Point(8, Height - 3), new Point(2, Height - 9), new Point(2, 8) });
        g.FillPath(fill, path);
        using var gold = new Pen(Color.FromArgb(0xFF, 0xCF, 0x5C), 2F);
        using var shadow = new Pen(Color.FromArgb(0x52, 0x27, 0x0A), 1F);
        g.DrawPath(gold, path); g.DrawRectangle(shadow, 7, 7, Width - 15, Height - 15);
        using var inner = new Pen(Color.FromArgb(0xDB, 0xA4, 0x39), 1F);
        g.DrawRectangle(inner, 9, 9, Width - 19, Height - 19);
        foreach (int x in new[] { 8, Width - 9 })
        {
            // The left edge gets +1 and the right edge gets -1, so both flourishes bend toward the
            // middle as mirror images.
            int outward = x < Width / 2 ? 1 : -1;
            g.DrawLines(gold, new[] { new Point(x, 14), new Point(x, 7), new Point(x + outward * 15, 7), new Point(x + outward * 20, 3) });
            g.DrawLines(gold, new[] { new Point(x, Height - 15), new Point(x, Height - 8), new Point(x + outward * 15, Height - 8), new Point(x + outward * 20, Height - 4) });
            // The 6px by 8px diamond sits at the vertical centre of each side edge.
            int y = Height / 2;
            using var diamond = new SolidBrush(Color.FromArgb(0xFF, 0xDC, 0x79));
            g.FillPolygon(diamond, new[] { new Point(x - 3, y), new Point(x, y - 4), new Point(x + 3, y), new Point(x, y + 4) });
        }
        // The text keeps 16px clear on each side, and its area moves down 1px while pressed.
        var textArea = new Rectangle(16, Pressed ? 2 : 1, Width - 32, Height - 2);
        TextRenderer.DrawText(g, Text, Font, textArea, Enabled ? Color.FromArgb(0xFF, 0xF5, 0xC4) : Color.FromArgb(0xCC, 0xAB, 0x71),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, new Rectangle(13, 13, Width - 26, Height - 26), ForeColor, BackColor);
    }
}

internal sealed class SmoothProgressBar : Control
{
    private int current;
    public int Minimum { get; set; }
    public int Maximum { get; set; } = 100;
    /// <summary>
    /// The value is clamped into range, so 150 with Maximum 100 is stored as 100; if Minimum
    /// exceeds Maximum, Math.Clamp throws ArgumentException.
    /// </summary>
    public int Value { get => current; set { current = Math.Clamp(value, Minimum, Maximum); Invalidate(); } }
    public SmoothProgressBar() { DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using var outline = LauncherForm.RoundedOutline(new Rectangle(0, 0, Width - 1, Height - 1), 7);
        using var track = new SolidBrush(Color.FromArgb(0x14, 0x25, 0x38)); g.FillPath(track, outline);
        // The fill is (Width-2)*(Value-Minimum)/(Maximum-Minimum). For example, Width 302, Value 50,
        // Minimum 0 and Maximum 100 give 150px. Max(1, …) stops an empty range from dividing by zero.
        int width = (int)Math.Round((Width - 2) * (double)(Value - Minimum) / Math.Max(1, Maximum - Minimum));
        // A zero width skips the fill entirely, so an empty bar shows only the track.
        if (width > 0)
        {
            // The clip keeps the fill inside the track outline, and it is removed before the
            // border is drawn.
            var saved = g.Save(); g.SetClip(outline);
            using var fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), Color.FromArgb(0x3E, 0xDC, 0x54), Color.FromArgb(0x0C, 0x79, 0x23), 90F);
            // The fill is drawn at least 14px wide so its radius-6 corners fit; Value 1 of 0–100
            // on Width 302 computes 3px but draws 14px.
            using var bar = LauncherForm.RoundedOutline(new Rectangle(1, 1, Math.Max(14, width), Height - 3), 6);
            g.FillPath(fill, bar); g.Restore(saved);
        }
        // The border is drawn last so it stays on top of the fill.
        using var border = new Pen(Color.FromArgb(0x5B, 0x71, 0x87)); g.DrawPath(border, outline);
    }
}
