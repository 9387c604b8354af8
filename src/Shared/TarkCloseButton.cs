namespace Albetro.Shared;

/// <summary>The small "×" in a window's top-right corner; the form handles Click.</summary>
internal sealed class TarkCloseButton : TarkControl
{
    public TarkCloseButton()
    {
        Size = new Size(36, 28);
        Font = FontHelper.Bender(13f);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Hovered)
        {
            using var hover = new SolidBrush(Palette.Danger);
            e.Graphics.FillRectangle(hover, ClientRectangle);
        }

        DrawText(e.Graphics, "×", Font, Hovered ? Palette.Text : Palette.Muted, ClientRectangle,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
