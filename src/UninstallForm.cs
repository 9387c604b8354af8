/*
 * Shows an uninstall confirmation dialog and, on confirm, starts the bundled helper elevated,
 * passing this process's id and, when the box is ticked, the roaming and local data directories. A
 * declined or failed elevation re-enables the buttons and shows a message in the status label. A
 * successful launch revokes the stored token if data removal was chosen, then sets
 * UninstallStarted and closes the form.
 */
namespace TorlaVel;

using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Albetro.Shared;

// Confirms the uninstall, then elevates the bundled Uninstall.exe, forwarding the launcher pid and
// the optional /remove-data directives. The helper does the actual removal once we exit.
internal sealed class UninstallForm : TarkForm
{
    private readonly TarkCheckBox _removeData;
    private readonly Label _status;
    private readonly TarkButton _uninstallButton;
    private readonly TarkButton _cancelButton;
    /// <summary>
    /// Session token passed in by the caller; used only to revoke the session when data removal is
    /// chosen, and skipped when null or whitespace.
    /// </summary>
    private readonly string _token;

    // True only when the helper was actually launched. The modal never marks this window
    // DialogResult=OK, so calling code cannot tell "changed my mind" from "helper launched".
    public bool UninstallStarted { get; private set; }

    // The helper ships in the launcher root.
    public static string UninstallerPath => Path.Combine(AppContext.BaseDirectory, "Uninstall.exe");

    public static bool IsAvailable => File.Exists(UninstallerPath);

    public UninstallForm(string token)
    {
        _token = token;
        Text = "TorlaVel";
        ClientSize = new Size(460, 330);
        TopMost = true;

        // An icon that fails to load is ignored and the form keeps its default icon.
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
            Text = Localization.T("uninstall.title"),
            Font = FontHelper.Bender(15f, FontStyle.Bold),
            ForeColor = Palette.Text,
            BackColor = Color.Transparent,
            Location = new Point(84, 26),
            Size = new Size(340, 28),
        };

        var version = new Label
        {
            UseMnemonic = false,
            Text = Localization.T("uninstall.version", AppVersion.Current),
            Font = FontHelper.Bender(9.5f),
            ForeColor = Palette.Muted,
            BackColor = Color.Transparent,
            Location = new Point(84, 54),
            Size = new Size(340, 20),
        };

        var body = new Label
        {
            UseMnemonic = false,
            Text = Localization.T("uninstall.body"),
            Font = FontHelper.Bender(9.5f),
            ForeColor = Palette.Muted,
            BackColor = Color.Transparent,
            Location = new Point(28, 100),
            Size = new Size(404, 40),
        };

        // Unchecked by default, so a plain confirm leaves the data directories in place and does
        // not revoke the token.
        _removeData = new TarkCheckBox(Localization.T("uninstall.remove_data"), Localization.T("uninstall.remove_data_desc"), false)
        {
            Location = new Point(28, 148),
            Size = new Size(404, 48),
        };

        _status = new Label
        {
            UseMnemonic = false,
            Font = FontHelper.Bender(9f),
            ForeColor = Palette.Danger,
            BackColor = Color.Transparent,
            Location = new Point(28, 206),
            Size = new Size(404, 36),
        };

        _cancelButton = new TarkButton(Localization.T("uninstall.cancel"), TarkButtonKind.Secondary)
        {
            Location = new Point(172, 270),
            Size = new Size(116, 38),
        };
        _cancelButton.Click += (_, _) => Close();

        _uninstallButton = new TarkButton(Localization.T("uninstall.confirm"), TarkButtonKind.Primary)
        {
            Location = new Point(296, 270),
            Size = new Size(136, 38),
        };
        _uninstallButton.Click += async (_, _) => await StartAsync();

        Controls.AddRange([close, logo, title, version, body, _removeData, _status, _cancelButton, _uninstallButton]);
        // Only the passive controls (logo, labels, status) go to MakeDraggable; the checkbox and
        // buttons are left out.
        foreach (Control control in new Control[] { logo, title, version, body, _status })
        {
            MakeDraggable(control);
        }

        ApplyDpiScale();
    }

    private async Task StartAsync()
    {
        // Both buttons stay disabled until Fail re-enables them or the form closes, so a second
        // click cannot start another helper while the revoke call is awaited.
        _uninstallButton.Enabled = false;
        _cancelButton.Enabled = false;
        _status.Text = string.Empty;

        bool removeData = _removeData.Checked;
        // Example with data removal: /uninstall-now /pid=1234 /remove-data "/roaming=<roaming
        // dir>" "/local=<local dir>"; each directory switch is quoted whole so a path containing
        // spaces stays one argument.
        var arguments = $"/uninstall-now /pid={Environment.ProcessId}";
        if (removeData)
        {
            arguments += $" /remove-data \"/roaming={AppSettings.RoamingDataDir}\" \"/local={AppSettings.LocalDataDir}\"";
        }

        try
        {
            // The runas verb only works with UseShellExecute and raises the elevation prompt; the
            // call returns without waiting for the helper to finish.
            Process.Start(new ProcessStartInfo
            {
                FileName = UninstallerPath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Win32 error 1223 is what the shell reports when the user declines the elevation
            // prompt, so it gets its own message.
            Fail(Localization.T("uninstall.elevation_cancelled"));
            return;
        }
        catch
        {
            // Any other launch error, such as a missing Uninstall.exe, shows the generic failure
            // message.
            Fail(Localization.T("uninstall.failed"));
            return;
        }

        // Revoke the stored session when the user asked to remove their data.
        if (removeData && !string.IsNullOrWhiteSpace(_token))
        {
            // Runs only after the helper launched, so a declined elevation never revokes the
            // session; CancellationToken.None makes the call uncancellable.
            using var client = new CompanionClient(AppSettings.AccountUrl);
            await client.RevokeAsync(_token, CancellationToken.None);
        }

        UninstallStarted = true;
        Close();
    }

    /// <summary>
    /// Shows the message in the danger-coloured status label and re-enables both buttons so the
    /// user can retry or cancel.
    /// </summary>
    private void Fail(string message)
    {
        _status.Text = message;
        _uninstallButton.Enabled = true;
        _cancelButton.Enabled = true;
    }
}
