using Albetro.Shared;

namespace TorlaVel;

/// <summary>
/// Builds a fixed 320×380 always-on-top sign-in dialog with a logo, a title, a subtitle, a
/// description, a login button and a close button. It reports the choice through DialogResult and
/// LoginClicked. Every coordinate below is given in unscaled pixels, and ApplyDpiScale is called
/// only after all controls exist and are placed.
/// </summary>
internal sealed class LoginForm : TarkForm
{
    public bool LoginClicked { get; private set; }

    public LoginForm()
    {
        Text = "TorlaVel";
        ClientSize = new Size(320, 380);
        TopMost = true;

        // LoadIcon returns null for a missing asset, while a corrupt icon throws and is swallowed
        // here.
        try { Icon = EmbeddedAssetProvider.LoadIcon("Resources/favicon.ico"); } catch { /* title bar falls back to the default icon */ }

        // x = 280 puts the button near the right edge of the 320-pixel-wide client area.
        var closeButton = new TarkCloseButton { Location = new Point(280, 4) };
        closeButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        // x = 124 centres the 72-pixel logo, since (320 − 72) / 2 = 124. If the image asset is
        // missing, LoadImage yields null and the box stays empty.
        var logo = new PictureBox
        {
            Size = new Size(72, 72),
            Location = new Point(124, 60),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = EmbeddedAssetProvider.LoadImage("Resources/logo_white.png")
        };

        var title = CenteredLabel(Localization.T("login.title"), FontHelper.Bender(20, FontStyle.Bold), Palette.Text, 148, 30);
        var subtitle = CenteredLabel(Localization.T("login.subtitle"), FontHelper.Bender(10), Palette.Muted, 180, 20);

        // x = 32 with width 256 leaves equal 32-pixel margins. The login button below uses the
        // same values.
        var description = new Label
        {
            Text = Localization.T("login.description"),
            Font = FontHelper.Bender(9),
            ForeColor = Palette.Muted,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(256, 40),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(32, 220)
        };

        var loginButton = new TarkButton(Localization.T("login.button"), TarkButtonKind.Primary)
        {
            Size = new Size(256, 44),
            Location = new Point(32, 290),
            Font = FontHelper.Bender(11, FontStyle.Bold)
        };
        // LoginClicked is true only for this button. Every other way of closing leaves it false.
        loginButton.Click += (_, _) => { LoginClicked = true; DialogResult = DialogResult.OK; Close(); };

        Controls.AddRange(new Control[] { closeButton, logo, title, subtitle, description, loginButton });

        // Drag by any piece of the chrome.
        foreach (Control chrome in new Control[] { logo, title, subtitle, description })
        {
            MakeDraggable(chrome);
        }

        ApplyDpiScale();
    }

    /// <summary>
    /// Spans the full 320-pixel width from x = 0, so MiddleCenter alignment centres the text on the
    /// form.
    /// </summary>
    private static Label CenteredLabel(string text, Font font, Color color, int top, int height) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        BackColor = Color.Transparent,
        AutoSize = false,
        Size = new Size(320, height),
        TextAlign = ContentAlignment.MiddleCenter,
        Location = new Point(0, top)
    };
}
