/*
 * Runs the tray side of the companion app: it owns the notification-area icon and menu, does the
 * startup checks, and drives pairing, the live server connection, log and screenshot watching, the
 * item scanner and task syncing. The constructor loads the user config, builds the menu, starts
 * watching for files dropped by another process, and then runs the blocking startup sequence that
 * decides between an update dialog, shutdown, token handling, normal start or login. Events from
 * watchers and the live connection arrive on other threads and are posted to the captured UI
 * context before they touch shared fields. Completed tasks are queued and flushed to the server
 * whenever the connection is up. Every shutdown path stops the watchers and the live connection,
 * then disposes the forms and the icon.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorlaVel.Scanner;

namespace TorlaVel;

/// <summary>Tray ApplicationContext that manages tray icon + API state.</summary>
internal sealed class TrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Loaded once for the whole process; when the embedded icon can't be read, the stock
        /// application icon is used instead.
        /// </summary>
        private static readonly System.Drawing.Icon AppIcon = LoadAppIcon();
        private readonly NotifyIcon _trayIcon;
        private UserConfig _userConfig;
        private CompanionClient? _client;
        private LiveConnection? _live;
        private FileSystemWatcher? _pendingWatcher;
        /// <summary>
        /// Another process may write a token into this file; the directory watcher picks it up and
        /// ProcessPendingFiles reads it and deletes it.
        /// </summary>
        private static readonly string PendingAuthFile = Path.Combine(AppSettings.RoamingDataDir, "pending_auth.txt");
        /// <summary>
        /// Context that callbacks from watcher and live-connection threads are posted to, so fields
        /// and forms are only touched on the UI thread.
        /// </summary>
        private readonly SynchronizationContext _ui;
        /// <summary>
        /// Guards ShowLoginDialog against a second login dialog; it is cleared in a finally block
        /// and reset by hand before a forced re-login.
        /// </summary>
        private bool _loginFlowActive;
        private bool _isConnected;
        private bool _updateDialogOpen;
        /// <summary>
        /// The most recent update offer from startup or from the server, or null when none is
        /// pending; the main form reads it to offer an update.
        /// </summary>
        private UpdateInfo? _availableUpdate;
        private MainForm? _mainForm;
        private LogWatcher? _logWatcher;
        private ScreenshotWatcher? _screenshotWatcher;
        private string? _currentGameMode;
        private ItemScannerService? _scanner;
        private CancellationTokenSource? _scannerStart;
        /// <summary>
        /// True while StartScannerAsync is running, so settings changes and repeated calls don't
        /// start a second load.
        /// </summary>
        private bool _scannerStarting;
        /// <summary>
        /// Completed task IDs waiting to be sent; the queue is filled from log events and drained
        /// by FlushPendingTasksAsync, which puts failed batches back.
        /// </summary>
        private readonly ConcurrentQueue<PendingTask> _pendingTasks = new();
        /// <summary>
        /// Lets one flush run at a time so two flushes can't send the same dequeued tasks.
        /// </summary>
        private readonly SemaphoreSlim _flushLock = new(1, 1);
        private readonly ToolStripMenuItem _statusItem;
        private readonly ToolStripMenuItem _loginItem;
        private readonly ToolStripMenuItem _disconnectItem;
        /// <summary>
        /// 0 until ShutdownApplication runs, then 1; it is an int so Interlocked.Exchange can set
        /// it atomically, and handlers check it to ignore late events.
        /// </summary>
        private int _shutdownRequested;
        private bool _uninstallDialogOpen;

        /// <summary>
        /// The order matters: the language is set before any menu text is looked up, and _ui is
        /// captured before the pending-file monitor can post to it. ShowSplashThenStart blocks, so
        /// the constructor returns only after the startup path has run.
        /// </summary>
        public TrayApplicationContext(string? protocolToken = null)
        {
            _userConfig = UserConfig.Load();
            Localization.CurrentLanguage = _userConfig.Language;

            _statusItem = new ToolStripMenuItem(Localization.T("tray.status.offline")) { Enabled = false, ForeColor = System.Drawing.Color.Gray };
            _loginItem = new ToolStripMenuItem(Localization.T("tray.login"), null, OnLoginClicked);
            _disconnectItem = new ToolStripMenuItem(Localization.T("tray.disconnect"), null, OnDisconnectClicked) { Visible = false };

            var exitItem = new ToolStripMenuItem(Localization.T("tray.exit"), null, OnExitClicked);

            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add(_statusItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(_loginItem);
            contextMenu.Items.Add(_disconnectItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(exitItem);

            _trayIcon = new NotifyIcon
            {
                Icon = AppIcon,
                Text = "TorlaVel",
                ContextMenuStrip = contextMenu,
                Visible = true
            };
            _trayIcon.DoubleClick += OnTrayDoubleClick;

            // When no context is installed yet on this thread, a Windows Forms context is created
            // so posted callbacks still run on this thread's message loop.
            _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            StartPendingAuthMonitor();

            ShowSplashThenStart(protocolToken);
        }

        /// <summary>
        /// The update check, API health check and website ping run in the background while the
        /// splash is shown modally. The decisions then run in a fixed order: a mandatory update
        /// stops startup, an unreachable service ends the app, a protocol token pairs the device, a
        /// saved pairing starts all services, and with neither the login dialog opens.
        /// </summary>
        private void ShowSplashThenStart(string? protocolToken)
        {
            UpdateInfo? startupUpdate = null;
            var websiteAvailable = false;
            var apiAvailable = false;
            // The three locals are written inside this task and read only after the GetResult wait
            // below; any exception from the checks is rethrown there.
            var checkTask = Task.Run(async () =>
            {
                RemoveLegacyUpdateFolder();
                using var apiClient = new ApiClient();
                // The update and health requests are started before the website ping is awaited,
                // so all three run at the same time.
                var updateTask = apiClient.CheckForUpdateAsync(_userConfig.Language);
                var apiPingTask = apiClient.HealthCheckAsync();
                using var startupClient = new CompanionClient(AppSettings.WebsiteUrl);
                websiteAvailable = await startupClient.PingAsync();
                apiAvailable = await apiPingTask;
                startupUpdate = await updateTask;
            });
            using (var splash = new SplashForm())
            {
                // ShowDialog blocks until the splash closes; the background checks keep running
                // meanwhile.
                splash.ShowDialog();
            }
            checkTask.GetAwaiter().GetResult();
            if (startupUpdate != null)
            {
                _availableUpdate = startupUpdate;
                if (startupUpdate.Mandatory)
                {
                    ShowUpdateDialog(startupUpdate);
                    // The method returns whatever the update dialog outcome was, so after a
                    // mandatory update offer nothing else is started.
                    return;
                }
            }

            var unavailable = new List<string>();
            // For example, if only the website ping fails, the message lists one entry and the app
            // shuts down without starting any services.
            if (!websiteAvailable) unavailable.Add("Tarkalyzer Website");
            if (!apiAvailable) unavailable.Add("Tarkalyzer API");
            if (unavailable.Count > 0)
            {
                ShutdownBecauseServicesUnavailable(unavailable);
                return;
            }

            if (!string.IsNullOrWhiteSpace(protocolToken))
            {
                HandleAuthToken(protocolToken);
            }
            else if (_userConfig.IsPaired)
            {
                StartLive();
                StartLogWatcher();
                ShowMainForm();
                _ = RefreshProfileAsync();
                // The scanner is started only on this saved-pairing path; the protocol-token path
                // in HandleAuthToken does not start it.
                if (_userConfig.ItemScannerEnabled) _ = StartScannerAsync();
            }
            else
            {
                ShowLoginDialog();
            }
        }

        /// <summary>
        /// Shows the update form modally once at a time; a second request while it is open is
        /// dropped. The flag is reset in finally, so an exception from the form cannot leave
        /// updates blocked for good.
        /// </summary>
        private void ShowUpdateDialog(UpdateInfo update)
        {
            if (_updateDialogOpen) return;
            _updateDialogOpen = true;
            UpdateOutcome outcome;
            try
            {
                using var updateForm = new UpdateForm(update);
                updateForm.ShowDialog();
                outcome = updateForm.Outcome;
            }
            finally
            {
                _updateDialogOpen = false;
            }

            // Every outcome except DeclinedSnooze ends the app, including when the dialog is closed in
            // some other way.
            if (outcome != UpdateOutcome.DeclinedSnooze)
                ShutdownApplication();
        }

        /// <summary>
        /// Handles an update pushed over the live connection after shutdown has begun is excluded.
        /// A null push clears the offer. A new version gets a balloon once: when the stored offer
        /// is null and the push is version X, null differs from X, so a balloon shows; a second
        /// push of X shows none. A mandatory push always opens the dialog.
        /// </summary>
        private void OnUpdatePushed(UpdateInfo? update)
        {
            if (_shutdownRequested == 1) return;
            var isNewVersion = update != null && _availableUpdate?.Version != update.Version;
            _availableUpdate = update;
            _mainForm?.UpdateAvailableUpdate(update);
            if (update == null) return;
            if (update.Mandatory)
            {
                ShowUpdateDialog(update);
            }
            else if (isNewVersion)
            {
                _trayIcon.ShowBalloonTip(5000, "TorlaVel", Localization.T("tray.balloon.update_available", update.Version), ToolTipIcon.Info);
            }
        }

        private void OnUpdateRequested()
        {
            if (_availableUpdate != null)
                ShowUpdateDialog(_availableUpdate);
        }

        /// <summary>
        /// Opens the uninstall form unless it is already open or the form reports that it can't
        /// run. The stored token is passed to the form, and the app shuts down only if the form
        /// says the uninstall started.
        /// </summary>
        private void ShowUninstallDialog()
        {
            if (_uninstallDialogOpen || !UninstallForm.IsAvailable) return;
            _uninstallDialogOpen = true;
            bool started;
            try
            {
                using var form = new UninstallForm(_userConfig.Token);
                form.ShowDialog();
                started = form.UninstallStarted;
            }
            finally
            {
                _uninstallDialogOpen = false;
            }
            if (started) ShutdownApplication();
        }

        /// <summary>
        /// Deletes the two update folders with their contents. A failure on one path is ignored and
        /// does not stop the other path from being tried.
        /// </summary>
        private static void RemoveLegacyUpdateFolder()
        {
            var paths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVel", "updates"),
                Path.Combine(AppSettings.LocalDataDir, "updates")
            };
            foreach (var path in paths)
            {
                try { if (Directory.Exists(path)) Directory.Delete(path, true); }
                catch { /* old files can stay in place */ }
            }
        }

        private static System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                var icon = EmbeddedAssetProvider.LoadIcon("Resources/favicon.ico");
                if (icon is not null) return icon;
            }
            catch { /* embedded icon is a presentation asset only */ }
            return System.Drawing.SystemIcons.Application;
        }

        /// <summary>
        /// Saves the token before starting the live connection and log watcher, so StartLive and
        /// later restarts read the paired config.
        /// </summary>
        private void HandleAuthToken(string token)
        {
            _userConfig.Token = token;
            _userConfig.Save();

            _trayIcon.ShowBalloonTip(
                3000,
                "TorlaVel",
                Localization.T("tray.balloon.connected"),
                ToolTipIcon.Info
            );

            StartLive();
            StartLogWatcher();

            ShowMainForm();
            _ = RefreshProfileAsync();
        }

        /// <summary>
        /// Creates the main form only when there is none or the old one was disposed, wiring its
        /// events once per instance. Connection and watcher status are pushed on every call,
        /// because they may have changed while the form was hidden.
        /// </summary>
        private void ShowMainForm()
        {
            if (_mainForm == null || _mainForm.IsDisposed)
            {
                _mainForm = new MainForm(_userConfig);
                _mainForm.UpdateAvailableUpdate(_availableUpdate);
                _mainForm.UpdateGameMode(_currentGameMode);
                _mainForm.UpdateRequested += OnUpdateRequested;
                _mainForm.UninstallRequested += ShowUninstallDialog;
                _mainForm.LoginRequested += () => ShowLoginDialog();
                _mainForm.DisconnectRequested += () => OnDisconnectClicked(null, EventArgs.Empty);
                _mainForm.ExitRequested += () => OnExitClicked(null, EventArgs.Empty);
                _mainForm.SettingsSaved += OnSettingsSaved;
                _mainForm.ScannerSettingsChanged += OnScannerSettings;
                _mainForm.UpdateProfile(null); // show placeholder until profile loads
            }

            _mainForm.UpdateConnectionStatus(_isConnected);
            _mainForm.UpdateLogWatcherStatus(_logWatcher?.IsWatching ?? false, _logWatcher?.WatchedFolder);
            _mainForm.BringToForeground();
        }

        /// <summary>
        /// A changed game folder restarts the whole log watcher, which also restarts the screenshot
        /// watcher according to AutoMapTracking. A lone AutoMapTracking change only toggles the
        /// screenshot watcher. For example, turning map tracking off without changing the folder
        /// just stops screenshot watching.
        /// </summary>
        private void OnSettingsSaved(UserConfig config)
        {
            // UserConfig is reloaded (new instance) from the settings panel — track it.
            var oldFolder = _userConfig.GameFolder;
            var oldAutoMap = _userConfig.AutoMapTracking;
            _userConfig = config;
            if (_userConfig.GameFolder != oldFolder)
            {
                StopLogWatcher();
                if (_userConfig.IsPaired) StartLogWatcher();
            }
            else if (_userConfig.AutoMapTracking != oldAutoMap)
            {
                if (_userConfig.AutoMapTracking) StartScreenshotWatcher();
                else StopScreenshotWatcher();
            }
        }

        /// <summary>
        /// A null profile is taken as the API being unreachable, the same as an exception, and both
        /// leave the form showing the placeholder.
        /// </summary>
        private async Task RefreshProfileAsync()
        {
            if (!_userConfig.IsPaired)
            {
                _mainForm?.UpdateProfile(null);
                return;
            }
            try
            {
                using var client = new CompanionClient(AppSettings.WebsiteUrl);
                var profile = await client.GetProfileAsync(_userConfig.Token);
                ReportApiAvailability(profile is not null);
                _mainForm?.UpdateProfile(profile);
            }
            catch
            {
                ReportApiAvailability(false);
                _mainForm?.UpdateProfile(null);
            }
        }

        /// <summary>
        /// async void because it is called from event handlers and form events. After the user
        /// confirms, it checks that the server can be reached, fetches a nonce, and opens the
        /// authorize page in the browser; the token returns later through the protocol handler or
        /// the pending-auth file.
        /// </summary>
        private async void ShowLoginDialog()
        {
            if (_loginFlowActive) return;
            _loginFlowActive = true;

            using var loginForm = new LoginForm();
            DialogResult result = DialogResult.None;
            try
            {
                // Any close other than OK with login clicked skips the browser step and falls
                // through to the cancel check below.
                result = loginForm.ShowDialog();

                if (result == DialogResult.OK && loginForm.LoginClicked)
                {
                    var baseUrl = AppSettings.WebsiteUrl;

                    // Pre-flight: check API reachability before opening browser
                    using var tempClient = new CompanionClient(baseUrl);
                    var reachable = await tempClient.PingAsync();
                    if (!reachable)
                    {
                        _trayIcon.ShowBalloonTip(
                            4000, "TorlaVel",
                            Localization.T("tray.balloon.api_unavailable"),
                            ToolTipIcon.Warning
                        );
                        // Returning here leaves the app running with the login flow cleared, so
                        // the user can try again from the tray menu.
                        return;
                    }

                    // Request an unguessable nonce so the server can verify this came from us.
                    var nonce = await tempClient.GetAuthorizeNonceAsync();
                    if (string.IsNullOrWhiteSpace(nonce))
                    {
                        _trayIcon.ShowBalloonTip(
                            4000, "TorlaVel",
                            Localization.T("tray.balloon.api_unavailable"),
                            ToolTipIcon.Warning
                        );
                        return;
                    }

                    // For example, with the machine name MY PC the URL ends in
                    // device_name=MY%20PC; both values are escaped so special characters can't
                    // break the query.
                    var url = $"{baseUrl}/companion/authorize";
                    url += $"?nonce={Uri.EscapeDataString(nonce)}";
                    url += $"&device_name={Uri.EscapeDataString(Environment.MachineName)}";

                    // UseShellExecute lets the shell open the URL in the default browser, not run
                    // it as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });

                    _trayIcon.ShowBalloonTip(
                        5000,
                        "TorlaVel",
                        Localization.T("tray.balloon.browser"),
                        ToolTipIcon.Info
                    );
                }
            }
            finally
            {
                _loginFlowActive = false;
            }

            // If user cancelled login, exit the app
            if (result != DialogResult.OK && !_userConfig.IsPaired)
            {
                ShutdownApplication();
            }
        }

        /// <summary>
        /// Watches the roaming data folder for new or changed files and posts each event to the UI
        /// thread, because the watcher raises events on pool threads. A failure to create the
        /// watcher is swallowed, and the direct call at the end still handles files written before
        /// the watcher existed.
        /// </summary>
        private void StartPendingAuthMonitor()
        {
            try
            {
                Directory.CreateDirectory(AppSettings.RoamingDataDir);
                _pendingWatcher = new FileSystemWatcher(AppSettings.RoamingDataDir)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false
                };
                _pendingWatcher.Created += (_, _) => _ui.Post(_ => ProcessPendingFiles(), null);
                _pendingWatcher.Changed += (_, _) => _ui.Post(_ => ProcessPendingFiles(), null);
                _pendingWatcher.EnableRaisingEvents = true;
            }
            catch { /* monitor is best-effort */ }
            ProcessPendingFiles();
        }

        /// <summary>
        /// The uninstall marker is handled before the auth file. The auth file is deleted before
        /// its token is parsed, so a file without a usable token is not read again on every later
        /// event. Any IO error is swallowed and the next watcher event tries again.
        /// </summary>
        private void ProcessPendingFiles()
        {
            if (_shutdownRequested == 1) return;
            try
            {
                if (File.Exists(Program.PendingUninstallFile))
                {
                    File.Delete(Program.PendingUninstallFile);
                    ShowUninstallDialog();
                }
                if (File.Exists(PendingAuthFile))
                {
                    var content = File.ReadAllText(PendingAuthFile).Trim();
                    File.Delete(PendingAuthFile);
                    // The file content is wrapped as a one-element argument array so the same
                    // parser as the command line pulls out the token.
                    var token = Program.ExtractTokenFromArgs(new[] { content });
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        HandleAuthToken(token);
                    }
                }
            }
            catch { /* file may be locked by another writer */ }
        }

        private void StopPendingAuthMonitor()
        {
            _pendingWatcher?.Dispose();
            _pendingWatcher = null;
        }

        /// <summary>
        /// Replaces any old connection; nothing starts unless paired. Each handler compares _live
        /// with its own instance, so late events from a replaced connection are dropped. Token and
        /// language are read through lambdas so the connection always sees the current config.
        /// _live is set before Start, and handlers run later on the UI thread, so the first
        /// Connected already passes the check.
        /// </summary>
        private void StartLive()
        {
            StopLive();
            if (!_userConfig.IsPaired) return;

            _client = new CompanionClient(AppSettings.WebsiteUrl);
            var live = new LiveConnection(() => _userConfig.Token, () => _userConfig.Language);
            live.Connected += () => _ui.Post(_ =>
            {
                if (_live != live) return;
                ReportApiAvailability(true);
                // Tasks queued while offline are sent as soon as the connection comes up.
                _ = FlushPendingTasksAsync();
            }, null);
            live.Disconnected += () => _ui.Post(_ =>
            {
                if (_live == live) ReportApiAvailability(false, "Connection lost");
            }, null);
            live.Unlinked += () => _ui.Post(_ =>
            {
                if (_live == live) HandleRemoteUnlink();
            }, null);
            live.UpdateReceived += update => _ui.Post(_ =>
            {
                if (_live == live) OnUpdatePushed(update);
            }, null);

            _live = live;
            live.Start();
        }

        /// <summary>
        /// Fields are cleared at once, so posted handlers of the old connection fail their identity
        /// check. The old connection is disposed only after StopAsync finishes, on a pool thread;
        /// the returned task covers both steps.
        /// </summary>
        private Task StopLive()
        {
            var live = _live;
            _live = null;
            _client?.Dispose();
            _client = null;
            if (live is null) return Task.CompletedTask;
            return live.StopAsync().ContinueWith(_ => live.Dispose(), TaskScheduler.Default);
        }

        private void StopLiveBeforeExit()
        {
            // StopLive runs on the thread pool so its continuations don't need the UI thread that
            // Wait is blocking; shutdown waits at most 3 seconds.
            try { Task.Run(StopLive).Wait(TimeSpan.FromSeconds(3)); }
            catch { /* process is exiting; low-level sockets may already be gone */ }
        }

        /// <summary>
        /// Runs when the server reports that this device was unlinked; a call from another thread
        /// is marshalled to the menu's thread first. It tears down like a disconnect but skips
        /// token revocation, then forces a new login.
        /// </summary>
        private void HandleRemoteUnlink()
        {
            if (_trayIcon.ContextMenuStrip?.InvokeRequired == true)
            {
                _trayIcon.ContextMenuStrip.Invoke(HandleRemoteUnlink);
                return;
            }

            StopLive();
            StopLogWatcher();
            _userConfig.Clear();
            UpdateUi(false);
            var oldForm = _mainForm;
            _mainForm = null;
            if (oldForm is not null && !oldForm.IsDisposed)
            {
                oldForm.Hide();
                // The handler removes itself, so the old form is disposed once, on the next idle
                // tick.
                EventHandler? onIdle = null;
                onIdle = (_, _) =>
                {
                    Application.Idle -= onIdle;
                    oldForm.Dispose();
                };
                Application.Idle += onIdle;
            }
            _trayIcon.ShowBalloonTip(
                4000, "TorlaVel",
                Localization.T("tray.balloon.remote_unlinked"),
                ToolTipIcon.Warning
            );
            // Cleared so ShowLoginDialog can't be blocked by a login flow that was open when the
            // unlink arrived.
            _loginFlowActive = false;
            ShowLoginDialog();
        }

        /// <summary>
        /// Starts log watching in the configured game folder, falling back to the default logs
        /// folder and saving it when none is set. StopLogWatcher also stops the screenshot watcher,
        /// which is why the screenshot watcher is restarted here first. A missing folder leaves log
        /// watching off and says so on the form.
        /// </summary>
        private void StartLogWatcher()
        {
            StopLogWatcher();
            if (_userConfig.AutoMapTracking) StartScreenshotWatcher();

            var folder = _userConfig.GameFolder;
            if (string.IsNullOrEmpty(folder))
            {
                folder = LogWatcher.GetDefaultLogsFolder();
                if (folder is not null)
                {
                    _userConfig.GameFolder = folder;
                    _userConfig.Save();
                }
            }

            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                _mainForm?.UpdateLogWatcherStatus(false, null);
                return;
            }

            _logWatcher = new LogWatcher();
            _logWatcher.TaskCompleted += OnTaskCompleted;
            _logWatcher.GameModeDetected += OnGameModeDetected;
            _logWatcher.MapDetected += OnMapDetected;
            _logWatcher.MatchFound += OnMatchFound;
            _logWatcher.RaidStarting += OnRaidStarting;
            _logWatcher.StatusChanged += OnLogWatcherStatusChanged;
            _logWatcher.Start(folder);

            _mainForm?.UpdateLogWatcherStatus(true, folder);
        }

        private void StopLogWatcher()
        {
            if (_logWatcher is not null)
            {
                _logWatcher.TaskCompleted -= OnTaskCompleted;
                _logWatcher.GameModeDetected -= OnGameModeDetected;
                _logWatcher.MapDetected -= OnMapDetected;
                _logWatcher.MatchFound -= OnMatchFound;
                _logWatcher.RaidStarting -= OnRaidStarting;
                _logWatcher.StatusChanged -= OnLogWatcherStatusChanged;
                _logWatcher.Dispose();
                _logWatcher = null;
            }
            StopScreenshotWatcher();
            _mainForm?.UpdateLogWatcherStatus(false, null);
        }

        /// <summary>
        /// Uses the default screenshots folder, not the game folder.
        /// </summary>
        private void StartScreenshotWatcher()
        {
            StopScreenshotWatcher();
            _screenshotWatcher = new ScreenshotWatcher();
            _screenshotWatcher.PositionDetected += OnPositionDetected;
            _screenshotWatcher.Start(ScreenshotWatcher.GetDefaultScreenshotsFolder());
        }

        private void StopScreenshotWatcher()
        {
            if (_screenshotWatcher is not null)
            {
                _screenshotWatcher.PositionDetected -= OnPositionDetected;
                _screenshotWatcher.Dispose();
                _screenshotWatcher = null;
            }
        }

        private void OnMatchFound()
        {
            if (_userConfig.SoundMatchFound)
                AppSounds.Play(AppSound.MatchFound, _userConfig.SoundVolume);
        }

        private void OnRaidStarting()
        {
            if (_userConfig.SoundRaidStarting)
                AppSounds.Play(AppSound.RaidStarting, _userConfig.SoundVolume);
        }

        /// <summary>
        /// A bundle name that can't be resolved is ignored; no map is sent and the last map stays
        /// as it was.
        /// </summary>
        private void OnMapDetected(string mapBundleName)
        {
            if (!_userConfig.AutoMapTracking) return;
            if (TarkovMaps.TryResolve(mapBundleName, out var id, out var name))
                _live?.SetMap(id, name);
        }

        private void OnPositionDetected(DetectedPosition detected)
        {
            _ = HandlePositionDetectedAsync(detected);
        }

        /// <summary>
        /// _live is read once, so a reconnect during the await can't switch connections midway.
        /// AutoMapTracking is checked again after the send because the user may turn it off while
        /// the await runs. The screenshot is deleted only after the position was sent.
        /// </summary>
        private async Task HandlePositionDetectedAsync(DetectedPosition detected)
        {
            if (!_userConfig.AutoMapTracking) return;
            var p = detected.Position;
            var live = _live;
            var sent = live is not null && await live.SendPositionAsync(p.X, p.Y, p.Z, p.Yaw);
            if (sent && _userConfig.AutoMapTracking && _userConfig.AutoDeleteScreenshots)
            {
                await DeleteScreenshotAsync(detected.ScreenshotPath);
            }
        }

        /// <summary>
        /// Up to 5 tries 250 ms apart for IO or access errors, about 1 second of waiting at most.
        /// The fifth failure, or any other exception, returns silently and leaves the file in
        /// place.
        /// </summary>
        private static async Task DeleteScreenshotAsync(string path)
        {
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    File.Delete(path);
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    await Task.Delay(250);
                }
                catch (UnauthorizedAccessException) when (attempt < 5)
                {
                    await Task.Delay(250);
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Takes the new config. When enabled, a running scanner re-reads the config, and a stopped
        /// one is started unless a start is already running; when disabled, any start in progress
        /// is cancelled and the scanner stopped.
        /// </summary>
        private void OnScannerSettings(UserConfig config)
        {
            _userConfig = config;
            if (config.ItemScannerEnabled)
            {
                if (_scanner?.IsRunning == true)
                    _scanner.ApplyConfig();
                else if (!_scannerStarting)
                    _ = StartScannerAsync();
            }
            else
            {
                StopScanner();
            }
        }

        /// <summary>
        /// The scanner instance is created once and reused, and its config and game mode are read
        /// through lambdas. A new token source is made on each start so StopScanner can cancel the
        /// load. A failed start, except a cancellation, also turns the scanner setting off and
        /// saves it, so it isn't retried on the next launch.
        /// </summary>
        private async Task StartScannerAsync()
        {
            if (_scannerStarting) return;
            _scannerStarting = true;
            _scannerStart = new CancellationTokenSource();
            _scanner ??= new ItemScannerService(() => _userConfig, () => _currentGameMode, SynchronizationContext.Current ?? _ui);
            var finished = false;
            // Progress posts reports to the context captured here, so a report can arrive after
            // the start has finished; the finished flag stops it from bringing back a cleared busy
            // state.
            var progress = new Progress<ScannerProgress>(step =>
            {
                if (finished || _mainForm is null) return;
                var busy = step.Phase switch
                {
                    ScannerPhase.Downloading => new ScannerBusy(Localization.T("scanner.busy_download"), step.Fraction),
                    ScannerPhase.Loading => new ScannerBusy(Localization.T("scanner.busy_loading"), null),
                    ScannerPhase.Prices => new ScannerBusy(Localization.T("scanner.busy_prices"), step.Fraction),
                    _ => null
                };
                _mainForm.SetScannerBusy(busy);
            });
            _mainForm?.SetScannerBusy(new ScannerBusy(Localization.T("scanner.busy_loading"), null));
            try
            {
                await _scanner.StartAsync(progress, _scannerStart.Token);
                finished = true;
                _mainForm?.SetScannerBusy(null);
            }
            catch (OperationCanceledException)
            {
                finished = true;
                _scanner.Stop();
                _mainForm?.SetScannerBusy(null);
            }
            catch (Exception ex)
            {
                finished = true;
                _scanner.Stop();
                _userConfig.ItemScannerEnabled = false;
                _userConfig.Save();
                _mainForm?.SetScannerBusy(null, ex is ScannerDataUnavailableException
                    ? Localization.T("scanner.error_data")
                    : Localization.T("scanner.error_start", ex.Message));
            }
            finally
            {
                _scannerStarting = false;
            }
        }

        /// <summary>
        /// Cancels a start in progress, if any, and stops a scanner that is already running.
        /// </summary>
        private void StopScanner()
        {
            _scannerStart?.Cancel();
            _scanner?.Stop();
        }

        /// <summary>
        /// The mode is stored because later task syncs, new main forms and the scanner all read it.
        /// </summary>
        private void OnGameModeDetected(string gameMode)
        {
            _currentGameMode = gameMode;
            _mainForm?.UpdateGameMode(gameMode);
            _scanner?.OnGameModeChanged(gameMode);
        }

        /// <summary>
        /// Each completion is queued with the current game mode, even while offline; it is sent now
        /// only when connected and paired, otherwise on the next Connected event.
        /// </summary>
        private void OnTaskCompleted(string taskId)
        {
            if (!_userConfig.AutoSyncTasks) return;
            _pendingTasks.Enqueue(new PendingTask(taskId, _currentGameMode));
            if (_isConnected && _client is not null && _userConfig.IsPaired)
                _ = FlushPendingTasksAsync();
        }

        /// <summary>
        /// Empties the queue, then sends one request per game mode with duplicate IDs removed. For
        /// example, queue A(pve), B(pve), A(pve), C(null) gives a pve batch of A and B and a null
        /// batch of C. Success and a missing profile both show the server as reachable; any other
        /// status puts the whole batch back for later.
        /// </summary>
        private async Task FlushPendingTasksAsync(CancellationToken ct = default)
        {
            // This check runs before the lock, so a call made while another flush is running may
            // find the queue empty and leave the new entries for the next connect or completion.
            // The client is read once: StopLive may clear _client while this waits, and a stopped
            // client's sync fails, which puts the batch back in the queue.
            var client = _client;
            if (_pendingTasks.IsEmpty || client is null || !_userConfig.IsPaired) return;
            await _flushLock.WaitAsync(ct);
            try
            {
                var tasks = new List<PendingTask>();
                while (_pendingTasks.TryDequeue(out var pending))
                    tasks.Add(pending);

                // Group by game mode since completion states are per mode.
                foreach (var batch in tasks.GroupBy(t => t.GameMode))
                {
                    var ids = batch.Select(t => t.TaskId).Distinct().ToArray();
                    var result = await client.SyncTasksAsync(_userConfig.Token, ids, batch.Key, _userConfig.Language, ct);
                    switch (result.Status)
                    {
                        case TaskSyncStatus.Success:
                            ReportApiAvailability(true);
                            foreach (var task in result.Tasks)
                                _mainForm?.AddTaskActivity(task.Name, result.GameMode);
                            break;
                        case TaskSyncStatus.ProfileMissing:
                            ReportApiAvailability(true);
                            _mainForm?.AddActivity(Localization.T("dashboard.profile_missing", GameModeLabel(batch.Key)));
                            break;
                        default:
                            ReportApiAvailability(false);
                            foreach (var task in batch)
                                _pendingTasks.Enqueue(task);
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _flushLock.Release();
            }
        }

        /// <summary>
        /// Any value other than the two named modes, null included, is shown as PVP.
        /// </summary>
        internal static string GameModeLabel(string? gameMode) => gameMode switch
        {
            "pve" => "PVE",
            "seasonal" => "Seasonal",
            _ => "PVP"
        };

        /// <summary>
        /// The status event may come from a watcher thread, so the form update is run through
        /// Invoke, and the watcher's state is read at that moment.
        /// </summary>
        private void OnLogWatcherStatusChanged(string status)
        {
            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.Invoke(() =>
                {
                    _mainForm.UpdateLogWatcherStatus(_logWatcher?.IsWatching ?? false, _logWatcher?.WatchedFolder);
                });
            }
        }

        /// <summary>
        /// Switches the tray menu and tooltip between connected and offline, marshalling to the
        /// menu's thread when called from elsewhere. _isConnected set here decides whether
        /// OnTaskCompleted flushes right away. When offline, Disconnect stays visible only while a
        /// pairing exists.
        /// </summary>
        private void UpdateUi(bool connected, string? error = null)
        {
            if (_trayIcon.ContextMenuStrip?.InvokeRequired == true)
            {
                _trayIcon.ContextMenuStrip.Invoke(() => UpdateUi(connected, error));
                return;
            }

            _isConnected = connected;

            if (connected)
            {
                _statusItem.Text = Localization.T("tray.status.connected");
                _statusItem.ForeColor = System.Drawing.Color.FromArgb(52, 211, 153);
                _trayIcon.Text = "TorlaVel (connected)";
                _loginItem.Visible = false;
                _disconnectItem.Visible = true;
            }
            else
            {
                _statusItem.Text = error != null ? $"Status: {error}" : Localization.T("tray.status.offline");
                _statusItem.ForeColor = System.Drawing.Color.Gray;
                _trayIcon.Text = "TorlaVel (offline)";
                _loginItem.Visible = true;
                _disconnectItem.Visible = _userConfig.IsPaired;
            }

            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.UpdateConnectionStatus(connected);
            }
        }

        /// <summary>
        /// Ignored when not paired, so a late network result can't change the menu after a
        /// disconnect or unlink; a failure without its own message shows as unreachable.
        /// </summary>
        private void ReportApiAvailability(bool available, string? error = null)
        {
            if (!_userConfig.IsPaired) return;
            UpdateUi(available, available ? null : (error ?? "Server unreachable"));
        }

        private void ShutdownBecauseServicesUnavailable(List<string> services)
        {
            _ = MessageBox.Show(
                Localization.T("startup.services_unreachable", string.Join(", ", services)),
                "TorlaVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ShutdownApplication();
        }

        /// <summary>
        /// The Interlocked exchange lets only the first caller run the teardown; later calls return
        /// at once. Event sources are stopped before the forms are disposed, the icon is hidden
        /// before disposal to clear it from the tray, and Environment.Exit ends the process after
        /// the message loop is told to exit.
        /// </summary>
        private void ShutdownApplication()
        {
            if (Interlocked.Exchange(ref _shutdownRequested, 1) == 1) return;

            StopPendingAuthMonitor();
            StopLogWatcher();
            StopLiveBeforeExit();
            _scanner?.Dispose();
            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.Dispose();
                _mainForm = null;
            }

            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Application.Exit();
            ExitThread();
            Environment.Exit(0);
        }

        /// <summary>
        /// Opens the dashboard when paired, and the login dialog otherwise.
        /// </summary>
        private void OnTrayDoubleClick(object? sender, EventArgs e)
        {
            if (_userConfig.IsPaired)
                ShowMainForm();
            else
                ShowLoginDialog();
        }

        private void OnLoginClicked(object? sender, EventArgs e) => ShowLoginDialog();

        /// <summary>
        /// The token is read before the config is cleared so it can still be revoked on the server
        /// after the live connection has fully stopped. The watchers and config are then cleared,
        /// the form is disposed on the next idle tick, and the login dialog is forced open.
        /// </summary>
        private async void OnDisconnectClicked(object? sender, EventArgs e)
        {
            var token = _userConfig.Token;
            await StopLive();
            if (!string.IsNullOrEmpty(token))
            {
                using var client = new CompanionClient(AppSettings.WebsiteUrl);
                await client.RevokeAsync(token);
            }

            StopLogWatcher();
            _userConfig.Clear();
            UpdateUi(false);

            // Dispose main form on next message-loop tick so the current click
            // handler finishes executing before its parent is destroyed.
            var oldForm = _mainForm;
            _mainForm = null;
            if (oldForm is not null && !oldForm.IsDisposed)
            {
                oldForm.Hide();
                EventHandler? onIdle = null;
                onIdle = (_, _) =>
                {
                    Application.Idle -= onIdle;
                    oldForm.Dispose();
                };
                Application.Idle += onIdle;
            }

            _trayIcon.ShowBalloonTip(
                2000, "TorlaVel",
                Localization.T("tray.balloon.disconnected"),
                ToolTipIcon.Info
            );
            _loginFlowActive = false;
            ShowLoginDialog();
        }

        /// <summary>
        /// Awaits StopLive without a time limit, then tears down like ShutdownApplication but ends
        /// through Application.Exit alone, leaving _shutdownRequested at 0.
        /// </summary>
        private async void OnExitClicked(object? sender, EventArgs e)
        {
            await StopLive();
            StopPendingAuthMonitor();
            StopLogWatcher();
            _scanner?.Dispose();
            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.Dispose();
                _mainForm = null;
            }

            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// Runs the same teardown as ShutdownApplication, including the 3-second bounded live stop,
        /// when the context is disposed directly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopPendingAuthMonitor();
                StopLogWatcher();
                StopLiveBeforeExit();
                _scanner?.Dispose();
                if (_mainForm is not null && !_mainForm.IsDisposed)
                    _mainForm.Dispose();
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
