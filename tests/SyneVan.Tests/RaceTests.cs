using System.Text.RegularExpressions;

namespace SyneVan.Tests;

public class RaceTests
{
    // A race with its crew and watch schedule, as Race details and Watch setup store them.
    static void SaveRace(DateTime gun, string course = "", string name = "Round the Island")
    {
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        FileManager.SaveAllKnownCrew(new[] { me, ben });
        FileManager.SaveRaceCrew(new[] { me, ben });
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = name;
        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.DurationHours = 8;
        config.WatchStartTime = gun.TimeOfDay;
        config.CourseType = course;
        config.ClassStarts = new() { new ClassStart { Class = "IRC 1", StartTime = gun.TimeOfDay } };
        WatchSystemConfig.SaveToPreferences(config);
        FileManager.SaveSchedule(new[]
        {
            new WatchShift { StartTime = gun, EndTime = gun.AddHours(4), AssignedCrew = { me } },
            new WatchShift { StartTime = gun.AddHours(4), EndTime = gun.AddHours(8), AssignedCrew = { ben } },
        });
    }

    // A job row's tick: the "@N" printed on the line above its text.
    static string Tick(Device phone, string job) =>
        Regex.Match(phone.Screen, $"CheckBox \\w+ (@\\d+)\nLabel \"{job}\"").Groups[1].Value;

    // Job 1: the race hub ends a running race (with the finish timing offered) and closes it:
    // archived to the calendar's past (where it can be deleted), schedule and race crew cleared.
    [Fact]
    public void Hub_EndsAndClosesTheRace()
    {
        using var phone = new Device().Welcome("Anna");
        SaveRace(HomeTests.Minute(DateTime.Now).AddMinutes(-30));
        phone.Send("go //race");
        Assert.Contains("Under way since", phone.Screen);
        phone.Send("tap End race");
        Assert.Contains("End race and time the boats finishing", phone.Screen);
        phone.Send("tap End race");
        Assert.Contains("Race ended", phone.WaitFor("Race ended"));
        phone.Send("tap OK");
        Assert.Contains("Finished", phone.Screen);
        phone.Send("tap Close race");
        phone.Send("tap Close race");
        Assert.Contains("No race set up", phone.WaitFor("Race closed"));
        Assert.Empty(FileManager.LoadSchedule());
        Assert.Empty(FileManager.LoadRaceCrew());
        phone.Send("tap OK");
        phone.Send("tap Set up");
        Assert.Contains("(RaceCalendarPage)", phone.Screen);
        Assert.Contains("Round the Island", phone.Screen[phone.Screen.IndexOf("PAST")..]);
        phone.Send("tap Round the Island > Delete");
        Assert.Contains("Remove Round the Island from the calendar?", phone.Screen);
        phone.Send("tap Delete");
        Assert.Contains("No past races yet", phone.Screen);
        Assert.Empty(FileManager.LoadRaceArchive());
    }

    // Ending a race saves its config onto the just-archived row (same race id): the archive keeps
    // its sailed crew, watch count and end time, so the calendar's PAST shows the crew.
    [Fact]
    public void Hub_EndedRaceKeepsItsArchivedCrewAndWatches()
    {
        using var phone = new Device().Welcome("Anna");
        SaveRace(HomeTests.Minute(DateTime.Now).AddMinutes(-30));
        // A race started from the calendar carries an id (ClearCurrentRace issues one).
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceId = Guid.NewGuid();
        WatchSystemConfig.SaveToPreferences(config);
        phone.Send("go //race");
        phone.Send("tap End race");
        phone.Send("tap End race");
        phone.WaitFor("Race ended");
        phone.Send("tap OK");
        phone.Send("go //racecalendar");
        Assert.Contains("2 crew", phone.Screen[phone.Screen.IndexOf("PAST")..]);
        var race = Assert.Single(FileManager.LoadRaceArchive());
        Assert.Equal((2, 2), (race.CrewIds.Count, race.ShiftCount));
        Assert.NotEqual(default, race.EndedAt);
    }

    // Closing the race re-dates a recurring almanac entry (its date is cleared on disk) even when
    // every entry is recurring.
    [Fact]
    public void Hub_CloseReDatesTheRecurringAlmanac()
    {
        using var phone = new Device().Welcome("Anna");
        SaveRace(HomeTests.Minute(DateTime.Now).AddMinutes(-30));
        FileManager.SaveAlmanac(new List<AlmanacEntry> { new() { Name = "Sill gate", Recurring = true, When = DateTime.Today.AddHours(15) } });
        phone.Send("go //race");
        phone.Send("tap End race");
        phone.Send("tap End race");
        phone.WaitFor("Race ended");
        phone.Send("tap OK");
        phone.Send("tap Close race");
        phone.Send("tap Close race");
        phone.WaitFor("Race closed");
        Assert.Null(Assert.Single(FileManager.LoadAlmanac()).When);
    }

    // A regatta: the next race starts from the sheet's "In 5 minutes", the Results chip lists the
    // sailed race, and "No more races" closes the day.
    [Fact]
    public void Hub_RegattaNextRaceResultsAndNoMoreRaces()
    {
        using var phone = new Device().Welcome("Anna");
        SaveRace(HomeTests.Minute(DateTime.Now).AddMinutes(-30), CourseTypes.Regatta, "Cowes Week");
        phone.Send("go //race");
        Assert.Contains("Race 1 under way", phone.Screen);
        phone.Send("tap Start next race");
        phone.Send("tap In 5 minutes");
        Assert.Contains("The gun is in 5 minutes", phone.WaitFor("Race 2 started"));
        Assert.Equal(2, WatchSystemConfig.LoadFromPreferences().RegattaRaceNumber);
        phone.Send("tap OK");
        Assert.Contains("Race 2 starts", phone.Screen);
        phone.Send("tap Results");
        Assert.Contains("Cowes Week — Race 1", phone.Screen);
        phone.Send("back");
        phone.Send("tap No more races");
        phone.Send("tap No more races");
        Assert.Contains("No race set up", phone.WaitFor("Regatta closed"));
        Assert.Contains(FileManager.LoadRaceArchive(), r => r.Name == "Cowes Week — Race 1");
    }

    // AP +1 and +15 stack onto the start and every class's own AP; Reset clears them all.
    [Fact]
    public void Hub_PostponementStacksAndResets()
    {
        using var phone = new Device().Welcome("Anna");
        var gun = HomeTests.Minute(DateTime.Now).AddHours(2);
        SaveRace(gun);
        phone.Send("go //race");
        phone.Send("tap AP?");
        phone.Send("tap AP +1");
        phone.Send("tap AP +15");
        Assert.Contains($"AP flying — start postponed 16 min to {gun.AddMinutes(16):HH:mm}", phone.Screen);
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal(16, config.StartPostponementMinutes);
        Assert.Equal(16, config.ClassStarts.Single().ApMinutes);
        phone.Send("tap Reset");
        config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal(0, config.StartPostponementMinutes);
        Assert.Equal(0, config.ClassStarts.Single().ApMinutes);
    }

    // Every tile of the hub opens its page.
    [Fact]
    public void Hub_TilesOpenTheirPages()
    {
        using var phone = new Device().Welcome("Anna");
        SaveRace(HomeTests.Minute(DateTime.Now).AddMinutes(-30));
        foreach (var (tile, page) in new[] { ("Race details", "RaceDetailsPage"), ("Race crew", "CrewPickerPage"),
            ("Watch system", "WatchSetupPage"), ("Race entry", "RaceEntryPage"), ("Pre-race jobs", "RaceJobsPage"),
            ("Almanac", "AlmanacPage"), ("Watch chart", "WatchChartPage"), ("Handicap", "HandicapPage"),
            ("Helm", "HelmTrackerPage"), ("Schedule", "SchedulePage"), ("Tides", "TidesPage"),
            ("Race result", "RaceResultPage"), ("Delivery", "DeliverySetupPage"), ("Snagging list", "SnagListPage") })
        {
            phone.Send("go //race");
            phone.Send("tap " + tile);
            Assert.Contains($"({page})", phone.Screen);
        }
    }

    // Job 2: Race details saves the edits, and a start moved later moves the watch schedule with it.
    [Fact]
    public void Details_SaveMovesTheScheduleWithTheStart()
    {
        using var phone = new Device().Welcome("Anna");
        var gun = HomeTests.Minute(DateTime.Now).AddDays(1);
        SaveRace(gun);
        phone.Send("go //race");
        phone.Send("tap Race details");
        phone.Send("type RaceNameEntry fastnet race");
        phone.Send("pick CoursePicker Offshore Round");
        phone.Send($"pick StartTimePicker {gun.AddMinutes(90):HH:mm}");
        phone.Send("type DistanceEntry 695");
        phone.Send("type RaceEntryUrlEntry https://example.org/si.pdf");
        phone.Send("tap Save");
        Assert.Contains("Race details updated.", phone.WaitFor("Saved"));
        phone.Send("tap OK");
        Assert.Contains("Fastnet Race", phone.Screen);
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal(CourseTypes.RoundTheMarks, config.CourseType);
        Assert.Equal(695, config.RaceDistanceNm);
        Assert.Equal("https://example.org/si.pdf", config.RaceEntryUrl);
        Assert.Equal(gun.AddMinutes(90), FileManager.LoadSchedule().Min(w => w.StartTime));
    }

    // Job 3 and 4: a race added to the calendar gets availability answers and a picked crew,
    // then Start makes it the current race with that crew.
    [Fact]
    public void Calendar_AddPlanAvailabilityAndStart()
    {
        using var phone = new Device().Welcome("Anna");
        FileManager.SaveAllKnownCrew(FileManager.LoadAllKnownCrew().Concat(new[] { new CrewMember { Name = "Ben" }, new CrewMember { Name = "Cat" } }));
        phone.Send("go //racecalendar");
        phone.Send("tap + Add a race");
        phone.Send("type RaceNameEntry Autumn Series");
        phone.Send("tap Save");
        Assert.Contains("Autumn Series", phone.Screen[phone.Screen.IndexOf("UPCOMING")..]);
        phone.Send("tap Availability");
        phone.Send("tap —");
        phone.Send("tap —");
        Assert.Contains("2 available · 0 maybe · 0 out · 1 no reply", phone.Screen);
        phone.Send("tap Pick all available");
        Assert.Contains("2 picked", phone.Screen);
        phone.Send("tap Save");
        phone.Send("tap OK");
        var race = FileManager.LoadUpcomingRaces().Single();
        Assert.Equal(2, race.SelectedCrewIds.Count);
        Assert.Equal(2, FileManager.LoadAvailability().Count(a => a.RaceId == race.Id));
        phone.Send("go //racecalendar");
        phone.Send("tap Start");
        phone.Send("tap Start race");
        phone.Send("tap Start new");
        Assert.Contains("Race details saved. Set up the watch system and crew next.", phone.WaitFor("New race started"));
        phone.Send("tap OK");
        Assert.Contains("(RacePage)", phone.Screen);
        Assert.Contains("Autumn Series", phone.Screen);
        Assert.Equal(2, FileManager.LoadRaceCrew().Count);
        Assert.Empty(FileManager.LoadUpcomingRaces());
    }

    // An archived race still to come keeps its crew's availability replies (given on My
    // availability, under the archive entry's id) when its Availability button brings it back.
    [Fact]
    public void Calendar_AnArchivedRaceKeepsItsRepliesWhenBroughtBack()
    {
        using var phone = new Device().Welcome("Anna");
        var ben = new CrewMember { Name = "Ben" };
        FileManager.SaveAllKnownCrew(FileManager.LoadAllKnownCrew().Append(ben));
        var entry = new RaceArchiveEntry { Name = "Spring Series", StartedAt = DateTime.Today.AddDays(3).AddHours(10), DurationHours = 4 };
        FileManager.SaveRaceArchive(new List<RaceArchiveEntry> { entry });
        FileManager.SaveAvailability(new List<CrewAvailability> { new() { RaceId = entry.Id, CrewId = ben.Id, Status = AvailabilityStatus.Available } });
        phone.Send("go //racecalendar");
        Assert.Contains("1 available · 0 maybe · 0 picked", phone.Screen);
        phone.Send("tap Availability");
        Assert.Contains("1 available · 0 maybe · 0 out · 1 no reply", phone.Screen);
        Assert.Empty(FileManager.LoadRaceArchive());
        Assert.Equal(entry.Id, Assert.Single(FileManager.LoadUpcomingRaces()).Id);
    }

    // Replies set on a race's Availability page and not yet saved survive the page appearing again.
    [Fact]
    public void Availability_UnsavedRepliesSurviveThePageAppearingAgain()
    {
        using var phone = new Device().Welcome("Anna");
        FileManager.SaveAllKnownCrew(FileManager.LoadAllKnownCrew().Append(new CrewMember { Name = "Ben" }));
        phone.Send("go //racecalendar");
        phone.Send("tap + Add a race");
        phone.Send("type RaceNameEntry Autumn Series");
        phone.Send("tap Save");
        phone.Send("tap Availability");
        phone.Send("tap —");
        Assert.Contains("1 available · 0 maybe · 0 out · 1 no reply", phone.Screen);
        // The window loses focus (Invite crew's share sheet) and gets it back: on Windows the page
        // appears again, as MAUI's WinUI window sends it.
        phone.Host.Run(() =>
        {
            var page = Shell.Current.CurrentPage;
            foreach (var send in new[] { "SendDisappearing", "SendAppearing" })
                typeof(Page).GetMethod(send, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.Invoke(page, null);
        });
        phone.Send("show");
        Assert.Contains("1 available · 0 maybe · 0 out · 1 no reply", phone.Screen);
    }

    // An organiser's CSV, picked for Race entry's quick import.
    internal static void QuickImport(Device phone, string csv)
    {
        var file = Path.Combine(phone.DataDir, "entry.csv");
        File.WriteAllText(file, csv);
        phone.Send("go //raceentry");
        phone.Send("tap IMPORT RACE ENTRY");
        phone.Send("file " + file);
        phone.Send("tap Quick import");
    }

    // Job 5: an organiser's CSV through the file picker fills the entry list, classed and ticked in;
    // a boat's "In race" tick comes off; search and the entered-only switch narrow it.
    [Fact]
    public void Entry_ImportsACsvAndSearches()
    {
        using var phone = new Device().Welcome("Anna");
        QuickImport(phone, "Boat,Sail No,Class,TCC\nJolie Brise,GBR 1,IRC 1,1.050\nSlowcoach,GBR 2,IRC 2,0.950\nArrow,GBR 3,IRC 1,1.010\n");
        Assert.Contains("3 added. Entry list replaced — 3 boats now in this race.", phone.WaitFor("Imported"));
        phone.Send("tap OK");
        Assert.Contains("GBR 2 · IRC 2", phone.Screen);
        var fleet = FileManager.LoadCompetitors();
        Assert.Equal(3, fleet.Count(c => c.InThisRace));
        Assert.Equal(1.05, fleet.Single(c => c.Name == "Jolie Brise").Rating);
        // Arrow's "In race" tick (the first under its sail number and class) taken off.
        phone.Send("check " + Regex.Match(phone.Screen, "Label \"GBR 3 · IRC 1\"\nCheckBox on (@\\d+)").Groups[1].Value + " off");
        Assert.False(FileManager.LoadCompetitors().Single(c => c.Name == "Arrow").InThisRace);
        phone.Send("tap FIND A BOAT");
        phone.Send("type BoatSearchEntry slow");
        Assert.Contains("Slowcoach", phone.Screen);
        Assert.DoesNotContain("Jolie Brise", phone.Screen);
    }

    // A list whose headers name no field: each column's picker is set by hand, and the import
    // takes the boats from them.
    [Fact]
    public void Entry_MappedImportTakesTheColumnsPickedByHand()
    {
        using var phone = new Device().Welcome("Anna");
        var csv = Path.Combine(phone.DataDir, "entry.csv");
        File.WriteAllText(csv, "Entrant,Nr,Grp,Sys,Hcp\nMoonshine,GBR 11,Red,IRC,1.020\nKestrel,GBR 12,Blue,PHRF,90\n");
        phone.Send("go //raceentry");
        phone.Send("tap IMPORT RACE ENTRY");
        phone.Send("tap Import with column mapping…");
        phone.Send("file " + csv);
        phone.Send("tap Pick CSV or Excel…");
        Assert.Contains("0 added · 0 updated · 2 skipped", phone.Screen);
        var pickers = Regex.Matches(phone.Screen, "Picker: .* (@\\d+)").Select(m => m.Groups[1].Value).ToList();
        foreach (var (picker, field) in pickers.Zip(new[] { "Boat name", "Sail number", "Class", "Handicap type (IRC/PHRF)", "Rating" }))
            phone.Send($"pick {picker} {field}");
        Assert.Contains("2 added · 0 updated · 0 skipped", phone.Screen);
        phone.Send("tap Apply import");
        phone.Send("tap Import");
        Assert.Contains("Entry list replaced — 2 boats now in this race.", phone.WaitFor("Import complete"));
        var kestrel = FileManager.LoadCompetitors().Single(c => c.Name == "Kestrel");
        Assert.Equal(("GBR 12", "Blue", HandicapType.PHRF, 90.0, true), (kestrel.SailNumber, kestrel.Class, kestrel.Type, kestrel.Rating, kestrel.InThisRace));
    }

    // A list with ratings and no classes: the imported boats are classed by rating, and their rows say so.
    [Fact]
    public void Entry_ImportWithRatingsShowsTheClassesAtOnce()
    {
        using var phone = new Device().Welcome("Anna");
        QuickImport(phone, "Boat,Sail No,TCC\nJolie Brise,GBR 1,1.050\n");
        Assert.Contains("1 auto-classed.", phone.WaitFor("Imported"));
        Assert.Contains("GBR 1 · IRC Two", phone.Send("tap OK"));
    }

    // A boat taken out of the race takes its rival tick with it: the cap of three then counts only
    // the rivals left, and another entered boat can be ticked.
    [Fact]
    public void Entry_ABoatTakenOutOfTheRaceIsNoLongerARival()
    {
        using var phone = new Device().Welcome("Anna");
        QuickImport(phone, "Boat,Sail No,Class,TCC\nJolie Brise,GBR 1,IRC 1,1.050\nSlowcoach,GBR 2,IRC 2,0.950\nArrow,GBR 3,IRC 1,1.010\nPuffin,GBR 4,IRC 2,0.990\n");
        phone.WaitFor("Imported");
        phone.Send("tap OK");
        // A row's ticks under its sail number and class: 1 is "In race", 2 "Home page rival".
        string Tick(string sail, int which) => Regex.Match(phone.Screen, sail + " · IRC \\d\"\nCheckBox \\w+ (@\\d+)\nCheckBox \\w+ (@\\d+)").Groups[which].Value;
        foreach (var sail in new[] { "GBR 1", "GBR 2", "GBR 3" }) phone.Send($"check {Tick(sail, 2)} on");
        Assert.Matches("GBR 3 · IRC 1\"\nCheckBox off @\\d+\nCheckBox off @", phone.Send($"check {Tick("GBR 3", 1)} off"));   // Arrow leaves
        phone.Send($"check {Tick("GBR 4", 2)} on");
        Assert.Equal(new[] { "Jolie Brise", "Puffin", "Slowcoach" }, FileManager.LoadCompetitors().Where(c => c.IsMain).Select(c => c.Name).OrderBy(n => n));
    }

    // A list with no header row asks which column holds the boat names.
    [Fact]
    public void Entry_AsksForTheNameColumnWhenNoneIsFound()
    {
        using var phone = new Device().Welcome("Anna");
        QuickImport(phone, "101,Moonshine\n202,Kestrel\n");
        Assert.Contains("Col 2: Moonshine / Kestrel", phone.WaitFor("Which column has the boat names?"));
        phone.Send("tap Col 2: Moonshine / Kestrel");
        phone.WaitFor("Imported");
        phone.Send("tap OK");
        Assert.Contains("Kestrel", phone.Screen);
        Assert.Equal(new[] { "Kestrel", "Moonshine" }, FileManager.LoadCompetitors().Select(c => c.Name).OrderBy(n => n));
    }

    // Job 6: the shared pre-race jobs: add a job, load a template (it then offers Unload), share as
    // text, edit a job, tick it done, and clear all (the boat's admin).
    [Fact]
    public void Jobs_AddLoadTemplateAndShare()
    {
        using var phone = new Device().Welcome("Anna");
        SaveRace(HomeTests.Minute(DateTime.Now).AddHours(3));
        phone.Send("go //race");
        phone.Send("tap Pre-race jobs");
        phone.Send("tap + Add a job");
        phone.Send("type NewJobEntry Check the reef lines");
        phone.Send("tap Add job");
        phone.Send("tap Show templates");
        phone.Send("tap Load");
        Assert.Contains("Unload", phone.Screen);
        phone.Send("tap Hide templates");
        Assert.Contains("13 to do · 0 done", phone.Screen);
        Assert.Contains(FileManager.LoadRaceJobs(), j => j.Text == "Check the reef lines");
        phone.Send("tap Share full list");
        Assert.Contains("[share] Pre-race jobs", phone.Screen);
        Assert.Contains("Check weather and tides", phone.Screen);
        phone.Send("tap Edit");
        phone.Send("type EditJobEntry Check the reef lines and jackstays");
        phone.Send("tap Save");
        Assert.Contains(FileManager.LoadRaceJobs(), j => j.Text == "Check the reef lines and jackstays");
        phone.Send($"check {Tick(phone, "Check the reef lines and jackstays")} on");
        Assert.Contains("12 to do · 1 done", phone.Screen);
        Assert.Equal("Anna", FileManager.LoadRaceJobs().Single(j => j.IsDone).DoneByName);
        phone.Send("tap Clear all");
        Assert.Contains("Remove all 13 jobs from this checklist?", phone.Screen);
        phone.Send("tap Clear all");
        Assert.Empty(FileManager.LoadRaceJobs());
    }

    // A template is renamed in its prompt's field.
    [Fact]
    public void Jobs_ATemplateIsRenamedInItsPrompt()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //race");
        phone.Send("tap Pre-race jobs");
        phone.Send("tap Show templates");
        phone.Send("tap " + Regex.Match(phone.Screen, "Label \"Galley · 15 jobs\"\nButton \"Load\" @\\d+\nButton \"Edit\" (@\\d+)").Groups[1].Value);
        phone.Send("tap Rename");
        phone.Send("type " + Regex.Match(phone.Screen, "Entry \"Galley\" (@\\d+)").Groups[1].Value + " food and drink");
        phone.Send("tap OK");
        Assert.Contains("Food and drink · 15 jobs", phone.Screen);
        Assert.Contains(FileManager.LoadJobTemplates(), t => t.Name == "Food and drink");
    }

    // The personal Preparation list starts from the bundled PreparationTemplates.json (its Packing
    // list, as the empty list's hint says); Start again unticks what is kept and drops a one-off.
    [Fact]
    public void Jobs_PreparationListOffersTheBundledTemplates()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Preparation");
        Assert.Contains("load the Packing list", phone.Screen);
        phone.Send("tap Show templates");
        Assert.Contains("Packing list · 9", phone.Screen);
        phone.Send("tap Load");
        phone.Send("tap Hide templates");
        Assert.Contains("Foul-weather jacket and trousers", phone.Screen);
        Assert.Equal(9, FileManager.LoadPreparation().Count);
        phone.Send("tap + Add an item");
        phone.Send("type NewJobEntry spare batteries");
        phone.Send("check NewRecurringCheck off");
        phone.Send("tap Add item");
        phone.Send($"check {Tick(phone, "Spare batteries")} on");
        phone.Send($"check {Tick(phone, "Boots")} on");
        phone.Send("tap Start again");
        Assert.Contains("untick the 1 item you keep for every race, and drop the 1 item you only needed once", phone.Screen);
        phone.Send("tap Start again");
        Assert.Contains("9 to do · 0 done", phone.Screen);
        Assert.DoesNotContain(FileManager.LoadPreparation(), j => j.IsDone || j.Text == "Spare batteries");
    }

    // Job 7: the race result is saved, and the shared text carries the corrected time from the
    // boat's IRC rating (elapsed × TCC).
    [Fact]
    public void Result_SavesAndSharesTheCorrectedTime()
    {
        using var phone = new Device().Welcome("Anna");
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.1;
        SaveRace(HomeTests.Minute(DateTime.Now).AddHours(-3));
        phone.Send("go //race");
        phone.Send("tap Race result");
        phone.Send("type ElapsedHoursEntry 2");
        phone.Send("type ElapsedMinutesEntry 0");
        phone.Send("type OverallPosEntry 3");
        phone.Send("type OverallFleetEntry 40");
        phone.Send("tap Save");
        Assert.Contains("Race result saved.", phone.WaitFor("Saved"));
        phone.Send("tap OK");
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal(3, config.ResultOverallPosition);
        Assert.Equal(120, config.ResultElapsedMinutes);
        phone.Send("tap Share result");
        Assert.Contains("[share]", phone.Screen);
        Assert.Contains("Corrected: 2h 12m", phone.Screen);
    }
}
