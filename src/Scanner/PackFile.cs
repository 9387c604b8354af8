/*
 * Immutable records for a pack file path with its key, and an offered pack version with size and
 * SHA-256.
 */
namespace TorlaVel.Scanner;

internal sealed record PackSource(string Path, byte[] Key);

internal sealed record PackOffer(string Version, long Size, string Sha256);
