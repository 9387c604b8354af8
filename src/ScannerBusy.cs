namespace TorlaVel;

/// <summary>What the item scanner is busy with: a line of text and a fraction done, or null while the length is unknown.</summary>
internal sealed record ScannerBusy(string Text, double? Fraction);
