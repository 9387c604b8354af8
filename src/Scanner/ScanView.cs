using System.Globalization;
using Argus;

namespace TorlaVel.Scanner;

/// <summary>
/// What an overlay shows for one recognised item: the item, where it is on screen, and its
/// offers, best (highest) first.
/// </summary>
internal sealed class ScanView
{
    public ScanView(ItemInfo item, Rectangle bounds, ItemPrice? price, DateTime? loadedAt, RecognitionStatus status)
    {
        Item = item;
        Bounds = bounds;
        LoadedAt = loadedAt;
        Status = status;
        var offers = new List<(string Source, long Price)>();
        if (price?.Flea is { } flea) offers.Add((Localization.T("scanner.flea_market"), flea));
        if (price is not null) offers.AddRange(price.Traders.Select(t => (t.Name, t.Price)));
        // Stable sort: on a tie the flea market, listed first, stays first.
        Offers = offers.OrderByDescending(o => o.Price).ToList();
    }

    public ItemInfo Item { get; }

    public Rectangle Bounds { get; }

    /// <summary>When the prices were loaded (UTC); null when there were none.</summary>
    public DateTime? LoadedAt { get; }

    /// <summary>NotFound marks a guess rather than a recognised item.</summary>
    public RecognitionStatus Status { get; }

    /// <summary>Every offer, the best first.</summary>
    public IReadOnlyList<(string Source, long Price)> Offers { get; }

    /// <summary>The best offer, e.g. "45,000 ₽" in English, "45 000 ₽" in Russian; a "no price" text when there is none.</summary>
    public string BestPriceText(string language)
        => Offers.Count == 0 ? Localization.T("scanner.no_price") : FormatPrice(Offers[0].Price, language);

    /// <summary>Where the best offer is: the flea market or the trader's name; empty when there is none.</summary>
    public string BestSourceText() => Offers.Count == 0 ? "" : Offers[0].Source;

    /// <summary>Roubles with the UI language's digit grouping.</summary>
    public static string FormatPrice(long price, string language)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
        return price.ToString("N0", culture) + " ₽";
    }
}
