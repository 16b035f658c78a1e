namespace SyneVan;

public partial class MainPage : ContentPage
{
    // The race crew and the watch schedule the cards are worked out from; reloaded on every appearance.
    private List<CrewMember> crew = new();
    private List<WatchShift> schedule = new();
    // True while a sync started by this page's Sync now button is running.
    private bool watchSyncStartedHere;
    // True while a weather fetch is in flight, so ticks don't stack fetches.
    private bool weatherRefreshing;

    private readonly MoonPhaseDrawable moonPhase = new();
    private readonly TidalRangeDrawable tidalRange = new();
    private readonly TideColumnDrawable tideColumn = new();
    private readonly MenuIconDrawable youIconDrawable = new() { Icon = MenuIcon.Sleep, DiscKey = "BrandPurple", TintKey = "OnAccent" };
    private readonly RingProgressDrawable youRingDrawable = new();

    // The fleets the rivals card opens the Scope over: the chosen rivals' rows, or the nearest
    // sightable rival with the fleet by rating to step through.
    private List<(HandicapCalc.Standing Standing, TimeSpan Delta, double? DistanceNm)>? chosenRivalFleet;
    private List<(HandicapCalc.Standing Standing, TimeSpan Delta, double? DistanceNm)>? nearestFleet;
    private List<(HandicapCalc.Standing Standing, TimeSpan Delta, double? RivalSogKnots)>? nearestFleetByRating;
    private bool nearestWeAreIn;

    private IDispatcherTimer? tickTimer;
    private Window? subscribedWindow;

    /// <summary>
    /// The constructor loads the XAML layout and hands the views their drawables and row templates.
    /// </summary>
    public MainPage()
    {
        InitializeComponent();
        YouIconView.Drawable = youIconDrawable;
        YouRingView.Drawable = youRingDrawable;
        MoonPhaseView.Drawable = moonPhase;
        TidalRangeView.Drawable = tidalRange;
        TideColumnView.Drawable = tideColumn;
        LaterList.ItemTemplate = CreateLaterRowTemplate();
        WeatherHourlyList.ItemTemplate = CreateWeatherRowTemplate();
        BindableLayout.SetItemTemplate(EyePlanetsList, CreatePlanetRowTemplate());
        BindableLayout.SetItemTemplate(EyeLightsList, CreateLightRowTemplate());
        BindableLayout.SetItemTemplate(RivalRowsHost, new DataTemplate(LoadRivalRowTemplate));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        crew = FileManager.LoadRaceCrew();
        schedule = FileManager.LoadSchedule();

        LocationService.LocationChanged += OnLocationFix;
        WatchSyncBridge.SyncAttempted += OnWatchSyncAttempted;
        AccountService.Changed += OnAccountChanged;
        BoatStateExport.Applied += OnBoatApplied;
        // Window can be null before the page is attached; handlers move only when it changes.
        var window = Window;
        if (window != null && subscribedWindow != window)
        {
            UnsubscribeWindow();
            subscribedWindow = window;
            window.Stopped += OnWindowStopped;
            window.Resumed += OnWindowResumed;
        }

        tickTimer ??= BuildTickTimer();
        tickTimer.Start();

        RefreshWatchSyncCard();
        UpdateLocationStatus();
        RefreshLiveView();
        _ = MaybeRefreshWeatherAsync();
        // The alerts re-arm each time Home opens, so the phone's list stays current on a long passage.
        _ = WatchNotifications.RearmFromDiskAsync();

        // Location tracking runs while Home is on screen.
        await LocationService.StartAsync();
        UpdateLocationStatus();
    }

    // Stops what runs only while Home is on screen: the tick and location tracking.
    private void StopLiveWork()
    {
        tickTimer?.Stop();
        LocationService.LocationChanged -= OnLocationFix;
        LocationService.Stop();
    }

    private void UnsubscribeWindow()
    {
        if (subscribedWindow == null)
            return;
        subscribedWindow.Stopped -= OnWindowStopped;
        subscribedWindow.Resumed -= OnWindowResumed;
        subscribedWindow = null;
    }

    private void OnWindowStopped(object? sender, EventArgs e) => tickTimer?.Stop();

    private void OnWindowResumed(object? sender, EventArgs e)
    {
        // Redrawn straight away, because the next tick is up to 30 seconds off.
        RefreshLiveView();
        tickTimer?.Start();
    }

    // Signed in or out: the profile behind the "you" card and the status line may have changed.
    private void OnAccountChanged() =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { RefreshLiveView(); } catch { }
        });

    // A copy of the boat arrived from the host: crew and schedule may have changed under us.
    private void OnBoatApplied() =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                crew = FileManager.LoadRaceCrew();
                schedule = FileManager.LoadSchedule();
                RefreshLiveView();
            }
            catch { }
        });

    private void RefreshWatchSyncCard()
    {
        bool syncing = WatchSyncBridge.IsSyncInProgress;
        WatchSyncNowButton.IsEnabled = !syncing;
        // A sync started here reports through its own outcome line; one started elsewhere is
        // named, so the greyed-out button is explained.
        bool syncingHere = syncing && !watchSyncStartedHere;
        // While a sync runs, or with "No watch" chosen, the outstanding note is hidden.
        bool outstanding = !syncing && AppSettings.WatchSyncOutstanding && !AppSettings.MyWatchIsNone;
        if (syncingHere)
        {
            WatchSyncNowStatusLabel.Text = SyncInProgressNote;
            WatchSyncNowStatusLabel.IsVisible = true;
        }
        else if (outstanding)
        {
            var reason = AppSettings.WatchSyncOutstandingReason;
            WatchSyncNowStatusLabel.Text = reason.Length > 0
                ? $"Sync outstanding — {reason}."
                : "Sync outstanding — the watch hasn't picked up the last change yet.";
            WatchSyncNowStatusLabel.IsVisible = true;
        }
        // A derived note that no longer holds is taken down; the outcome of a tap stays.
        else if (WatchSyncNowStatusLabel.Text is { } shown
                 && (shown == SyncInProgressNote || shown.StartsWith("Sync outstanding")))
            WatchSyncNowStatusLabel.IsVisible = false;
        WatchSyncIconView.Invalidate();
    }

    private const string SyncInProgressNote = "A sync is already in progress…";
}
