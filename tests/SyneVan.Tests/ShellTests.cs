namespace SyneVan.Tests;

public class ShellTests
{
    // Every entry of the flyout, with the page it opens (the printed "(PageClass)  //route").
    static readonly (string Entry, string Page)[] Flyout =
    {
        ("Home", "(MainPage)  //home"), ("Race", "(RacePage)  //race"), ("Race details", "(RaceDetailsPage)"),
        ("Race crew", "(CrewPickerPage)"), ("Race entry", "(RaceEntryPage)"), ("Watch Setup", "(WatchSetupPage)"),
        ("Schedule", "(SchedulePage)"), ("Handicap", "(HandicapPage)"), ("Race calendar", "(RaceCalendarPage)"),
        ("Almanac", "(AlmanacPage)"), ("Tides", "(TidesPage)"),
        ("Boat", "(BoatSettingsPage)  //boatsettings"), ("Boat details", "(BoatDetailsPage)"), ("Crew Directory", "(EditCrewPage)"),
        ("Boat Directory", "(OtherBoatsPage)"), ("Maintenance", "(MaintenanceLogPage)"), ("Snagging list", "(SnagListPage)"),
        ("Chat & social", "(BoatSocialPage)"),
        ("Crew", "(MyDetailsPage)  //crew"), ("My boats", "(MyBoatsPage)"), ("Roles", "(MyRolesPage)"),
        ("My availability", "(MyAvailabilityPage)"), ("Personal", "(CrewDetailsPage)"), ("Reminders", "(CrewRemindersPage)"),
        ("Preparation", "(RaceJobsPage)"), ("Sailing CV", "(SailingCvPage)"),
        ("Settings", "(SettingsPage)  //settings"), ("Getting started", "(GettingStartedPage)"), ("Account", "(AccountPage)"),
        ("Sharing", "(SettingsDevicePage)"), ("Backup and restore", "(SettingsBackupPage)"), ("Display", "(SettingsDisplayPage)"),
        ("Watch", "(SettingsWatchPage)"), ("Race settings", "(SettingsRacePage)"), ("Data sources", "(SettingsDataPage)"),
        ("Choose a Smartwatch", "(GarminWatchesPage)"), ("FAQ", "(SettingsFaqPage)"), ("About", "(SettingsAboutPage)"),
    };

    [Fact]
    public void EveryFlyoutEntryOpensItsPageAndTheTabsAndBackMoveBetweenAreas()
    {
        using var phone = new Device().Welcome("Anna");
        var menu = phone.Send("menu");
        Assert.Contains("[menu] " + string.Join(" | ", Flyout.Select(f => f.Entry)), menu);

        var log = "";
        foreach (var (entry, page) in Flyout)
        {
            var seen = phone.Send("menu " + entry);
            log += seen;
            Assert.True(seen.Contains(page), $"menu {entry} did not open {page}:\n{seen}");
            // A race page with no race yet says so, and OK takes the user to the race calendar.
            if (seen.Contains("Label \"No race yet\"")) log += phone.Send("tap OK");
        }
        Assert.DoesNotContain("[unhandled]", log);
        Assert.DoesNotContain("[error]", log);

        // The menu's Crew pages are the signed-in crew member's own.
        Assert.Contains("Anna", phone.Send("menu Personal"));
        Assert.Contains("(MainPage)  //home", phone.Send("menu Home"));

        // The title bar's tabs switch areas, and Back returns through the areas visited.
        Assert.Contains("(RacePage)  //race", phone.Send("tap RaceIconBox"));
        Assert.Contains("(MyDetailsPage)  //crew", phone.Send("tap CrewIconBox"));
        Assert.Contains("(SettingsPage)  //settings", phone.Send("tap SettingsIconBox"));
        Assert.Contains("(MyDetailsPage)  //crew", phone.Send("back"));
        Assert.Contains("(RacePage)  //race", phone.Send("back"));
        Assert.Contains("(MainPage)  //home", phone.Send("back"));
    }

    [Fact]
    public void QuittingSendsThePendingBackupAndTheNextStartOffersAnUnhandledErrorInTheContactForm()
    {
        using var server = new Services();
        string dataDir, token;
        using (var phone = new Device(services: server.Url))
        {
            dataDir = phone.DataDir;
            phone.Welcome("Anna");
            token = Microsoft.Maui.Storage.Preferences.Default.Get("AccountToken", "");
            Assert.NotEmpty(token);
            // A change to her own data waits 20 s before it goes to her account; quitting sends it now.
            phone.Send("menu Getting started");
            phone.Send("tap Hide the Getting started button");
            phone.Send("quit");
        }
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var backup = "";
        for (var i = 0; i < 50 && !backup.Contains("\"GettingStartedHidden\":true"); i++, Thread.Sleep(200))
            backup = http.GetStringAsync(server.Url + "/v1/account/backup").Result;
        Assert.Contains("\"GettingStartedHidden\":true", backup);

        // Work the app set going and never looked at again fails: CrashLog keeps what it was.
        using var again = new Device(dataDir, services: server.Url);
        again.WaitFor("(MainPage)  //home");
        FailUnwatched();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var about = again.Send("menu About");
        Assert.Contains("CheckBox #IncludeErrorCheck on", about);
        var mail = again.Send("tap Send email");
        Assert.Contains("[e-mail] to support@crewwatch.example", mail);
        Assert.Contains("Last error:", mail);
        Assert.Contains("Unobserved task", mail);
        Assert.Contains("The tide table went missing", mail);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void FailUnwatched()
    {
        var task = Task.Run(() => throw new InvalidOperationException("The tide table went missing"));
        ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
    }
}
