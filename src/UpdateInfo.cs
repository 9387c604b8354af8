namespace TorlaVel;

/// <summary>
/// A release newer than the running app. <see cref="Sha256"/> is lowercase hex of the installer's
/// bytes; <see cref="Url"/> is where the installer is downloaded from.
/// </summary>
internal sealed record UpdateInfo(string Version, bool Mandatory, string? Changelog, string Sha256, string Url);
