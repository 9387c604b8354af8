using System.Globalization;
using Albetro.Shared;
using Argus;

namespace TorlaVel.Scanner;

/// <summary>
/// The large overlay: a window at the top right of the screen with the item's name and every
/// offer (flea market and each trader), or a message such as "not recognised". It stays put
/// between scans; topmost only when the user asks for it.
/// </summary>
internal sealed class LargeOverlayWindow : OverlayForm
{
    private const int IconSize = 64, MinWidth = 280, Edge = 24;
    private readonly Font _titleFont = FontHelper.Bender(13, FontStyle.Bold);
    private readonly Font _rowFont = FontHelper.Bender(10);
    private readonly Font _noteFont = FontHelper.Bender(8.5f);
    private Bitmap? _icon;
    private string _title = "", _note = "";
    private List<(string Left, string Right)> _rows = new();

    /// <summary>Shows <paramref name="view"/>, or <paramref name="message"/> alone when there is no view.</summary>
    public void Present(ScanView? view, Bitmap? icon, string message, string language)
    {
        _icon = view is null ? null : icon;
        _title = view?.Item.Name ?? message;
        _rows = view is null ? new()
            : view.Offers.Count == 0 ? new() { (Localization.T("scanner.no_price"), "") }
            : view.Offers.Select(o => (o.Source, ScanView.FormatPrice(o.Price, language))).ToList();
        var notes = new List<string>();
        if (view?.Status == RecognitionStatus.NotFound) notes.Add(Localization.T("scanner.guess"));
        if (view?.LoadedAt is { } loaded)
            notes.Add(Localization.T("scanner.prices_at", loaded.ToLocalTime().ToString("t", Culture(language))));
        _note = string.Join(" · ", notes);

        int textLeft = _icon is null ? Pad : 2 * Pad + IconSize;
        int width = Math.Max(MinWidth, textLeft + Pad + Measure(_title, _titleFont).Width);
        foreach (var (left, right) in _rows)
            width = Math.Max(width, textLeft + 3 * Pad + Measure(left, _rowFont).Width + Measure(right, _rowFont).Width);
        int height = Pad + Measure("Ag", _titleFont).Height + _rows.Count * Measure("Ag", _rowFont).Height
                     + (_note.Length > 0 ? Pad + Measure(_note, _noteFont).Height : 0) + Pad;
        Rectangle screen = Screen.PrimaryScreen.WorkingArea;
        Bounds = new Rectangle(screen.Right - width - Edge, screen.Top + Edge, width,
            Math.Max(height, _icon is null ? 0 : IconSize + 2 * Pad));
        Reveal();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int x = Pad;
        if (_icon is not null)
        {
            e.Graphics.DrawImage(_icon, new Rectangle(Pad, Pad, IconSize, IconSize));
            x += IconSize + Pad;
        }
        int y = Pad;
        DrawText(e.Graphics, _title, _titleFont, Palette.Text, x, y);
        y += Measure("Ag", _titleFont).Height;
        foreach (var (left, right) in _rows)
        {
            DrawText(e.Graphics, left, _rowFont, Palette.Muted, x, y);
            DrawText(e.Graphics, right, _rowFont, Palette.Gold, Width - Pad - Measure(right, _rowFont).Width, y);
            y += Measure("Ag", _rowFont).Height;
        }
        if (_note.Length > 0) DrawText(e.Graphics, _note, _noteFont, Palette.Muted, x, y + Pad);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _titleFont.Dispose();
            _rowFont.Dispose();
            _noteFont.Dispose();
        }
        base.Dispose(disposing);
    }

    private static CultureInfo Culture(string language)
    {
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
