namespace SyneVan;

public partial class AppShell : Shell
{
    // Order the app was opened within — lets us step back through
    // top-level tabs with the phone's back button instead of closing it.
    private readonly List<string> _topLevelHistory = new();

    // The page the last navigation showed.
    private Page? _shown;

    // Starts at this screen again, for the boat that is selected now —
    // used when the helm switches boats, so nothing left open or
    // half-typed carries over.
    internal static async Task RebuildForNewBoatAsync(Page from)
    {
        try
        {
            var window = from.Window ?? Application.Current?.Windows.FirstOrDefault();
            if (window is not null)
            {
                // A new shell drops every page stack and the back history along with the old
                // instance.
                window.Page = new AppShell();
                return;
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Rebuilding the screens after switching boat", ex);
        }

        // This fallback runs only when no window was found or the rebuild threw.
        try
        {
            await Shell.Current.GoToAsync("//home");
        }
        catch (Exception ex)
        {
            CrashLog.Record("Going Home after switching boat", ex);
        }
    }

    public AppShell()
    {
        InitializeComponent();
        Navigated += OnShellNavigated;

        // Routes for sub-pages the drawer can jump to
        Routing.RegisterRoute("settingsdevice", typeof(SettingsDevicePage));
        Routing.RegisterRoute("settingsbackup", typeof(SettingsBackupPage));
        Routing.RegisterRoute("settingsaccount", typeof(AccountPage));
        Routing.RegisterRoute("racecrew", typeof(CrewPickerPage));
        Routing.RegisterRoute("tides", typeof(TidesPage));
        Routing.RegisterRoute("boatsocial", typeof(BoatSocialPage));
        Routing.RegisterRoute("myboats", typeof(MyBoatsPage));
        Routing.RegisterRoute("myavailability", typeof(MyAvailabilityPage));
        Routing.RegisterRoute("markping", typeof(MarkPingPage));
        Routing.RegisterRoute("gpsping", typeof(GpsPingPage));
        Routing.RegisterRoute("gettingstarted", typeof(GettingStartedPage));
        Routing.RegisterRoute("settingsdisplay", typeof(SettingsDisplayPage));
        Routing.RegisterRoute("settingswatch", typeof(SettingsWatchPage));
        Routing.RegisterRoute("settingsrace", typeof(SettingsRacePage));
        Routing.RegisterRoute("settingsdata", typeof(SettingsDataPage));
        Routing.RegisterRoute("settingssmartwatch", typeof(GarminWatchesPage));
        Routing.RegisterRoute("settingsfaq", typeof(SettingsFaqPage));
        Routing.RegisterRoute("settingsabout", typeof(SettingsAboutPage));
    }

    // Menu items that navigate to a menu/tab page; close the drawer first
    private async void OnMenuNavigate(object sender, EventArgs e)
    {
        if (sender is MenuItem mi && mi.CommandParameter is string route)
        {
            // The drawer is closed before navigating so it does not stay open over the new page.
            FlyoutIsPresented = false;
            await Shell.Current.GoToAsync(route);
        }
    }

    // Watch Setup pushes its own page on top of the Race tab.
    private async void OnWatchSetupClicked(object sender, EventArgs e)
    {
        FlyoutIsPresented = false;
        var crew = FileManager.LoadRaceCrew();
        // The Race tab is shown first so the pushed page sits on its stack and back returns to
        // Race.
        await Shell.Current.GoToAsync("//race");
        await Shell.Current.Navigation.PushAsync(new WatchSetupPage(crew, openAtReminders: false, openAtSpecialists: false));
    }

    // Opens one page from the My crew hub
    private async void OnMyCrewPageClicked(object sender, EventArgs e)
    {
        if (sender is not MenuItem { CommandParameter: string which }) return;
        FlyoutIsPresented = false;
        // The Crew tab is shown before the checks below, so an unknown or unset crew member still
        // ends on the Crew tab.
        await Shell.Current.GoToAsync("//crew");
        if (which == "preparation")
        {
            await Shell.Current.Navigation.PushAsync(new RaceJobsPage(personal: true));
            return;
        }
        var mine = AppSettings.MyCrewId is { } myId
            ? FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == myId)
            : null;
        // Without a crew entry for the current user, the personal pages have nothing to show.
        if (mine is null) return;
        Page? page = which switch
        {
            "roles" => new MyRolesPage(mine),
            "iddocs" => new CrewDetailsPage(mine, false),
            "reminders" => new CrewRemindersPage(mine),
            "sailingcv" => new SailingCvPage(mine),
            _ => null
        };
        if (page is not null) await Shell.Current.Navigation.PushAsync(page);
    }

    private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        // Shell tells only an area's first page that it disappears when another area shows, not a
        // page pushed within the area, whose OnDisappearing saves what it keeps: it is told here.
        if (_shown != CurrentPage) _shown?.SendDisappearing();
        _shown = CurrentPage;
        // Let the cloud sync know a page was left.
        CloudSync.NoteViewLeft();
        var route = TopLevelSegment(e.Current);
        if (route is null) return;
        // A repeat visit to the same area, such as moving between its sub-pages, adds no new
        // entry.
        if (_topLevelHistory.Count == 0 || _topLevelHistory[^1] != route)
            _topLevelHistory.Add(route);
    }

    private static string? TopLevelSegment(ShellNavigationState? state)
    {
        var path = state?.Location?.OriginalString;
        if (string.IsNullOrEmpty(path)) return null;
        // The route "//race/tides" gives "race", so sub-pages are counted under their area.
        var first = path.TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrEmpty(first) ? null : first;
    }

    protected override bool OnBackButtonPressed()
    {
        // An open dialog or custom menu catches the back gesture first —
        // dismissing it before it reaches the page or the app exit.
        if (Dialogs.HandleBack()) return true;
        // Then the page's own navigation gets its turn.
        if (base.OnBackButtonPressed()) return true;
        // History holds one entry per top-level area visited, with repeats in a row collapsed, so
        // pressing back from a sub-page never lands on the same area twice.
        if (_topLevelHistory.Count > 1)
        {
            // The last entry is the area now on screen; it is dropped before reading the one
            // beneath it. For example, home, race, crew goes back to race.
            _topLevelHistory.RemoveAt(_topLevelHistory.Count - 1);
            var previous = _topLevelHistory[^1];
            // The navigation is not awaited because this override must return true straight away
            // to keep the app from closing.
            GoToAsync($"//{previous}");
            return true;
        }
        // With one area or none left in history, the back press goes to the platform default.
        return false;
    }
}
