namespace TorlaVel.Tests;

public sealed class UiTests
{
    [Fact]
    public void Localization_ShippedCatalogs_TranslateThenFallBackToEnglishThenToTheKey()
    {
        var language = Localization.CurrentLanguage;
        try
        {
            Localization.CurrentLanguage = "ru";
            Assert.Equal("Сохранить", Localization.T("settings.save"));
            Assert.Equal("Новая версия 1.5.0 · установлена 1.4.0", Localization.T("update.versions", "1.5.0", "1.4.0"));
            // Language names are the same in both languages, so ru leaves them to English.
            Assert.Equal("English", Localization.T("settings.languages.en"));
            Assert.Equal("no.such.key", Localization.T("no.such.key"));

            Localization.CurrentLanguage = "en";
            Assert.Equal("Save", Localization.T("settings.save"));
            Assert.Equal("Version 2.0 is available.", Localization.T("tray.balloon.update_available", "2.0"));
        }
        finally
        {
            Localization.CurrentLanguage = language;
        }
    }

    [Fact]
    public void MainForm_SaveSettings_SavesAReloadedConfigAndRaisesTheEvents()
    {
        var language = Localization.CurrentLanguage;
        var path = Path.Combine(AppSettings.RoamingDataDir, "config.json");
        try
        {
            new UserConfig { Token = "tok", SoundVolume = 30 }.Save();
            using var form = new MainForm(UserConfig.Load());
            var saved = new List<UserConfig>();
            var scanner = new List<UserConfig>();
            form.SettingsSaved += saved.Add;
            form.ScannerSettingsChanged += scanner.Add;

            // No scanner setting changed: only SettingsSaved; the token, not on the form, is kept.
            form.LanguageBox.SelectedIndex = 1;
            form.VolumeBar.Value = 55;
            form.GameFolderBox.Text = " /games/eft ";
            Assert.True(form.SaveSettings());
            var first = Assert.Single(saved);
            Assert.Empty(scanner);
            Assert.Equal(("ru", 55, "/games/eft"), (first.Language, first.SoundVolume, first.GameFolder));
            var stored = UserConfig.Load();
            Assert.Equal(("tok", "ru", 55, "/games/eft"), (stored.Token, stored.Language, stored.SoundVolume, stored.GameFolder));
            Assert.Equal("ru", Localization.CurrentLanguage);

            // A scanner change raises both events; the keybind is stored in its canonical form.
            form.ScannerBox.Checked = true;
            form.ScanModeBox.SelectedIndex = 1;
            form.KeybindBox.Text = "ctrl + f5";
            Assert.True(form.SaveSettings());
            var changed = Assert.Single(scanner);
            Assert.Same(saved[1], changed);
            Assert.Equal((true, "accurate", "Ctrl+F5"), (changed.ItemScannerEnabled, changed.ScanMode, changed.ScanKeybind));
            Assert.Equal("Ctrl+F5", UserConfig.Load().ScanKeybind);

            // Saving the same scanner settings again is not a scanner change...
            Assert.True(form.SaveSettings());
            Assert.Equal((3, 1), (saved.Count, scanner.Count));
            // ...but it is once the app has switched the scanner off on disk after a failed start.
            var off = UserConfig.Load();
            off.ItemScannerEnabled = false;
            off.Save();
            Assert.True(form.SaveSettings());
            Assert.Equal((4, 2), (saved.Count, scanner.Count));
            Assert.True(scanner[1].ItemScannerEnabled);

            // An unusable keybind (a bare left click) saves nothing and raises nothing.
            form.KeybindBox.Text = "MouseLeft";
            form.VolumeBar.Value = 10;
            Assert.False(form.SaveSettings());
            Assert.Equal((4, 2), (saved.Count, scanner.Count));
            Assert.Equal((55, "Ctrl+F5"), (UserConfig.Load().SoundVolume, UserConfig.Load().ScanKeybind));
        }
        finally
        {
            Localization.CurrentLanguage = language;
            File.Delete(path);
        }
    }
}
