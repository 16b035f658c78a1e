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
            log += phone.Send("menu Home");
        }
        Assert.DoesNotContain("[unhandled]", log);
        Assert.DoesNotContain("[error]", log);

        // The menu's Crew pages are the signed-in crew member's own.
        Assert.Contains("Anna", phone.Send("menu Personal"));
        phone.Send("menu Home");

        // The title bar's tabs switch areas, and Back returns through the areas visited.
        Assert.Contains("(RacePage)  //race", phone.Send("tap RaceIconBox"));
        Assert.Contains("(MyDetailsPage)  //crew", phone.Send("tap CrewIconBox"));
        Assert.Contains("(SettingsPage)  //settings", phone.Send("tap SettingsIconBox"));
        Assert.Contains("(MyDetailsPage)  //crew", phone.Send("back"));
        Assert.Contains("(RacePage)  //race", phone.Send("back"));
        Assert.Contains("(MainPage)  //home", phone.Send("back"));
    }
}
