/*
 * Shows a topmost 400x250 splash window with a logo, a title, a subtitle and a thin progress bar,
 * and keeps it out of the taskbar. Two WinForms timers drive it: one moves the bar forward every
 * 30 ms, and the other closes the form after 2 seconds with DialogResult.OK. Both timers belong to
 * the form and are disposed with it.
 */
using Albetro.Shared;

namespace TorlaVel;

internal sealed class SplashForm : TarkForm
{
    private readonly System.Windows.Forms.Timer _closeTimer;
    private readonly System.Windows.Forms.Timer _progressTimer;

    public SplashForm()
    {
        Text = "TorlaVel";
        ClientSize = new Size(400, 250);
        TopMost = true;
        ShowInTaskbar = false;

        var logo = new PictureBox
        {
            Size = new Size(100, 100),
            Location = new Point(150, 30),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = EmbeddedAssetProvider.LoadImage("Resources/logo_white.png"),
        };
        var title = new Label
        {
            Text = Localization.T("app.title"),
            Font = FontHelper.Bender(22, FontStyle.Bold),
            ForeColor = Palette.Text,
            BackColor = Color.Transparent,
            AutoSize = false, Size = new Size(400, 34),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, 138),
        };
        // Outside the live environment, the subtitle gets a space and the environment name in
        // upper case added to its end.
        var sub = new Label
        {
            Text = Localization.T("app.subtitle") + (AppSettings.IsLive ? "" : " " + AppSettings.EnvName.ToUpperInvariant()),
            Font = FontHelper.Bender(10),
            ForeColor = Palette.Muted,
            BackColor = Color.Transparent,
            AutoSize = false, Size = new Size(400, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, 172),
        };
        var progress = new TarkProgress { Location = new Point(50, 220), Size = new Size(300, 4) };
        Controls.AddRange(new Control[] { logo, title, sub, progress });
        ApplyDpiScale();

        // Fake indeterminate progress — it just animates until we close
        _progressTimer = new System.Windows.Forms.Timer { Interval = 30 };
        _progressTimer.Tick += (_, _) =>
        {
            // Over the 2-second life of the form this is about 66 ticks, which adds about 0.99 to
            // the bar's value.
            progress.Value = progress.Value + 0.015f;
        };
        _progressTimer.Start();

        _closeTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _closeTimer.Tick += (_, _) =>
        {
            // Both timers are stopped before Close, so neither one ticks again while the form is
            // closing.
            _closeTimer.Stop();
            _progressTimer.Stop();
            DialogResult = DialogResult.OK;
            Close();
        };
        _closeTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // The timers are not in a components container, so they are disposed here, and only on the
        // disposing path.
        if (disposing) { _closeTimer.Dispose(); _progressTimer.Dispose(); }
        base.Dispose(disposing);
    }
}
