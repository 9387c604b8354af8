using System.Media;

namespace TorlaVel;

internal enum AppSound
{
    MatchFound,
    RaidStarting,
}

/// <summary>Plays the embedded notification sounds.</summary>
internal static class AppSounds
{
    /// <summary>
    /// Plays the sound at <paramref name="volume"/> (0..100) on a pool thread, so the caller never
    /// waits; a missing sound device or asset is ignored.
    /// </summary>
    public static void Play(AppSound sound, int volume)
    {
        var path = sound == AppSound.MatchFound ? "Resources/Sounds/match_found.wav" : "Resources/Sounds/raid_starting.wav";
        var gain = Math.Max(0, Math.Min(100, volume)) / 100.0;
        Task.Run(() =>
        {
            try
            {
                using var stream = EmbeddedAssetProvider.Open(path);
                if (stream is null) return;
                var wav = new MemoryStream();
                stream.CopyTo(wav);
                var bytes = wav.ToArray();
                Scale(bytes, gain);
                using var player = new SoundPlayer(new MemoryStream(bytes));
                player.PlaySync();
            }
            catch
            {
                // No sound device (a headless machine) or a broken asset: stay silent.
            }
        });
    }

    /// <summary>Scales the samples of the "data" chunk; the shipped sounds are 16-bit PCM.</summary>
    private static void Scale(byte[] wav, double gain)
    {
        for (var pos = 12; pos + 8 <= wav.Length;)
        {
            var size = BitConverter.ToInt32(wav, pos + 4);
            if (wav[pos] == 'd' && wav[pos + 1] == 'a' && wav[pos + 2] == 't' && wav[pos + 3] == 'a')
            {
                var end = Math.Min(wav.Length, pos + 8 + size);
                for (var i = pos + 8; i + 1 < end; i += 2)
                {
                    var sample = (short)(BitConverter.ToInt16(wav, i) * gain);
                    wav[i] = (byte)sample;
                    wav[i + 1] = (byte)(sample >> 8);
                }

                return;
            }

            pos += 8 + size + (size & 1);
        }
    }
}
