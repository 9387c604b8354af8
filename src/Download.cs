using System.Net.Http;

namespace TorlaVel;

/// <summary>
/// Copies a response body with progress 0..1 against its length, off the caller's context, so a
/// caller on the UI thread gets its progress reports before its own continuation.
/// </summary>
internal static class Download
{
    public static async Task CopyAsync(HttpResponseMessage response, Stream target, IProgress<double>? progress,
        CancellationToken ct, long? expectedLength = null)
    {
        long total = response.Content.Headers.ContentLength ?? expectedLength ?? 0;
        using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
        }
        progress?.Report(1.0);
    }
}
