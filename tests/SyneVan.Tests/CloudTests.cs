/*
 * End-to-end tests that drive simulated phones (Device) through screen commands and check that a
 * boat's state moves between phones in three ways: as a shared backup file imported on another
 * phone, as a phone restoring its own file, and as an online copy on the stub Services server.
 * Crew phones join that online copy with an invite, sync with it, and lose it when the owner
 * deletes the boat. OwnerInvitesColin builds and publishes the owner's boat and returns its data
 * folder and invite code. ColinJoins spends that code on a second Device, and Online and CloudId
 * let tests poll the server at the address inside the invite. Opening a new Device on a saved
 * DataDir stands for relaunching the same phone, so tests close one Device before opening the next
 * on its folder.
 */
using System.Text.RegularExpressions;

namespace SyneVan.Tests;

public class CloudTests
{
    /// <summary>
    /// Group 1 is the first absolute path ending in .json that follows a "[share file]" marker; the
    /// lazy .*? stops at the earliest such path. With no match the result is an empty string.
    /// </summary>
    static string SharedFile(string screen) => Regex.Match(screen, @"\[share file\] .*? (/\S+\.json)").Groups[1].Value;

    [Fact]
    public void TheBoatFileIsSharedAndTakenInAsANewBoatOrOverThisOne()
    {
        string boatFile, dataDir;
        using (var first = new Device().Welcome("Dan"))
        {
            // The folder is kept so the Device opened below relaunches this same phone with the
            // saved boat.
            dataDir = first.DataDir;
            first.Send("go //boatdetails");
            first.Send("type BoatNameEntry Sea Pie");
            first.Send("tap Save");
            first.Send("tap OK");
        }
        // The next launch writes the day's auto-backup of the named boat.
        using (var owner = new Device(dataDir))
        {
            // Home must be showing before the menu is used, so the launch has finished before the
            // backup page is read.
            owner.WaitFor("(MainPage)  //home");
            owner.Send("menu Backup and restore");
            // WaitFor keeps reading the screen until the text appears, rather than checking it
            // once.
            owner.WaitFor("saved synevan-autobackup-");
            Assert.Contains("#AutoBackupStatusLabel \"Last auto-backup:", owner.Screen);
            Assert.Contains("saved synevan-autobackup-", owner.Screen);
            // Checks the backup file on disk under AppData, not only the status label.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(owner.DataDir, "AppData"), "synevan-autobackup-*.json"));
            owner.Send("tap ShareStateButton");
            boatFile = SharedFile(owner.Screen);
            Assert.True(File.Exists(boatFile), owner.Screen);
            // The source argument is evaluated before the assignment, so the copy is made from the
            // shared path and boatFile then names the copy under a fresh GUID in the temp folder,
            // outside the owner's data folder.
            File.Copy(boatFile, boatFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
        }
        // A second phone with its own boat, so the imported file names a different boat and the
        // app must ask whether to replace or add.
        using var crew = new Device().Welcome("Eve");
        crew.Send("go //boatdetails");
        crew.Send("type BoatNameEntry Kestrel");
        crew.Send("tap Save");
        crew.Send("tap OK");
        crew.Send("menu Backup and restore");
        crew.Send("file " + boatFile);
        crew.Send("tap ImportStateButton");
        Assert.Contains("Sea Pie is a different boat", crew.Screen);
        Assert.Contains("Replace this boat", crew.Screen);
        // The first tap picks adding; the second confirms it.
        crew.Send("tap Add as a new boat");
        crew.Send("tap Add");
        // After the add, the imported boat is the one shown, and both boats must be listed under
        // My boats.
        crew.WaitFor("Label \"Sea Pie\"");
        crew.Send("menu My boats");
        Assert.Contains("Sea Pie", crew.Screen);
        Assert.Contains("Kestrel", crew.Screen);
    }

    [Fact]
    public void RestoringThisBoatsOwnFileKeepsTheRaceCrewsDetailsHeldOnThisPhone()
    {
        // One phone shares its own boat file and then imports that same file back.
        using var phone = new Device().Welcome("Dan");
        // Bio and qualifications are this phone's own and never ride in a boat file.
        var bob = new CrewMember { Name = "Bob", Bio = "Ten Fastnets", Qualifications = { "RYA Yachtmaster Offshore" } };
        // The crew member is appended to whatever known crew is already stored and also made the
        // whole race crew, set directly through FileManager rather than through the screens.
        FileManager.SaveAllKnownCrew(FileManager.LoadAllKnownCrew().Append(bob));
        FileManager.SaveRaceCrew(new[] { bob });
        phone.Send("menu Backup and restore");
        phone.Send("tap ShareStateButton");
        // The file just shared is fed straight back, so the boat matches and the import restores
        // instead of asking about a different boat.
        phone.Send("file " + SharedFile(phone.Screen));
        phone.Send("tap ImportStateButton");
        Assert.Contains("everything is restored", phone.WaitFor("everything is restored"));
        phone.Send("tap OK");
        // Lookup by Id, so Single fails if the restore dropped the crew member or added a second
        // copy.
        var raceBob = FileManager.LoadRaceCrew().Single(c => c.Id == bob.Id);
        Assert.Equal("Ten Fastnets", raceBob.Bio);
        Assert.Equal(new[] { "RYA Yachtmaster Offshore" }, raceBob.Qualifications);
    }

    [Fact]
    public void DataSourcesRefreshTidesAndWeatherFromTheServicesAndOpenTheirLinks()
    {
        // The phone is pointed at the stub server's Url, so every refresh below goes to it.
        using var server = new Services();
        using var phone = new Device(services: server.Url).Welcome("Gus");
        phone.Send("menu Data sources");
        phone.Send("pick TideRegionPicker US, Canada & Caribbean");
        phone.Send("type StationIdEntry 8518750");
        phone.Send("tap Refresh from NOAA");
        // \d+ accepts any number of entries, so the check does not depend on how much data the
        // stub returns.
        Assert.Matches("#NoaaStatusLabel \"Loaded \\d+ tide entries from NOAA.\"", phone.WaitFor("from NOAA."));
        phone.Send("type WorldTidesKeyEntry test-key-123");
        phone.Send("tap Refresh from WorldTides");
        Assert.Matches("#WorldTidesStatusLabel \"Loaded \\d+ tide entries from WorldTides", phone.WaitFor("from WorldTides for"));
        phone.Send("pick WeatherModelPicker ECMWF IFS — global, 0.25°");
        phone.Send("tap Refresh weather");
        Assert.Contains("#WeatherStatusLabel \"Last fetched", phone.WaitFor("Last fetched"));
        phone.Send("tap View on Windy");
        // Opening a link only prints an "[opens]" line on the screen; the check fixes the
        // coordinates prefix and leaves the rest of the address free.
        Assert.Contains("[opens] https://www.windy.com/?38,-76.2,", phone.Screen);
        phone.Send("tap Get a free WorldTides key");
        Assert.Contains("[opens] https://www.worldtides.info/register", phone.Screen);
    }

    /// <summary>Helen (with an account) names her boat Sea Pie, adds Colin Crew and makes his invite, which
    /// puts the boat online; <paramref name="before"/> runs on her phone first. Gives her data folder and the invite.</summary>
    static (string dir, string code) OwnerInvitesColin(Services server, Action<Device>? before = null)
    {
        // The Device is disposed when the method returns; only its DataDir and the invite code
        // outlive it, and callers reopen the phone with new Device(dir).
        using var helm = new Device(services: server.Url).Welcome("Helen");
        helm.Send("go //boatdetails");
        helm.Send("type BoatNameEntry Sea Pie");
        helm.Send("tap Save");
        helm.Send("tap OK");
        // The hook runs after the boat is named and before crew are added, so whatever it creates
        // is already in the boat that gets published.
        before?.Invoke(helm);
        helm.Send("menu Crew Directory");
        helm.Send("tap AddCrewButton");
        helm.Send("tap ChooseContactButton");
        helm.Send("tap NewContactButton");
        helm.Send("type NewNameEntry Colin");
        helm.Send("type NewSurnameEntry Crew");
        helm.Send("tap Add");
        helm.Send("tap Bow");
        helm.Send("tap AddCrewMemberButton");
        // Colin's row comes before Helen's, so the first Edit is his.
        helm.Send("tap Edit");
        Assert.Contains("Invite Colin Crew to Sea Pie", helm.Send("tap Invite to this boat"));
        // Takes the invite text from the share screen: the prefix followed by URL-safe base64
        // characters.
        var code = Regex.Match(helm.Send("tap Share the invite"), @"JTB1-[A-Za-z0-9_-]+").Value;
        // The invite page puts the sealed copy up; its address is the invite's "d".
        var id = CloudId(code);
        Assert.Matches("^[0-9a-f]{32}$", id);
        // Up to 40 half-second waits, about 20 seconds, stopping as soon as the server serves the
        // copy.
        for (var i = 0; i < 40 && !Online(server, id); i++) helm.Send("wait 0.5");
        Assert.True(Online(server, id), "no crew copy online");
        // The publish ends with the key boxes; the helm closes after it.
        helm.Send("wait 2");
        return (helm.DataDir, code);
    }

    static bool Online(Services server, string id)
    {
        // A new HttpClient per call; .Result blocks until the response arrives.
        using var http = new HttpClient();
        // Any success status counts as online, and any other status, such as a not-found, counts
        // as absent.
        return http.GetAsync($"{server.Url}/v1/boats/{id}/crew-copy").Result.IsSuccessStatusCode;
    }

    /// <summary>The online address an invite carries (its "d").</summary>
    static string CloudId(string code) => System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(
        code[5..].Replace('-', '+').Replace('_', '/').PadRight((code.Length - 5 + 3) / 4 * 4, '='))).RootElement.GetProperty("d").GetString()!;

    /// <summary>Colin's own phone joins Sea Pie with the invite.</summary>
    static Device ColinJoins(Services server, string code)
    {
        // The Device is returned still open, so the caller owns it and disposes it with using.
        var crew = new Device(services: server.Url).Welcome("Colin");
        crew.Send("menu My boats");
        crew.Send("tap JoinBoatButton");
        crew.Send("type InviteCodeEditor " + code);
        // The first Join checks the code and asks for confirmation; the second Join confirms.
        crew.Send("tap Join");
        Assert.Contains("Join Sea Pie as Colin Crew?", crew.WaitFor("as Colin Crew?"));
        crew.Send("tap Join");
        Assert.Contains("Joined Sea Pie", crew.WaitFor("as they were last put online", 20));
        crew.Send("tap OK");
        return crew;
    }

    [Fact]
    public void AnOwnerPutsTheBoatOnlineAndACrewPhoneJoiningWithTheInviteGetsItsCrewRaceAndSchedule()
    {
        using var server = new Services();
        // The data folder is discarded because this test never relaunches the owner's phone.
        var (_, code) = OwnerInvitesColin(server, helm =>
        {
            // Helen sets up her race and generates its watch schedule before she invites Colin.
            WatchTests.NameRace(helm);
            FileManager.SaveRaceCrew(FileManager.LoadAllKnownCrew());   // as WatchTests: the race crew page is the crew area's
            // The schedule must exist before the invite publishes the boat, so the crew phone
            // receives it on joining.
            Assert.Contains("8 shifts created.", WatchTests.Generate(helm));
            helm.Send("tap OK");
        });
        using var crew = ColinJoins(server, code);
        Assert.Contains("Sea Pie", crew.Send("menu My boats"));
        // After the join, the stored known crew must hold both the owner and the invited crew
        // member, brought in by the online copy.
        var known = FileManager.LoadAllKnownCrew().Select(c => c.DisplayName).ToList();
        Assert.Contains("Helen", known);
        Assert.Contains("Colin Crew", known);
        Assert.Contains("Fastnet", crew.Send("go //home"));
        // A schedule row starts with the race gun time formatted HH:mm.
        Assert.Contains($"Label \"{WatchTests.Gun:HH:mm}–", crew.Send("go //schedule"));
        Assert.Contains("Label \"Helen\"", crew.Screen);
    }

    [Fact]
    public void ACrewPhonesDetailsAndSharedTimingLeftOnlineReachTheOwnersNextSync()
    {
        using var server = new Services();
        var (helmDir, code) = OwnerInvitesColin(server, helm => TimingTests.AddPracticeFleet(helm));
        // Timed from the moment the owner's phone closed at the end of OwnerInvitesColin.
        var helmClosed = System.Diagnostics.Stopwatch.StartNew();
        using (var crew = ColinJoins(server, code))
        {
            crew.Send("menu Crew");
            crew.Send("tap Personal");
            // The phone number edited on the crew phone must later turn up in the owner's stored
            // crew.
            crew.Send("type PhoneEntry +44 7700 900002");
            crew.Send("tap Save");
            crew.Send("go //handicap/markping");
            crew.Send("tap AddRoundButton");
            crew.Send("type NewRoundNameEntry Mark 1");
            crew.Send("tap Add");
            crew.Send("tap SyneVan Red");
            crew.Send("tap Share my timing");
            // Sharing has to report that the timing was left online for the owner's phone to
            // collect.
            Assert.Contains("Left online.", crew.WaitFor("Timing shared"));
            crew.Send("tap OK");
        }
        // Helen opens the app a minute after she last synced: coming to the front, it syncs, picking up Colin's letter.
        Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, 62 - helmClosed.Elapsed.TotalSeconds)));
        using var owner = new Device(helmDir, server.Url);
        // Up to 20 tries: each one opens the timing page and checks for the crew's letter; if it
        // is not there yet, the phone goes home and waits half a second, giving the sync time to
        // land.
        for (var i = 0; i < 20 && !owner.Send("go //handicap/markping").Contains("From Colin Crew"); i++)
        {
            owner.Send("go //home");
            owner.Send("wait 0.5");
        }
        Assert.Contains("From Colin Crew — Mark 1", owner.Screen);
        // Only the one boat the crew tapped is logged.
        Assert.Contains("1 of 7 logged", owner.Screen);
        Assert.Equal("+44 7700 900002", FileManager.LoadAllKnownCrew().Single(c => c.DisplayName == "Colin Crew").Phone);
    }

    [Fact]
    public void TheOwnerDeletesTheBoatAndTheCrewPhonesNextSyncFindsNoOnlineCopy()
    {
        using var server = new Services();
        var (helmDir, code) = OwnerInvitesColin(server);
        string crewDir;
        // The crew phone joins and closes at once; only its folder is kept for the relaunch at the
        // end.
        using (var crew = ColinJoins(server, code)) crewDir = crew.DataDir;
        using (var owner = new Device(helmDir, server.Url))
        {
            owner.WaitFor("(MainPage)  //home");
            owner.Send("menu My boats");
            owner.Send("tap AddBoatButton");
            owner.Send("type NewBoatNameEntry Spare");
            owner.Send("tap Add and switch");
            owner.Send("tap Add");
            owner.Send("menu My boats");
            // Sea Pie is no longer the boat in use, so its row is the one with Delete.
            Assert.Contains("this also deletes the boat's online copy", owner.Send("tap Delete"));
            owner.Send("tap Delete");
            // Polls for up to about 10 seconds until the server stops serving the crew copy.
            for (var i = 0; i < 20 && Online(server, CloudId(code)); i++) owner.Send("wait 0.5");
            Assert.False(Online(server, CloudId(code)), "the crew copy is still online");
            Assert.DoesNotContain("Sea Pie", owner.Send("menu My boats"));
        }
        // The crew phone relaunched after the deletion; a manual sync must fail and say that no
        // online copy exists.
        using var back = new Device(crewDir, server.Url);
        back.WaitFor("(MainPage)  //home");
        back.Send("menu Sharing");
        back.Send("tap Sync now");
        Assert.Contains("Syncing online didn't work:\nThere is no online copy of this boat yet.", back.WaitFor("Couldn't sync"));
    }
}
