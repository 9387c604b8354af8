namespace Albetro.Shared;

/// <summary>
/// Borderless dark window laid out in fixed pixels at 96 DPI; subclasses add their controls and
/// then call <see cref="ApplyDpiScale"/>.
/// </summary>
internal class TarkForm : Form
{
    public TarkForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Font = FontHelper.Bender(9f);
        DoubleBuffered = true;
    }

    /// <summary>Dragging <paramref name="control"/> with the left button moves the window.</summary>
    protected void MakeDraggable(Control control)
    {
        var grip = Point.Empty;
        control.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) grip = e.Location; };
        // The control moves with the window, so the offset from the grip point is the distance to move.
        control.MouseMove += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - grip.X, Location.Y + e.Y - grip.Y);
        };
    }

    /// <summary>
    /// Scales the client size and every control by the screen's DPI over 96; at 96 DPI it does
    /// nothing. Must run after all controls are added.
    /// </summary>
    protected void ApplyDpiScale()
    {
        float dpi;
        // Control.DeviceDpi is missing from Mono, so the screen's DPI comes from a screen Graphics.
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); dpi = g.DpiX; }
        catch { dpi = 96f; }
        if (Math.Abs(dpi - 96f) < 1f) return;
        Scale(new SizeF(dpi / 96f, dpi / 96f));
    }

    /// <summary>A one-pixel frame, since the window has no border of its own.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Palette.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
}
