namespace Albetro.Shared;

internal enum TarkButtonKind
{
    Primary,
    Secondary,
}

/// <summary>Flat button: gold for the main action, dark for the others; greyed when disabled.</summary>
internal sealed class TarkButton : TarkControl
{
    private readonly TarkButtonKind _kind;

    public TarkButton(string text, TarkButtonKind kind)
    {
        _kind = kind;
        Text = text;
        Size = new Size(120, 36);
        Font = FontHelper.Bender(9.5f, FontStyle.Bold);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var primary = _kind == TarkButtonKind.Primary;
        Color fill, text;
        if (!Enabled)
        {
            fill = Palette.Surface;
            text = Palette.Border;
        }
        else if (primary)
        {
            fill = Hovered ? ControlPaint.Light(Palette.Gold, 0.3f) : Palette.Gold;
            text = Palette.Background;
        }
        else
        {
            fill = Hovered ? Palette.Border : Palette.Surface;
            text = Palette.Text;
        }

        var box = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, box);
        if (!primary || !Enabled)
        {
            using var pen = new Pen(Palette.Border);
            e.Graphics.DrawRectangle(pen, box);
        }

        DrawText(e.Graphics, Text, Font, text, ClientRectangle,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
