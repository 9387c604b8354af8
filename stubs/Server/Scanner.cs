// Stand-in for the scanner part of the maker's API: the Argus pack offer, the pack file, its key,
// item prices per game type, and for the host of the item icons, from data/scanner/. The pack is
// built at startup from items.json (plain JSON): IV + AES-256-CBC with a fixed stub key, IV derived
// from the content, so its SHA-256 is the same on every start.
using System.Security.Cryptography;

public static class ScannerEndpoints
{
    /// <summary><paramref name="authorized"/>: whether the request's bearer is a token the website part issued.</summary>
    public static void MapScanner(this WebApplication app, string dataDir, Func<HttpContext, bool> authorized)
    {
        var dir = Path.Combine(dataDir, "scanner");
        var items = File.ReadAllBytes(Path.Combine(dir, "items.json"));
        var key = SHA256.HashData("torlavel-stub-argus-key"u8.ToArray());
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = SHA256.HashData(items)[..16];
        var pack = iv.Concat(aes.EncryptCbc(items, iv)).ToArray();
        var version = System.Text.Json.JsonDocument.Parse(items).RootElement.GetProperty("version").GetString();
        var sha256 = Convert.ToHexString(SHA256.HashData(pack)).ToLowerInvariant();
        // POST /admin/scanner/corrupt?on=true: the file is served with one byte changed, the offer unchanged.
        var corrupt = false;

        app.MapGet("/api/scanner/pack", (HttpContext c) => authorized(c)
            ? Results.Json(new { version, size = pack.Length, sha256 })
            : Results.Unauthorized());
        app.MapGet("/api/scanner/pack/file", (HttpContext c) =>
        {
            if (!authorized(c)) return Results.Unauthorized();
            var bytes = pack.ToArray();
            if (corrupt) bytes[^1] ^= 0xFF;
            return Results.File(bytes, "application/octet-stream");
        });
        app.MapGet("/api/scanner/pack/key", (HttpContext c) => authorized(c)
            ? Results.Json(new { key = Convert.ToBase64String(key) })
            : Results.Unauthorized());
        app.MapGet("/api/scanner/prices", (string? gameType) => gameType is "regular" or "pve"
            ? Results.Bytes(File.ReadAllBytes(Path.Combine(dir, $"prices-{gameType}.json")), "application/json")
            : Results.BadRequest("gameType must be regular or pve"));
        // The item icons, as the asset host serves them; an id without a file is a 404.
        app.MapGet("/{id}-base-image.webp", (string id) => Path.Combine(dir, "icons", id + ".webp") is var icon && File.Exists(icon)
            ? Results.File(File.ReadAllBytes(icon), "image/webp")
            : Results.NotFound());
        app.MapPost("/admin/scanner/corrupt", (bool on) =>
        {
            corrupt = on;
            return Results.NoContent();
        });
    }
}
