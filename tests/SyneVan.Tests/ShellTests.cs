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
            // A change to her own data waits 20 s before it goes to her account; quitting sends it now,
            // and the app's process lives on until it is sent.
            phone.Send("menu Getting started");
            phone.Send("tap Hide the Getting started button");
            phone.Send("quit");
        }
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Contains("\"GettingStartedHidden\":true", http.GetStringAsync(server.Url + "/v1/account/backup").Result);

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

    [Fact]
    public void APageLeftForAnotherAreaSavesWhatItKeepsOnLeaving()
    {
        string dataDir;
        using (var phone = new Device().Welcome("Anna"))
        {
            dataDir = phone.DataDir;
            // Data sources keeps a typed key when it is left, here for Home by its route.
            phone.Send("menu Data sources");
            phone.Send("pick TideRegionPicker Rest of world");
            phone.Send("type WorldTidesKeyEntry wt-key-42");
            Assert.Contains("(MainPage)  //home", phone.Send("go //home"));
            // Crew > Settings keeps the watch choice when it is left, here by the title bar's Race tab.
            phone.Send("tap CrewIconBox");
            phone.Send("tap Your data, and this device's watch pairing");
            phone.Send("pick WatchTypePicker No watch");
            Assert.Contains("(RacePage)  //race", phone.Send("tap RaceIconBox"));
            phone.Send("quit");
        }
        using var again = new Device(dataDir);
        again.WaitFor("(MainPage)  //home");
        Assert.Contains("Entry #WorldTidesKeyEntry \"wt-key-42\"", again.Send("menu Data sources"));
        again.Send("tap CrewIconBox");
        Assert.Contains("Picker #WatchTypePicker: No watch", again.Send("tap Your data, and this device's watch pairing"));
    }

    [Fact]
    public void TheHubsShowTheGettingStartedPillWithTheStepsDoneAndItOpensGettingStarted()
    {
        using var phone = new Device().Welcome("Anna");
        Assert.Contains("Label \"0 of 9 done\"", phone.Screen);
        foreach (var hub in new[] { "RaceIconBox", "BoatIconBox", "CrewIconBox", "SettingsIconBox" })
            Assert.Contains("Label \"0 of 9 done\"", phone.Send("tap " + hub));
        Assert.Contains("(GettingStartedPage)", phone.Send("tap 0 of 9 done"));
        // A step looked at counts when the hub shows again.
        phone.Send("tap 9. Consider a smartwatch");
        phone.Send("back");
        Assert.Contains("Label \"1 of 9 done\"", phone.Send("back"));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void FailUnwatched()
    {
        var task = Task.Run(() => throw new InvalidOperationException("The tide table went missing"));
        ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
    }
}
