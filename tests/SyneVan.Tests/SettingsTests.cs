/*
 * Drives the Settings area through a simulated phone (Device) that takes text commands such as
 * "menu", "tap", "check", "pick", "type" and "back", and returns the printed screen for the
 * assertions to search. Each test starts with a fresh Device welcomed as Anna and disposes it at
 * the end. Several tests also read AppSettings, FileManager or the clipboard directly, to confirm
 * that a choice made on screen was stored and not only shown.
 */
namespace SyneVan.Tests;

public class SettingsTests
{
    [Fact]
    public void EachTileAndRowOfTheSettingsHubOpensItsPage()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Settings");
        // Each pair is the subtitle text tapped on the Settings hub and the "(PageClass)" marker
        // the printed screen must contain once that page has opened.
        foreach (var (subtitle, page) in new[]
        {
            ("Share with crew and browsers", "(SettingsDevicePage)"), ("Watch and alarm questions", "(SettingsFaqPage)"),
            ("Theme, 24-hour clock, brightness", "(SettingsDisplayPage)"), ("The steps to get a boat sailing", "(GettingStartedPage)"),
            ("Watch limits, patterns and night hours", "(SettingsWatchPage)"), ("Class-rating bands for the fleet", "(SettingsRacePage)"),
            ("Sailing region, tides, weather model", "(SettingsDataPage)"), ("Garmin watches for sailing, scored and priced", "(GarminWatchesPage)"),
            ("Sign in, and keep your boats and details safe", "(AccountPage)"), ("Save the boat to a file, restore it, or start again", "(SettingsBackupPage)"),
            ("Version, the story, and supporting the app", "(SettingsAboutPage)"),
        })
        {
            var seen = phone.Send("tap " + subtitle);
            // The screen must also lack "[unhandled]", so a page that opens but throws while
            // loading still fails; the message carries the whole screen to show what opened
            // instead.
            Assert.True(seen.Contains(page) && !seen.Contains("[unhandled]"), $"{subtitle} did not open {page}:\n{seen}");
            // Back must land on the hub again, so every tap in the loop starts from the same
            // screen.
            Assert.Contains("(SettingsPage)  //settings", phone.Send("back"));
        }
    }

    [Fact]
    public void DisplayChoicesApplyAtOnceAndShowAcrossTheApp()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Display");
        var day = phone.Send("tap ThemeDayButton");
        Assert.Contains("#ThemeStatusLabel \"Day palette locked on.\"", day);
        Assert.Contains("#HomeIconImage \"home_icon_day.png\"", day);
        Assert.Contains("#HomeIconImage \"home_icon_night.png\"", phone.Send("tap ThemeNightButton"));

        // The 12-hour clock is chosen before the nudge so Home's clock later reads with AM or PM;
        // the reset below reads UTC+00:00, so the phone's zone here is UTC and one −1h nudge locks
        // boat time to UTC−01:00.
        phone.Send("check Use24HourSwitch off");
        var nudged = phone.Send("tap Boat time  −1h");
        Assert.True(nudged.Contains("#BoatTimeStatusLabel \"Locked to UTC−01:00.\""), nudged);
        phone.Send("check FeetSwitch on");
        phone.Send("check FahrenheitSwitch on");
        Assert.True(AppSettings.UseFahrenheit);

        // Home's clock reads in boat time on the 12-hour clock; boat details measure in feet.
        var home = phone.Send("menu Home");
        // The pattern takes any date text, then an hour of one or two digits, AM or PM and the
        // boat-time zone, because the time shown depends on when the test runs.
        Assert.Matches(@"#CondTimeLabel ""[^""]* \d{1,2}:\d\d [AP]M  · boat time \(UTC−01:00\)""", home);
        Assert.Contains("#BoatLengthLabel \"Length (ft)\"", phone.Send("menu Boat details"));

        // Following the phone's zone again undoes the nudge.
        phone.Send("menu Display");
        Assert.Contains("#BoatTimeStatusLabel \"Locked to UTC+00:00.\"", phone.Send("tap Reset to phone's current zone"));
    }

    [Fact]
    public void AboutShowsTheVersionOpensItsLinksAndDraftsTheContactEmail()
    {
        using var phone = new Device().Welcome("Anna");
        var about = phone.Send("menu About");
        Assert.Contains("#VersionLabel \"Version 1.0.0 (1)\"", about);
        // The first-opened date is formatted from DateTime.Now with the same pattern, since the
        // Device was created during this run.
        Assert.Contains($"First opened on this phone: {DateTime.Now:d MMM yyyy}", about);
        Assert.Contains("[opens] https://crewwatch.example/", phone.Send("tap Visit crewwatch.example"));
        Assert.Contains("[opens] https://crewwatch.example/privacy", phone.Send("tap View privacy policy"));

        phone.Send("type MessageEditor The countdown froze at the gun");
        phone.Send("pick TopicPicker An idea");
        var mail = phone.Send("tap Send email");
        // The subject is built from the picked topic, "An idea" becoming "Feature idea", and the
        // message is followed by a separator line and the app version; the mail also names the
        // platform.
        Assert.Contains("[e-mail] to support@crewwatch.example: SyneVan — Feature idea\nThe countdown froze at the gun\n\n---\nSyneVan 1.0.0 (1)\n", mail);
        Assert.Contains("WinUI", mail);
    }

    [Fact]
    public void FaqShowsItsQuestionsInTheDevicesWordsAndHidesTheGarminCardWithoutAWatch()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Settings");
        var faq = phone.Send("tap Watch and alarm questions");
        Assert.Contains("Label \"Can I set alarms on my phone instead of a watch?\"", faq);
        Assert.Contains("Label \"Can I use a different account on this computer?\"", faq);   // the helm's laptop
        Assert.Contains("Label \"THE GARMIN WATCH\"", faq);
        phone.Send("back");

        phone.Send("menu Crew");
        phone.Send("tap Your data, and this device's watch pairing");
        // Choosing No watch on Crew's pairing page is what hides the Garmin card; the FAQ is then
        // reopened from the hub so it is built again.
        phone.Send("pick WatchTypePicker No watch");
        phone.Send("back");
        phone.Send("menu Settings");
        faq = phone.Send("tap Watch and alarm questions");
        Assert.DoesNotContain("THE GARMIN WATCH", faq);
        Assert.Contains("Label \"Does SyneVan need a signal?\"", faq);
    }

    [Fact]
    public void GettingStartedEvaluatesTheStepsOpensEachAndRemembersWhatIsDone()
    {
        using var phone = new Device().Welcome("Anna");
        var steps = phone.Send("go //settings/gettingstarted");
        Assert.Contains("Label \"0 of 9 done · next: your details\"", steps);
        Assert.Contains("(CrewDetailsPage)", phone.Send("tap 1. Your details"));
        phone.Send("back");
        Assert.Contains("(GarminWatchesPage)", phone.Send("tap 9. Consider a smartwatch"));
        steps = phone.Send("back");
        // Opening step 1 and step 9 adds only one to the count and leaves your details as next, so
        // looking at step 1's page does not by itself complete it.
        Assert.Contains("Label \"1 of 9 done · next: your details\"", steps);

        // The button's label flips with the stored GettingStartedHidden flag, which is checked
        // after each tap.
        Assert.Contains("Button \"Show the Getting started button\"", phone.Send("tap Hide the Getting started button"));
        Assert.True(AppSettings.GettingStartedHidden);
        Assert.Contains("Button \"Hide the Getting started button\"", phone.Send("tap Show the Getting started button"));
        Assert.False(AppSettings.GettingStartedHidden);
    }

    [Fact]
    public void MyWatchAndAlertsCopiesThePairingIdSyncsTheWatchAndSwitchesAlerts()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        var page = phone.Send("tap Your data, and this device's watch pairing");
        // The pairing id is read off the screen so it can be compared with what Copy puts on the
        // clipboard.
        var id = System.Text.RegularExpressions.Regex.Match(page, "#MyCrewIdLabel \"([^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(id);
        Assert.Contains("Watch pairing id copied to the clipboard.", phone.Send("tap Copy"));
        Assert.Equal(id, Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync().Result);
        phone.Send("tap OK");

        phone.Send("tap Sync and test connection");
        // Sync finishes in the background, so WaitFor waits for the status label; the host's
        // output must also show the watch receiving the data.
        var synced = phone.WaitFor("Sent to the watch");
        Assert.Contains("[watch] received", phone.Host.Output);
        Assert.Matches("#WatchSyncStatusLabel \"Sent to the watch [^\"]+ — \\d+ shifts.\"", synced);

        phone.Send("check NotificationsSwitch off");
        phone.Send("check PhoneAlarmsSwitch on");
        Assert.False(AppSettings.NotificationsEnabled);
        Assert.True(AppSettings.PhoneAlarmsEnabled);

        phone.Send("pick WatchTypePicker No watch");
        phone.Send("back");
        // Going back leaves the page, and the watch choice is then found stored as "None" on this
        // user's own crew record.
        Assert.Equal("None", FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId).WatchType);
    }
}
