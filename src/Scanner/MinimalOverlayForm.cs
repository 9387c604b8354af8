using Albetro.Shared;

namespace TorlaVel.Scanner;

/// <summary>A small topmost banner beside the scanned item: its icon, best price and where to sell.</summary>
internal sealed class MinimalOverlayForm : OverlayForm
{
    private const int IconSize = 40, Gap = 4;
    private readonly Font _priceFont = FontHelper.Bender(12, FontStyle.Bold);
    private readonly Font _sourceFont = FontHelper.Bender(9);
    private Bitmap? _icon;
    private string _price = "", _source = "";

    public MinimalOverlayForm()
    {
        TopMost = true;
    }

    /// <summary>
    /// Shows the banner right of the item (left of it when there is no room), vertically centred on
    /// it and kept on the item's screen.
    /// </summary>
    public void Present(Rectangle itemBounds, Bitmap? icon, string priceText, string sourceText)
    {
        (_icon, _price, _source) = (icon, priceText, sourceText);
        Size price = Measure(priceText, _priceFont), source = Measure(sourceText, _sourceFont);
        int iconWidth = icon is null ? 0 : IconSize + Pad;
        var size = new Size(2 * Pad + iconWidth + Math.Max(price.Width, source.Width),
            2 * Pad + Math.Max(icon is null ? 0 : IconSize, price.Height + source.Height));
        Rectangle screen = Screen.FromRectangle(itemBounds).WorkingArea;
        int x = itemBounds.Right + Gap;
        if (x + size.Width > screen.Right) x = itemBounds.Left - Gap - size.Width;
        int y = itemBounds.Top + (itemBounds.Height - size.Height) / 2;
        Bounds = new Rectangle(
            Math.Max(screen.Left, Math.Min(x, screen.Right - size.Width)),
            Math.Max(screen.Top, Math.Min(y, screen.Bottom - size.Height)), size.Width, size.Height);
        Reveal();
    }

    public void Dismiss()
    {
        if (Visible) Hide();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int x = Pad;
        if (_icon is not null)
        {
            e.Graphics.DrawImage(_icon, new Rectangle(Pad, (Height - IconSize) / 2, IconSize, IconSize));
            x += IconSize + Pad;
        }
        int priceHeight = Measure(_price, _priceFont).Height;
        int top = (Height - priceHeight - Measure(_source, _sourceFont).Height) / 2;
        DrawText(e.Graphics, _price, _priceFont, Palette.Gold, x, top);
        DrawText(e.Graphics, _source, _sourceFont, Palette.Muted, x, top + priceHeight);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _priceFont.Dispose();
            _sourceFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
