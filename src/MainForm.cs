/*
 * Shows a dashboard page and a settings page in the same spot and swaps between them with
 * ShowPage. The tray code pushes state in through the Update, Set and Add methods and listens to
 * the Action events the buttons raise. UpdateGameMode, AddTaskActivity and AddActivity re-post
 * themselves with BeginInvoke when called off the UI thread; the other Update methods and
 * SetScannerBusy set controls directly, so they need the UI thread. The settings editors are
 * filled once from the config passed to the constructor. Saving reloads the config from disk,
 * copies the editors into it, writes it, and then raises the events.
 */
using Albetro.Shared;
using TorlaVel.Scanner;

namespace TorlaVel;

/// <summary>
/// The dashboard the tray opens: profile, connection, game mode, log watcher, item scanner state
/// and recent activity on one page, every setting but the token on the other. It only shows what
/// TrayApplicationContext hands it and raises events for what the user asks.
/// </summary>
internal sealed class MainForm : TarkForm
{
    /// <summary>
    /// The order of each array matches the order of its combo box items, because SaveSettings maps
    /// SelectedIndex straight back into these arrays. For example, a stored ScanMode "accurate"
    /// selects index 1 and is saved back as ScanModes[1]; the first entry is the fallback.
    /// </summary>
    private static readonly string[] Languages = ["en", "ru"];
    private static readonly string[] ScanModes = ["fast", "accurate"];
    private static readonly string[] Overlays = ["minimal", "large"];

    /// <summary>
    /// Each event is raised only from a click handler, so subscribers run on the UI thread.
    /// </summary>
    public event Action? UpdateRequested;
    public event Action? UninstallRequested;
    public event Action? LoginRequested;
    public event Action? DisconnectRequested;
    public event Action? ExitRequested;
    /// <summary>
    /// Both config events carry the instance SaveSettings just wrote to disk, not the one given to
    /// the constructor.
    /// </summary>
    public event Action<UserConfig>? SettingsSaved;
    public event Action<UserConfig>? ScannerSettingsChanged;

    // Settings editors; internal so tests can fill them in.
    internal readonly ComboBox LanguageBox;
    internal readonly TarkCheckBox AutoSyncBox;
    internal readonly TarkCheckBox AutoDeleteBox;
    internal readonly TarkCheckBox AutoMapBox;
    internal readonly TarkCheckBox SoundMatchBox;
    internal readonly TarkCheckBox SoundRaidBox;
    internal readonly TrackBar VolumeBar;
    internal readonly TextBox GameFolderBox;
    internal readonly TarkCheckBox ScannerBox;
    internal readonly TarkCheckBox OnTopBox;
    internal readonly ComboBox ScanModeBox;
    internal readonly ComboBox OverlayBox;
    internal readonly TextBox KeybindBox;

    /// <summary>
    /// Both pages share one location and size; only their Visible flags differ.
    /// </summary>
    private readonly Panel _dashboard = Page();
    private readonly Panel _settings = Page();
    private readonly Label _dashboardTab;
    private readonly Label _settingsTab;
    /// <summary>
    /// Hidden until UpdateAvailableUpdate receives a non-null release; its text is set there.
    /// </summary>
    private readonly TarkButton _updateButton = new("", TarkButtonKind.Primary) { Location = new Point(470, 12), Size = new Size(196, 32), Visible = false };
    /// <summary>
    /// Shown only while UpdateConnectionStatus reports offline.
    /// </summary>
    private readonly TarkButton _loginButton = FlowButton("dashboard.login", TarkButtonKind.Primary);
    private readonly Label _username = Caption(12, 32, 320, 26, FontHelper.Bender(13f, FontStyle.Bold), Palette.Text);
    private readonly Label _profileDetails = Caption(12, 58, 320, 20);
    private readonly Label _connection = Caption(12, 112, 320, 20, color: Palette.Text);
    private readonly Label _gameMode = Caption(12, 166, 320, 20, color: Palette.Text);
    private readonly Label _logStatus = Caption(12, 220, 320, 20, color: Palette.Text);
    private readonly Label _logFolder = Caption(12, 240, 320, 20);
    private readonly Label _scannerLine = Caption(12, 294, 320, 40);
    private readonly TarkProgress _scannerProgress = new() { Location = new Point(12, 320), Size = new Size(320, 4), Visible = false };
    private readonly ListBox _activity;
    /// <summary>
    /// Kept in step with VolumeBar by its ValueChanged handler.
    /// </summary>
    private readonly Label _volumeValue = Caption(316, 350, 40, 24, color: Palette.Text);
    private readonly Label _saveStatus = Caption(12, 452, 380, 24);

    /// <summary>
    /// The config is read here only to fill the editors; later saves load a fresh copy instead of
    /// reusing this one.
    /// </summary>
    public MainForm(UserConfig config)
    {
        Text = "TorlaVel";
        ClientSize = new Size(720, 560);
        // If the embedded icon cannot be loaded, the form keeps the default icon.
        try { Icon = EmbeddedAssetProvider.LoadIcon("Resources/favicon.ico"); } catch { /* default icon */ }

        var logo = new PictureBox
        {
            Size = new Size(28, 28),
            Location = new Point(20, 14),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = EmbeddedAssetProvider.LoadImage("Resources/logo_white.png"),
        };
        var title = Caption(56, 14, 130, 28, FontHelper.Bender(14f, FontStyle.Bold), Palette.Text, Localization.T("app.title"));
        _dashboardTab = Tab("dashboard.tab", 200);
        _settingsTab = Tab("settings.tab", 330);
        _dashboardTab.Click += (_, _) => ShowPage(settings: false);
        _settingsTab.Click += (_, _) => ShowPage(settings: true);
        _updateButton.Click += (_, _) => UpdateRequested?.Invoke();
        // The dashboard hides to the tray; the activity list survives until the app exits.
        var close = new TarkCloseButton { Location = new Point(680, 4) };
        close.Click += (_, _) => Hide();
        var rule = new Panel { Location = new Point(0, 56), Size = new Size(720, 1), BackColor = Palette.Border };

        // Dashboard page.
        _activity = new ListBox
        {
            Location = new Point(360, 36),
            Size = new Size(336, 388),
            BorderStyle = BorderStyle.None,
            BackColor = Palette.Surface,
            ForeColor = Palette.Text,
            IntegralHeight = false,
            DrawMode = DrawMode.OwnerDrawVariable,
        };
        // Each line wraps under its time stamp, so long entries stay readable.
        _activity.MeasureItem += (_, e) => e.ItemHeight = Math.Min(255, TextRenderer.MeasureText(
            (((string, string))_activity.Items[e.Index]).Item2, _activity.Font,
            new Size(_activity.ClientSize.Width - 62, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 6);
        // Each item is a (time, text) tuple that AddActivity inserts. MeasureItem and DrawItem
        // cast it back, and both reserve 62 pixels: the 56-pixel time column plus a 6-pixel
        // margin. This keeps the measured height matching the drawn text.
        _activity.DrawItem += (_, e) => DrawActivity(e);
        var buttons = new FlowLayoutPanel { Location = new Point(12, 444), Size = new Size(560, 40), BackColor = Color.Transparent };
        var disconnect = FlowButton("dashboard.disconnect", TarkButtonKind.Secondary);
        var uninstall = FlowButton("dashboard.uninstall", TarkButtonKind.Secondary);
        // The uninstall button appears only when UninstallForm.IsAvailable is true at construction
        // time.
        uninstall.Visible = UninstallForm.IsAvailable;
        var exit = new TarkButton(Localization.T("dashboard.exit"), TarkButtonKind.Secondary) { Location = new Point(576, 444), Size = new Size(120, 36) };
        _loginButton.Click += (_, _) => LoginRequested?.Invoke();
        disconnect.Click += (_, _) => DisconnectRequested?.Invoke();
        uninstall.Click += (_, _) => UninstallRequested?.Invoke();
        exit.Click += (_, _) => ExitRequested?.Invoke();
        // The flow panel leaves no gap for a hidden control, so when the login button hides,
        // disconnect and uninstall move left.
        buttons.Controls.AddRange([_loginButton, disconnect, uninstall]);
        _dashboard.Controls.AddRange(
        [
            Header("dashboard.profile", 12, 12), _username, _profileDetails,
            Header("dashboard.connection", 12, 92), _connection,
            Header("dashboard.game_mode", 12, 146), _gameMode,
            Header("dashboard.log_watcher", 12, 200), _logStatus, _logFolder,
            Header("dashboard.scanner", 12, 274), _scannerProgress, _scannerLine,
            Header("dashboard.activity", 360, 12), _activity, buttons, exit,
        ]);

        // Settings page.
        LanguageBox = Choice(Languages, "settings.languages.", config.Language, 138, 34);
        // Each check box takes its caption from the key and its description from the key with
        // "_desc" appended.
        AutoSyncBox = Check("settings.auto_sync", config.AutoSyncTasks, 12, 74);
        AutoDeleteBox = Check("settings.auto_delete", config.AutoDeleteScreenshots, 12, 122);
        AutoMapBox = Check("settings.auto_map", config.AutoMapTracking, 12, 170);
        SoundMatchBox = Check("settings.sound_match", config.SoundMatchFound, 12, 250);
        SoundRaidBox = Check("settings.sound_raid", config.SoundRaidStarting, 12, 298);
        VolumeBar = new TrackBar
        {
            Location = new Point(130, 346),
            Size = new Size(180, 30),
            Minimum = 0,
            Maximum = 100,
            TickStyle = TickStyle.None,
            BackColor = Palette.Background,
            Value = Math.Max(0, Math.Min(100, config.SoundVolume)),
        };
        // Value was set in the initializer before this handler was attached, so the next line
        // writes the starting percentage by hand.
        VolumeBar.ValueChanged += (_, _) => _volumeValue.Text = VolumeBar.Value + "%";
        _volumeValue.Text = VolumeBar.Value + "%";
        // A null game folder shows as an empty box.
        GameFolderBox = Input(config.GameFolder, 372, 58, 228);
        var browse = new TarkButton(Localization.T("settings.browse"), TarkButtonKind.Secondary) { Location = new Point(608, 56), Size = new Size(88, 28) };
        browse.Click += (_, _) => BrowseGameFolder();
        ScannerBox = Check("settings.scanner_enabled", config.ItemScannerEnabled, 372, 130);
        OnTopBox = Check("settings.overlay_on_top", config.OverlayAlwaysOnTop, 372, 178);
        ScanModeBox = Choice(ScanModes, "settings.scan_modes.", config.ScanMode, 510, 230);
        OverlayBox = Choice(Overlays, "settings.overlays.", config.OverlayType, 510, 266);
        // The keybind is free text; it is parsed only when the user saves.
        KeybindBox = Input(config.ScanKeybind, 510, 302, 186);
        var save = new TarkButton(Localization.T("settings.save"), TarkButtonKind.Primary) { Location = new Point(560, 444), Size = new Size(136, 36) };
        save.Click += (_, _) => OnSaveClicked();
        _settings.Controls.AddRange(
        [
            Header("settings.general", 12, 12), Caption(12, 38, 120, 22, color: Palette.Text, text: Localization.T("settings.language")), LanguageBox,
            AutoSyncBox, AutoDeleteBox, AutoMapBox,
            Header("settings.sounds", 12, 226), SoundMatchBox, SoundRaidBox,
            Caption(12, 350, 116, 22, color: Palette.Text, text: Localization.T("settings.volume")), VolumeBar, _volumeValue,
            Header("settings.game", 372, 12), Caption(372, 34, 324, 20, text: Localization.T("settings.game_folder")), GameFolderBox, browse,
            Header("settings.scanner", 372, 106), ScannerBox, OnTopBox,
            Caption(372, 234, 136, 22, color: Palette.Text, text: Localization.T("settings.scan_mode")), ScanModeBox,
            Caption(372, 270, 136, 22, color: Palette.Text, text: Localization.T("settings.overlay")), OverlayBox,
            Caption(372, 306, 136, 22, color: Palette.Text, text: Localization.T("settings.keybind")), KeybindBox,
            Caption(510, 330, 186, 36, text: Localization.T("settings.keybind_hint")),
            _saveStatus, save,
        ]);

        // Both pages are added at the same spot; ShowPage decides which one is visible.
        Controls.AddRange([logo, title, _dashboardTab, _settingsTab, _updateButton, close, rule, _dashboard, _settings]);
        foreach (Control chrome in new Control[] { logo, title })
        {
            MakeDraggable(chrome);
        }

        MakeDraggable(this);
        // Starts in the empty state: offline with the login button visible, no log watching,
        // unknown game mode, profile placeholder, dashboard page showing.
        UpdateConnectionStatus(false);
        UpdateLogWatcherStatus(false, null);
        UpdateGameMode(null);
        UpdateProfile(null);
        ShowPage(settings: false);
        ApplyDpiScale();
    }

    public void UpdateAvailableUpdate(UpdateInfo? update)
    {
        // A null release hides the button; the old label stays but is not visible.
        _updateButton.Visible = update is not null;
        if (update is not null) _updateButton.Text = Localization.T("dashboard.update", update.Version);
    }

    /// <summary>Null means no mode detected yet; any other mode is labelled as TrayApplicationContext does.</summary>
    public void UpdateGameMode(string? gameMode)
    {
        // When called off the UI thread, the same call is queued onto it and this one returns
        // without touching the label.
        if (InvokeRequired) { BeginInvoke(() => UpdateGameMode(gameMode)); return; }
        _gameMode.Text = gameMode is null ? Localization.T("dashboard.mode_unknown") : TrayApplicationContext.GameModeLabel(gameMode);
    }

    /// <summary>Null shows the placeholder until the profile loads.</summary>
    public void UpdateProfile(CompanionProfile? profile)
    {
        _username.Text = profile?.Username ?? Localization.T("dashboard.profile_loading");
        // RegisteredAt is parsed with the current culture and shown as a short date; a string that
        // does not parse is shown as it came.
        _profileDetails.Text = profile is null
            ? string.Empty
            : Localization.T("dashboard.profile_details", profile.LoginType,
                DateTime.TryParse(profile.RegisteredAt, out var registered) ? registered.ToString("d") : profile.RegisteredAt);
    }

    public void UpdateConnectionStatus(bool connected)
    {
        // Green "connected" hides the login button; red "offline" shows it.
        _connection.Text = Localization.T(connected ? "dashboard.connected" : "dashboard.offline");
        _connection.ForeColor = connected ? Palette.Success : Palette.Danger;
        _loginButton.Visible = !connected;
    }

    public void UpdateLogWatcherStatus(bool watching, string? folder)
    {
        _logStatus.Text = Localization.T(watching ? "dashboard.log_watching" : "dashboard.log_not_watching");
        _logStatus.ForeColor = watching ? Palette.Success : Palette.Muted;
        // A null folder shows the localized no-folder text, whether or not watching.
        _logFolder.Text = folder ?? Localization.T("dashboard.log_no_folder");
    }

    /// <summary>
    /// Busy shows its text with a bar (a marquee while the fraction is unknown); otherwise the
    /// error, if any, shows in the danger colour; both null clears the line.
    /// </summary>
    public void SetScannerBusy(ScannerBusy? busy, string? error = null)
    {
        // Busy text wins over the error. With both null, the line is empty, so the danger colour
        // set below shows nothing.
        _scannerLine.Text = busy?.Text ?? error ?? string.Empty;
        _scannerLine.ForeColor = busy is null ? Palette.Danger : Palette.Muted;
        _scannerProgress.Visible = busy is not null;
        // An unknown fraction runs the bar as a marquee with value 0; a known fraction, for
        // example 0.4, fills 40 percent.
        _scannerProgress.Marquee = busy is not null && busy.Fraction is null;
        _scannerProgress.Value = (float)(busy?.Fraction ?? 0);
    }

    public void AddTaskActivity(string name, string? gameMode)
    {
        if (InvokeRequired) { BeginInvoke(() => AddTaskActivity(name, gameMode)); return; }
        // The label comes from TrayApplicationContext.GameModeLabel, which receives the game mode
        // even when it is null.
        AddActivity(Localization.T("dashboard.task_synced", name, TrayApplicationContext.GameModeLabel(gameMode)));
    }

    /// <summary>Newest first, each line stamped with the local time; called from any thread.</summary>
    public void AddActivity(string text)
    {
        if (InvokeRequired) { BeginInvoke(() => AddActivity(text)); return; }
        // Insert at index 0 puts the newest entry on top; the stamp is the local hour and minute.
        _activity.Items.Insert(0, (DateTime.Now.ToString("HH:mm"), text));
    }

    public void BringToForeground()
    {
        Show();
        // A minimized window is restored before Activate, otherwise it would stay on the taskbar.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Writes the editors into a freshly loaded config and saves it, switches the UI language,
    /// and raises SettingsSaved, plus ScannerSettingsChanged when a scanner setting differs from
    /// the saved one. An unparsable keybind saves nothing and returns false.
    /// </summary>
    internal bool SaveSettings()
    {
        // The keybind is checked first, so an invalid entry leaves the file on disk and every
        // setting untouched.
        if (!Keybind.TryParse(KeybindBox.Text, out var keybind)) return false;

        var config = UserConfig.Load();
        // Compared with what is on disk, so a scanner the app switched off after a failed start
        // counts as changed when the user saves it on again.
        var scannerBefore = ScannerState(config);
        // SelectedIndex is always a valid index here: Choice sets it to 0 or higher, and
        // DropDownList boxes accept no typed text.
        config.Language = Languages[LanguageBox.SelectedIndex];
        config.AutoSyncTasks = AutoSyncBox.Checked;
        config.AutoDeleteScreenshots = AutoDeleteBox.Checked;
        config.AutoMapTracking = AutoMapBox.Checked;
        config.SoundMatchFound = SoundMatchBox.Checked;
        config.SoundRaidStarting = SoundRaidBox.Checked;
        config.SoundVolume = VolumeBar.Value;
        // Blank or whitespace-only input is stored as null; anything else is trimmed.
        config.GameFolder = string.IsNullOrWhiteSpace(GameFolderBox.Text) ? null : GameFolderBox.Text.Trim();
        config.ItemScannerEnabled = ScannerBox.Checked;
        config.ScanMode = ScanModes[ScanModeBox.SelectedIndex];
        config.OverlayType = Overlays[OverlayBox.SelectedIndex];
        // The keybind is stored in its ToString form, and the box is rewritten with that form
        // below, so the user sees the normalized combo.
        config.ScanKeybind = keybind!.ToString();
        config.OverlayAlwaysOnTop = OnTopBox.Checked;
        config.Save();

        KeybindBox.Text = config.ScanKeybind;
        Localization.CurrentLanguage = config.Language;
        SettingsSaved?.Invoke(config);
        // ScannerState parses the keybind on both sides before comparing. Two spellings that parse
        // to equal keybinds therefore do not count as a scanner change, while any difference in
        // mode, overlay, enabled flag or on-top flag does.
        if (ScannerState(config) != scannerBefore) ScannerSettingsChanged?.Invoke(config);
        return true;
    }

    private void OnSaveClicked()
    {
        // A successful save shows the saved note. A failed one clears it and explains the rejected
        // keybind in a warning box that quotes the typed text.
        if (SaveSettings())
        {
            _saveStatus.Text = Localization.T("settings.saved");
            return;
        }

        _saveStatus.Text = string.Empty;
        MessageBox.Show(this, Localization.T("settings.keybind_invalid", KeybindBox.Text), "TorlaVel",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void BrowseGameFolder()
    {
        // The dialog opens at whatever path is currently typed in the box.
        using var dialog = new FolderBrowserDialog { Description = Localization.T("settings.game_folder"), SelectedPath = GameFolderBox.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) GameFolderBox.Text = dialog.SelectedPath;
    }

    private void DrawActivity(DrawItemEventArgs e)
    {
        // DrawItem can be called with index -1, such as for an empty list; there is no tuple to
        // draw then.
        if (e.Index < 0) return;
        var (time, text) = ((string, string))_activity.Items[e.Index];
        var bounds = e.Bounds;
        // The whole row is repainted first. The time goes in a 48-pixel column at x+8, and the
        // wrapped text starts at x+56 with 62 pixels taken off the width, matching MeasureItem.
        using (var background = new SolidBrush(Palette.Surface)) e.Graphics.FillRectangle(background, bounds);
        TextRenderer.DrawText(e.Graphics, time, _activity.Font, new Rectangle(bounds.X + 8, bounds.Y + 3, 48, bounds.Height),
            Palette.Muted, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, text, _activity.Font, new Rectangle(bounds.X + 56, bounds.Y + 3, bounds.Width - 62, bounds.Height),
            Palette.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Switching tabs clears the save status, so an old "saved" note does not linger; the active
    /// tab turns gold.
    /// </summary>
    private void ShowPage(bool settings)
    {
        _dashboard.Visible = !settings;
        _settings.Visible = settings;
        _dashboardTab.ForeColor = settings ? Palette.Muted : Palette.Gold;
        _settingsTab.ForeColor = settings ? Palette.Gold : Palette.Muted;
        _saveStatus.Text = string.Empty;
    }

    /// <summary>
    /// This tuple is every setting that counts as a scanner change for ScannerSettingsChanged; the
    /// keybind is parsed with ParseOrDefault, so a bad stored value still compares.
    /// </summary>
    private static (bool, string, string, Keybind, bool) ScannerState(UserConfig config) =>
        (config.ItemScannerEnabled, config.ScanMode, config.OverlayType, Keybind.ParseOrDefault(config.ScanKeybind), config.OverlayAlwaysOnTop);

    /// <summary>
    /// Pages start at y 57, just under the one-pixel rule at y 56.
    /// </summary>
    private static Panel Page() => new() { Location = new Point(12, 57), Size = new Size(696, 490), BackColor = Color.Transparent };

    /// <summary>
    /// UseMnemonic is off, so an ampersand in a name shows as typed; AutoEllipsis cuts text that
    /// overflows the fixed size.
    /// </summary>
    private static Label Caption(int x, int y, int width, int height, Font? font = null, Color? color = null, string text = "") => new()
    {
        Text = text,
        UseMnemonic = false,
        AutoSize = false,
        AutoEllipsis = true,
        Font = font ?? FontHelper.Bender(9f),
        ForeColor = color ?? Palette.Muted,
        BackColor = Color.Transparent,
        Location = new Point(x, y),
        Size = new Size(width, height),
    };

    /// <summary>
    /// Headers are the localized text uppercased with invariant rules, in bold gold.
    /// </summary>
    private static Label Header(string key, int x, int y) =>
        Caption(x, y, 320, 18, FontHelper.Bender(8.5f, FontStyle.Bold), Palette.Gold, Localization.T(key).ToUpperInvariant());

    private static Label Tab(string key, int x)
    {
        var tab = Caption(x, 18, 124, 24, FontHelper.Bender(10.5f, FontStyle.Bold), Palette.Muted, Localization.T(key));
        tab.Cursor = Cursors.Hand;
        return tab;
    }

    /// <summary>
    /// The 10-pixel right margin spaces the buttons inside the flow panel.
    /// </summary>
    private static TarkButton FlowButton(string key, TarkButtonKind kind) =>
        new(Localization.T(key), kind) { Size = new Size(130, 36), Margin = new Padding(0, 0, 10, 0) };

    private static TarkCheckBox Check(string key, bool value, int x, int y) =>
        new(Localization.T(key), Localization.T(key + "_desc"), value) { Location = new Point(x, y), Size = new Size(324, 44) };

    private static ComboBox Choice(string[] values, string keyPrefix, string current, int x, int y)
    {
        var box = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Palette.Surface,
            ForeColor = Palette.Text,
            Location = new Point(x, y),
            Width = 186,
        };
        // Item texts are the localized prefix plus value, in the same order as the values array,
        // which SaveSettings relies on.
        box.Items.AddRange(values.Select(value => (object)Localization.T(keyPrefix + value)).ToArray());
        // An unknown stored value shows the first choice, which is the default.
        box.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
        return box;
    }

    /// <summary>
    /// A null text shows as an empty box.
    /// </summary>
    private static TextBox Input(string? text, int x, int y, int width) => new()
    {
        Text = text ?? string.Empty,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Palette.Surface,
        ForeColor = Palette.Text,
        Location = new Point(x, y),
        Width = width,
    };
}
