namespace Albetro.Shared;

/// <summary>A check box with a title and a muted description below it; a click anywhere toggles it.</summary>
internal sealed class TarkCheckBox : TarkControl
{
    private const int Box = 18;
    private readonly string _description;
    private readonly Font _descriptionFont = FontHelper.Bender(8.5f);
    private bool _checked;

    public TarkCheckBox(string title, string description, bool @checked)
    {
        Text = title;
        _description = description;
        _checked = @checked;
        Font = FontHelper.Bender(9.5f, FontStyle.Bold);
        Size = new Size(300, 44);
    }

    public bool Checked
    {
        get => _checked;
        set { _checked = value; Invalidate(); }
    }

    protected override void OnClick(EventArgs e)
    {
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var box = new Rectangle(0, 1, Box, Box);
        using (var fill = new SolidBrush(_checked ? Palette.Gold : Palette.Surface)) g.FillRectangle(fill, box);
        using (var pen = new Pen(_checked || Hovered ? Palette.Gold : Palette.Border)) g.DrawRectangle(pen, box);
        if (_checked)
        {
            using var tick = new Pen(Palette.Background, 2f);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawLines(tick, new[] { new Point(4, 10), new Point(8, 14), new Point(15, 5) });
        }

        var left = Box + 10;
        DrawText(g, Text, Font, Enabled ? Palette.Text : Palette.Muted, new Rectangle(left, 0, Width - left, 20),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        DrawText(g, _description, _descriptionFont, Palette.Muted, new Rectangle(left, 21, Width - left, Height - 21),
            TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _descriptionFont.Dispose();
        base.Dispose(disposing);
    }
}
