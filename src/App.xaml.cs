namespace SyneVan;

public partial class App : Application
{
    // Logical size of the app window.
    private const double PhoneWidth = 400, PhoneHeight = 800;

    // The app-owned ticker that runs the "if due" cloud sync while the window is in the
    // foreground; it is stopped when the window is stopped and restarted when it resumes.
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _onlineSyncTimer;

    /// <summary>
    /// Starts the app, installs crash logging and applies first-use and theme settings before any
    /// window exists.
    /// </summary>
    public App()
    {
        InitializeComponent();
        CrashLog.Install();

        // Record the first-use date before the first screen.
        AppSettings.NoteFirstUse();
        // Apply the saved theme before the first screen.
        ThemeService.ApplyFromSettings();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var w = new Window(new SplashPage())
        {
            Title = "SyneVan",
            Width = 1100, Height = PhoneHeight, MinimumWidth = 480, MinimumHeight = 480,
        };

        // Raise the height to 95% of the monitor, with the top slightly offset.
        var display = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo;
        // Skipped when the display reports no density or height, leaving the default height of
        // PhoneHeight.
        if (display.Density > 0 && display.Height > 0)
        {
            var logicalHeight = display.Height / display.Density;
            // A 1000-unit-tall display gives 950, and the height never drops below MinimumHeight.
            w.Height = Math.Max(w.MinimumHeight, Math.Floor(logicalHeight * 0.95));
            w.Y = Math.Floor(logicalHeight * 0.025);
        }

        // Each stop halts the sync ticker and location before flushing the backup, so no timer
        // tick fires during the flush.
        w.Stopped += (_, _) =>
        {
            StopOnlineSync();
            LocationService.Stop();
            // Persist whatever is pending while the app is still alive.
            PersonalBackupService.FlushPending();
        };
        // Resuming forces an immediate sync and tide refresh as well as restarting the ticker.
        w.Resumed += (_, _) => StartOnlineSync(syncNow: true);
        // Location tracking resumes only while MainPage is the current page.
        w.Resumed += (_, _) =>
        {
            if (Microsoft.Maui.Controls.Shell.Current?.CurrentPage is MainPage)
                LocationService.StartAsync();
        };

        // The first start does not sync right away; the launch tide refresh below runs on its own.
        StartOnlineSync(syncNow: false);

        // Tide refresh on launch, fire-and-forget.
        _ = Task.Run(() => TideRefresh.AutoIfDueAsync(appOpened: true));
        _ = Task.Run(() => AutoBackup.RunIfDueAsync());
        _ = Task.Run(() => AccountService.RunIfDueAsync());

        return w;
    }

    /// <summary>
    /// Start the online-sync ticker — idempotent: it does nothing if already running,
    /// and optionally runs a sync and a tide refresh right away.
    /// </summary>
    private void StartOnlineSync(bool syncNow)
    {
        try
        {
            // The timer and its handler are created once, so repeated resumes never attach a
            // second Tick handler.
            if (_onlineSyncTimer == null)
            {
                // CreateTimer() must run on the UI dispatcher.
                _onlineSyncTimer = Dispatcher.CreateTimer();
                _onlineSyncTimer.Interval = TimeSpan.FromSeconds(30);
                _onlineSyncTimer.Tick += (_, _) =>
                {
                    // Each tick only queues background work, keeping the UI thread free; the
                    // 30-second interval is just how often due checks run.
                    _ = Task.Run(() => CloudSync.SyncIfDueAsync(CloudSync.TickGap)); // if-due inside
                    _ = Task.Run(() => TideRefresh.AutoIfDueAsync()); // gated inside
                };
            }
            // Starting only when stopped keeps repeated calls idempotent.
            if (!_onlineSyncTimer.IsRunning) _onlineSyncTimer.Start();
            if (syncNow)
            {
                _ = Task.Run(() => CloudSync.SyncIfDueAsync());
                _ = Task.Run(() => TideRefresh.AutoIfDueAsync(appOpened: true));
                _ = Task.Run(() => AutoBackup.RunIfDueAsync());
                _ = Task.Run(() => AccountService.RunIfDueAsync());
            }
        }
        catch (Exception ex) { CrashLog.Record("Online sync (timer)", ex); }
    }

    private void StopOnlineSync()
    {
        try { _onlineSyncTimer?.Stop(); }
        catch (Exception ex) { CrashLog.Record("Online sync (timer stop)", ex); }
    }
}
