/*
 * Presents an available update with its changelog and, on install, downloads the installer with
 * live progress, checks its SHA-256 and launches it elevated. Outcome starts as a decline, with
 * mandatory and optional updates declining differently, and becomes InstallerStarted only when the
 * launch succeeds. A download or launch failure restores the buttons with a retry label. Closing
 * the form cancels any download in progress through the shared CancellationTokenSource.
 */
namespace TorlaVel;

using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using Albetro.Shared;

internal sealed class UpdateForm : TarkForm
{
    // Outcome is a three-state enum so the caller can tell "user snoozed" from "cannot snooze".
    // Mandatory updates start as DeclinedMustExit so the caller forces shutdown on a close.
    public UpdateOutcome Outcome { get; private set; }
    /// <summary>
    /// The offered update; its Version, Changelog, Mandatory flag and Sha256 drive both the
    /// displayed text and the install step.
    /// </summary>
    private readonly UpdateInfo _update;
    private readonly Label _status;
    private readonly TarkProgress _progress;
    private readonly TarkButton _installButton;
    private readonly TarkButton _laterButton;
    /// <summary>
    /// Created when an install attempt starts and cancelled on closing; null until the first
    /// attempt.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public UpdateForm(UpdateInfo update)
    {
        _update = update;
        Outcome = update.Mandatory ? UpdateOutcome.DeclinedMustExit : UpdateOutcome.DeclinedSnooze;
        Text = "TorlaVel";
        ClientSize = new Size(460, 380);
        TopMost = true;

        try
        {
            Icon = EmbeddedAssetProvider.LoadIcon("Resources/favicon.ico");
        }
        catch
        {
        }

        var close = new TarkCloseButton { Location = new Point(420, 4) };
        close.Click += (_, _) => Close();

        var logo = new PictureBox
        {
            Size = new Size(44, 44),
            Location = new Point(28, 28),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = EmbeddedAssetProvider.LoadImage("Resources/logo_white.png"),
        };

        var title = new Label
        {
            UseMnemonic = false,
            Text = Localization.T(update.Mandatory ? "update.title_required" : "update.title_available"),
            Font = FontHelper.Bender(15f, FontStyle.Bold),
            ForeColor = Palette.Text,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(84, 26),
            Size = new Size(330, 28),
        };

        var versions = new Label
        {
            UseMnemonic = false,
            Text = Localization.T("update.versions", update.Version, AppVersion.Current),
            Font = FontHelper.Bender(9.5f),
            ForeColor = Palette.Muted,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(84, 54),
            Size = new Size(340, 20),
        };

        var whatsNew = new Label
        {
            UseMnemonic = false,
            Text = Localization.T("update.whats_new").ToUpperInvariant(),
            Font = FontHelper.Bender(8.5f, FontStyle.Bold),
            ForeColor = Palette.Gold,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(28, 98),
            Size = new Size(404, 18),
        };

        // AutoEllipsis cuts a changelog too long for the fixed 142-pixel box instead of growing
        // the form.
        var changelog = new Label
        {
            UseMnemonic = false,
            Text = FormatChangelog(update.Changelog),
            Font = FontHelper.Bender(9.5f),
            ForeColor = Palette.Text,
            BackColor = Color.Transparent,
            AutoSize = false,
            AutoEllipsis = true,
            Location = new Point(28, 120),
            Size = new Size(404, 142),
        };

        _status = new Label
        {
            UseMnemonic = false,
            Text = update.Mandatory ? Localization.T("update.required_hint") : Localization.T("update.optional_hint"),
            Font = FontHelper.Bender(9f),
            ForeColor = Palette.Muted,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(28, 270),
            Size = new Size(404, 36),
        };

        _progress = new TarkProgress
        {
            Location = new Point(28, 310),
            Size = new Size(404, 4),
            Visible = false,
        };

        // For a mandatory update this button reads as exit instead of later, but both just close
        // the form and leave Outcome at its initial value.
        _laterButton = new TarkButton(Localization.T(update.Mandatory ? "update.exit" : "update.later"), TarkButtonKind.Secondary)
        {
            Location = new Point(172, 326),
            Size = new Size(116, 38),
        };
        _laterButton.Click += (_, _) => Close();

        _installButton = new TarkButton(Localization.T("update.install"), TarkButtonKind.Primary)
        {
            Location = new Point(296, 326),
            Size = new Size(136, 38),
        };
        _installButton.Click += async (_, _) => await InstallAsync();

        Controls.AddRange([close, logo, title, versions, whatsNew, changelog, _status, _progress, _laterButton, _installButton]);
        foreach (Control control in new Control[] { logo, title, versions, whatsNew, changelog, _status })
        {
            MakeDraggable(control);
        }

        // Clears the accept button so pressing Enter does not start a download.
        AcceptButton = null;
        ApplyDpiScale();
    }

    private static string FormatChangelog(string? changelog)
    {
        // Null, empty or whitespace-only text shows the localized no-changelog message instead.
        if (string.IsNullOrWhiteSpace(changelog))
        {
            return Localization.T("update.no_changelog");
        }

        // Normalizes CRLF, trims each line, drops blank lines and rewrites lines starting with -,
        // * or • as a bullet plus two spaces; for example " - Fixed crash\r\n\r\n* New map"
        // becomes "•  Fixed crash\n•  New map", and "-- x" loses both dashes.
        var lines = changelog.Replace("\r\n", "\n").Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Select(line => line.StartsWith("-") || line.StartsWith("*") || line.StartsWith("•")
                ? "•  " + line.TrimStart('-', '*', '•').Trim()
                : line);
        return string.Join("\n", lines);
    }

    private async Task InstallAsync()
    {
        // Both buttons stay disabled for the whole attempt; Fail re-enables them and a successful
        // launch closes the form.
        _installButton.Enabled = false;
        _laterButton.Enabled = false;
        _progress.Visible = true;
        _progress.Value = 0f;
        SetStatus(Localization.T("update.downloading", 0), Palette.Muted);

        _downloadCts = new CancellationTokenSource();
        // Progress<T> posts each report to the UI thread it was created on, so controls can be
        // updated here; the value is a fraction, and 0.457 shows as 45 because the cast truncates.
        var progress = new Progress<double>(value =>
        {
            _progress.Value = (float)value;
            SetStatus(Localization.T("update.downloading", (int)(value * 100)), Palette.Muted);
        });

        string? path;
        using (var client = new ApiClient())
        {
            // A null result is treated as a failed download below.
            path = await client.DownloadInstallerAsync(_update, progress, _downloadCts.Token);
        }

        // The form may have been closed and disposed while the download was awaited; returning
        // here avoids touching disposed controls.
        if (IsDisposed)
        {
            return;
        }

        if (path == null)
        {
            Fail(Localization.T("update.download_failed"));
            return;
        }

        SetStatus(Localization.T("update.starting"), Palette.Muted);
        // Switches the bar to marquee for the launch step, which reports no percentage.
        _progress.Marquee = true;

        // Only Started changes Outcome; after a failure the initial decline outcome remains, so
        // closing then still reports a decline.
        switch (LaunchInstaller(path, _update.Sha256))
        {
            case LaunchResult.Started:
                Outcome = UpdateOutcome.InstallerStarted;
                Close();
                break;
            case LaunchResult.Cancelled:
                Fail(Localization.T("update.elevation_cancelled"));
                break;
            default:
                Fail(Localization.T("update.launch_failed"));
                break;
        }
    }

    private void Fail(string message)
    {
        _progress.Marquee = false;
        _progress.Visible = false;
        SetStatus(message, Palette.Danger);
        // Relabels install as retry; clicking it runs InstallAsync again from the start,
        // downloading anew with a fresh CancellationTokenSource.
        _installButton.Text = Localization.T("update.retry");
        _installButton.Enabled = true;
        _laterButton.Enabled = true;
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    // Only a hash-verified installer is allowed to run elevated.
    private enum LaunchResult
    {
        Started,
        Cancelled,
        Failed,
    }

    /// <summary>
    /// Hashes the downloaded file and launches it elevated only when the hash matches; a mismatch,
    /// a missing file or any other error returns Failed, and a declined elevation prompt (Win32
    /// error 1223) returns Cancelled.
    /// </summary>
    private static LaunchResult LaunchInstaller(string path, string expectedSha256)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sha256 = SHA256.Create();
            // The hex digest is lowercased and compared ordinally, so expectedSha256 must be
            // lowercase hex to match.
            if (Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant() != expectedSha256)
            {
                return LaunchResult.Failed;
            }

            // The runas verb needs UseShellExecute and raises the elevation prompt; the installer
            // receives this process's id in the /pid switch.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = $"/update /pid={Environment.ProcessId}",
                UseShellExecute = true,
                Verb = "runas",
            });
            return LaunchResult.Started;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return LaunchResult.Cancelled;
        }
        catch
        {
            return LaunchResult.Failed;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels a running download however the form closes, including after a successful launch
        // when the token is no longer in use.
        _downloadCts?.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the token source together with the form's managed resources.
            _downloadCts?.Dispose();
        }

        base.Dispose(disposing);
    }
}
