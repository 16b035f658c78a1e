/*
 * Tests for club races, the boat directory, class rating lists, the race calendar and entry-list
 * import, each driving a Device through screen commands and then checking stored data through
 * FileManager and AppSettings. Club tests run against Services with ownClubs set. Some of them
 * rewrite server.ClubsFile on disk in the middle of a test to stand for a club changing its race,
 * then poll the stored race until a background sync takes the change in. The other tests start
 * from TimingTests.Fresh. The two import tests share EntryCsv; WriteXlsx turns the same rows into
 * a minimal workbook, so the CSV and Excel paths see the same data and the same skipped row.
 */
namespace SyneVan.Tests;

public class ClubTests
{
    /// <summary>A new user with an account on stubs/Services, at Home.</summary>
    static Device Start(string services) => new Device(services: services).Welcome("Anna");

    /// <summary>From the calendar: find the club, open it, preview its passage race and join it in class IRC 2.</summary>
    static void JoinFoweyRace(Device phone)
    {
        // Each WaitFor holds until the next page's text appears before anything is tapped on it,
        // since search results, club pages and race pages are loaded from the server.
        phone.Send("menu Race calendar");
        phone.Send("tap JoinClubRaceButton");
        phone.Send("type SearchEntry royal");
        // "enter" submits the search from the field itself, not from the search button.
        phone.Send("enter SearchEntry");
        phone.WaitFor("Plymouth, England");
        phone.Send("tap Royal Western Yacht Club");
        phone.WaitFor("RACES TO COME");
        phone.Send("tap Plymouth to Fowey Passage Race");
        phone.WaitFor("BOATS ENTERED");
    }

    [Fact]
    public void JoinAClubRaceStoresTheRaceItsRatingListAndItsBoats()
    {
        using var server = new Services(ownClubs: true);
        using var phone = Start(server.Url);
        AppSettings.BoatName = "Morwenna";   // on the club's entry list, in IRC 2
        phone.Send("menu Race calendar");
        phone.Send("tap JoinClubRaceButton");
        // A one-letter search is refused with a message and no search is made.
        phone.Send("type SearchEntry r");
        phone.Send("tap SearchButton");
        Assert.Contains("Type at least two letters of the club's name.", phone.Screen);
        phone.Send("type SearchEntry royal");
        phone.Send("enter SearchEntry");
        phone.WaitFor("Plymouth, England");
        phone.Send("tap Royal Western Yacht Club");
        phone.WaitFor("RACES TO COME");
        // Marking the club as a favourite switches the button to its remove wording and stores the
        // club in AppSettings.FavouriteClubsJson.
        phone.Send("tap FavouriteButton");
        Assert.Contains("\"Remove from your clubs\"", phone.Screen);
        phone.Send("tap Plymouth to Fowey Passage Race");
        phone.WaitFor("BOATS ENTERED");
        // The start picker preselects IRC 2 at its gun, the class the boat name is entered in.
        Assert.Contains("Picker #StartPicker: IRC 2 · 10:40", phone.Screen);
        Assert.Contains("IRC 1 1.050 and over · IRC 2 0.980–1.050", phone.Screen);
        phone.Send("tap JoinButton");
        phone.WaitFor("Race added");
        phone.Send("tap OK");

        // Assert.Single makes the join store exactly one upcoming race.
        var race = Assert.Single(FileManager.LoadUpcomingRaces());
        Assert.Equal("Plymouth to Fowey Passage Race", race.Name);
        Assert.Equal(new TimeSpan(10, 40, 0), race.StartTime);
        Assert.Contains(FileManager.LoadClassBandSets(), s => s.Name == "IRC bands");
        // The club's entries are stored as competitors with their ratings, checked here by one
        // boat's name and exact rating.
        Assert.Contains(FileManager.LoadCompetitors(), c => c.Name == "Blue Jacket" && c.Rating == 1.082);
        Assert.Contains("rwyc-plymouth", AppSettings.FavouriteClubsJson);
        phone.WaitFor("(JoinRacePage)");
        // Going back to choose another club shows the favourites section, which the favourite
        // above filled.
        phone.Send("tap Choose another club");
        Assert.Contains("YOUR CLUBS", phone.Screen);
    }

    [Fact]
    public void ClubEntryRefreshWhileHomeShowsTakesTheClubsChangedEntryList()
    {
        using var server = new Services(ownClubs: true);
        using var phone = Start(server.Url);
        // The owner's first invite (here for her own second phone) puts the boat online.
        phone.Send("menu Crew Directory");
        // Opens the first crew row to make the invite that puts the boat online before the race is
        // joined.
        phone.Send("tap Edit");
        phone.Send("tap Invite to this boat");
        JoinFoweyRace(phone);
        phone.Send("tap JoinButton");
        phone.WaitFor("Race added");
        phone.Send("tap OK");
        // The club swaps a withdrawn boat for a late entry.
        File.WriteAllText(server.ClubsFile!, File.ReadAllText(server.ClubsFile!)
            .Replace("{ \"name\": \"Dunlin\", \"sailNumber\": \"GBR 6603\"", "{ \"name\": \"Kittiwake\", \"sailNumber\": \"GBR 7070\""));
        // The join goes up online (20 s after the invite's copy); that sync, with Home showing, looks at the club's entries.
        phone.Send("go //home");
        // Names of the boats the single stored race selects, found by matching SelectedFleetIds
        // against stored competitor Ids; an id with no matching competitor adds nothing.
        List<string> Fleet()
        {
            var race = Assert.Single(FileManager.LoadUpcomingRaces());
            return FileManager.LoadCompetitors().Where(c => race.SelectedFleetIds.Contains(c.Id)).Select(c => c.Name).ToList();
        }
        // Up to 80 half-second waits, about 40 seconds, for the sync that runs while Home is
        // showing.
        for (var i = 0; i < 80 && !Fleet().Contains("Kittiwake"); i++) phone.Send("wait 0.5");
        var fleet = Fleet();
        Assert.Contains("Kittiwake", fleet);
        Assert.DoesNotContain("Dunlin", fleet);
        // A swap keeps the fleet at five boats, so nothing else may be added or dropped.
        Assert.Equal(5, fleet.Count);
    }

    [Fact]
    public void ClubRefreshMovesAnotherClassGunAtOurTimeButNotOurStart()
    {
        using var server = new Services(ownClubs: true);
        // IRC 3 starts with IRC 2, our class.
        const string irc3 = "{ \"class\": \"IRC 3\", \"startTime\": \"10:50\" }";
        // Before the phone starts, IRC 3 is moved onto the 10:40 gun so that it shares our start.
        File.WriteAllText(server.ClubsFile!, File.ReadAllText(server.ClubsFile!).Replace(irc3, irc3.Replace("10:50", "10:40")));
        using var phone = Start(server.Url);
        AppSettings.BoatName = "Morwenna";   // on the club's entry list, in IRC 2
        phone.Send("menu Crew Directory");
        phone.Send("tap Edit");
        phone.Send("tap Invite to this boat");
        JoinFoweyRace(phone);
        phone.Send("tap JoinButton");
        phone.WaitFor("Race added");
        phone.Send("tap OK");
        // The club moves only IRC 3's gun.
        File.WriteAllText(server.ClubsFile!, File.ReadAllText(server.ClubsFile!).Replace(irc3.Replace("10:50", "10:40"), irc3.Replace("10:50", "11:00")));
        phone.Send("go //home");
        UpcomingRace Race() => Assert.Single(FileManager.LoadUpcomingRaces());
        // StartTime is nullable; while it is null the comparison with 11:00 is false and the loop
        // keeps waiting.
        TimeSpan? Irc3() => Race().ClassStarts.Single(c => c.Class == "IRC 3").StartTime;
        for (var i = 0; i < 80 && Irc3() != new TimeSpan(11, 0, 0); i++) phone.Send("wait 0.5");
        Assert.Equal(new TimeSpan(11, 0, 0), Irc3());
        // Our own start must stay 10:40 even though another class that shared our gun has moved.
        Assert.Equal(new TimeSpan(10, 40, 0), Race().StartTime);
    }

    [Fact]
    public void BoatDirectoryAddsEditsDeletesFiltersAndTakesThePracticeFleet()
    {
        using var phone = TimingTests.Fresh();
        phone.Send("menu Boat Directory");
        phone.Send("tap AddBoatButton");
        // The name is typed in lower case; the directory is expected to show it as "Kestrel".
        phone.Send("type NewNameEntry kestrel");
        phone.Send("type NewSailNumberEntry GBR 123");
        phone.Send("type NewRatingEntry 1.015");
        phone.Send("tap SaveNewBoatButton");
        Assert.Contains("Label \"Kestrel\"", phone.Screen);
        Assert.Contains("GBR 123 · IRC 1.015", phone.Screen);

        phone.Send("tap Kestrel");
        // This field is addressed by its placeholder text, quoted because the text contains
        // spaces.
        phone.Send("type \"Rating (TCC or s/nm)\" 1.025");
        phone.Send("tap Save");
        Assert.Contains("GBR 123 · IRC 1.025", phone.Screen);
        Assert.Equal(1.025, FileManager.LoadCompetitors().Single().Rating);

        phone.Send("tap PracticeFleetButton");
        phone.WaitFor("Practice fleet added");
        phone.Send("tap OK");
        // Seven competitors: Kestrel plus the practice fleet.
        Assert.Equal(7, FileManager.LoadCompetitors().Count);
        Assert.Contains("Remove the practice fleet", phone.Screen);
        phone.Send("type SearchEntry green");
        Assert.Contains("SyneVan Green", phone.Screen);
        Assert.DoesNotContain("Kestrel", phone.Screen);
        // "type" with no text clears the search, so only the class filter applies.
        phone.Send("type SearchEntry");
        phone.Send("pick ClassFilterPicker Unclassified");
        Assert.Contains("Kestrel", phone.Screen);
        // That one phrase is removed before the check, so any other "SyneVan" left on the screen
        // fails it.
        Assert.DoesNotContain("SyneVan", phone.Screen.Replace("SyneVan Red, Blue", ""));
        phone.Send("pick ClassFilterPicker All classes");

        // The same button now offers removal, which leaves only Kestrel stored.
        phone.Send("tap PracticeFleetButton");
        phone.WaitFor("Remove");
        phone.Send("tap Remove");
        Assert.Equal("Kestrel", FileManager.LoadCompetitors().Single().Name);

        phone.Send("tap Kestrel");
        // The first Delete opens a confirmation; the second confirms it.
        phone.Send("tap Delete");
        phone.Send("tap Delete");
        Assert.Empty(FileManager.LoadCompetitors());
        Assert.Contains("No other boats yet", phone.Screen);
    }

    [Fact]
    public void ClassRatingListsAreMadeEditedUsedAndAppliedToTheRacesBoats()
    {
        using var phone = TimingTests.Fresh();
        TimingTests.SaveRace();
        // One boat in the race, rated 1.03 and in a class that the new list's bands will
        // overwrite.
        FileManager.SaveCompetitors(new List<Competitor> { new() { Name = "Tern", Rating = 1.03, Class = "Cruisers", InThisRace = true } });
        phone.Send("menu Race settings");
        phone.Send("tap + New list");
        phone.Send("type \"e.g. RORC IRC\" Club IRC");
        phone.Send("tap Create");
        Assert.Contains("\"Club IRC\" is ready.", phone.Screen);
        // The new list opens with the default bands; the first band is renamed and saved on leaving the field.
        phone.Send("type \"IRC One\" Big boats");
        var list = FileManager.LoadClassBandSets().Single(s => s.Name == "Club IRC");
        Assert.Equal("Big boats", list.Bands[0].Name);
        phone.Send("tap Use for this race");
        // Choosing the list for this race stores its Id in the watch system configuration.
        Assert.Equal(list.Id, WatchSystemConfig.LoadFromPreferences().RatingListId);
        phone.Send("tap Apply to this race's boats");
        phone.WaitFor("Classes applied");
        Assert.Contains("Updated 1 of 1 boats in this race.", phone.Screen);
        // Applying the list moves the boat from its old class into the band the test expects for a
        // 1.03 rating.
        Assert.Equal("IRC Three", FileManager.LoadCompetitors().Single().Class);
    }

    [Fact]
    public void APlannedRaceIsAddedThenEditedFromTheCalendar()
    {
        using var phone = TimingTests.Fresh();
        phone.Send("menu Race calendar");
        phone.Send("tap AddUpcomingButton");
        phone.Send("type RaceNameEntry Autumn Cup");
        phone.Send("pick CoursePicker Day race");
        phone.Send("tap Save");
        phone.WaitFor("(RaceCalendarPage)");
        Assert.Contains("Day race (out and back same day)", phone.Screen);
        phone.Send("tap Edit");
        phone.Send("type RaceNameEntry Autumn Cup 2");
        phone.Send("type DistanceEntry 14");
        phone.Send("tap Save");
        phone.WaitFor("(RaceCalendarPage)");
        Assert.Contains("Autumn Cup 2", phone.Screen);
        var race = Assert.Single(FileManager.LoadUpcomingRaces());
        // Name and distance are compared as one tuple.
        Assert.Equal(("Autumn Cup 2", 14.0), (race.Name, race.RaceDistanceNm));
    }

    [Fact]
    public void APastRaceIsEditedFromTheCalendar()
    {
        using var phone = TimingTests.Fresh();
        TimingTests.SaveRace();
        phone.Send("go //race");
        // Each race action is tapped twice: once on the button and once on its confirmation.
        phone.Send("tap End race");
        phone.Send("tap End race");
        phone.WaitFor("Race ended");
        phone.Send("tap OK");
        phone.Send("tap Close race");
        phone.Send("tap Close race");
        phone.WaitFor("Race closed");
        phone.Send("tap OK");
        phone.Send("menu Race calendar");
        // Taps the Edit control inside the named race's row.
        phone.Send("tap Round the Island > Edit");
        phone.Send("pick StatusPicker Finished");
        phone.Send("type OverallPosEntry 3");
        phone.Send("type OverallFleetEntry 12");
        phone.Send("type ReviewEditor Light airs, a long beat home");
        phone.Send("tap Save");
        phone.WaitFor("(RaceCalendarPage)");
        // The saved position and fleet size must show as an ordinal result line.
        Assert.Contains("Result: 3rd overall (of 12)", phone.Screen);
        Assert.Contains("Light airs, a long beat home", phone.Screen);
        var race = Assert.Single(FileManager.LoadRaceArchive());
        Assert.Equal((RaceResultStatus.Finished, 3, 12), (race.ResultStatus, race.ResultOverallPosition, race.ResultOverallFleet));
    }

    /// <summary>
    /// A header plus three rows. The third row has no boat name and a sail number that matches no
    /// stored boat, so the importer skips it and reports it as Row 3.
    /// </summary>
    const string EntryCsv = "Boat Name,Sail No,Class,Type,TCC,Skipper\n"
        + "Blue Jacket,GBR 4521,IRC 1,IRC,1.082,Jo\n"
        + "Morwenna,GBR 8810,IRC 2,IRC,1.012,Al\n"
        + ",GBR 1,IRC 3,IRC,0.9,Nobody\n";

    /// <summary>Race entry ▸ Import with column mapping: pick the file, check the preview, apply.</summary>
    static void Import(Device phone, string file)
    {
        // The preview counts expect neither boat to be stored already, so this helper only fits a
        // phone with no stored boats, such as one from TimingTests.Fresh.
        phone.Send("menu Race entry");
        phone.Send("tap ImportChevron");
        phone.Send("tap ImportMappedButton");
        phone.Send("file " + file);
        phone.Send("tap Pick CSV or Excel…");
        phone.WaitFor("MAP COLUMNS");
        Assert.Contains("2 added · 0 updated · 1 skipped", phone.Screen);
        Assert.Contains("Row 3: No matching sail number and no name to add as new", phone.Screen);
        phone.Send("tap ApplyButton");
        phone.Send("tap Import");
        phone.WaitFor("Import complete");
        phone.Send("tap OK");
    }

    [Fact]
    public void ImportBoatsFromCsvReplacesTheEntryList()
    {
        using var phone = TimingTests.Fresh();
        // In the race but missing from the file, so the import must take it out of the race while
        // keeping it stored.
        var old = new Competitor { Name = "Old Timer", SailNumber = "GBR 9", Rating = 1.0, InThisRace = true };
        // Out of the race but matching the file's sail number, so the import must update it and
        // put it into the race.
        var kept = new Competitor { Name = "Morwenna", SailNumber = "GBR 8810", Rating = 1.0, InThisRace = false };
        FileManager.SaveCompetitors(new List<Competitor> { old, kept });
        var csv = Path.Combine(phone.DataDir, "entries.csv");
        File.WriteAllText(csv, EntryCsv);
        phone.Send("menu Race entry");
        phone.Send("tap ImportChevron");
        phone.Send("tap ImportMappedButton");
        phone.Send("file " + csv);
        phone.Send("tap Pick CSV or Excel…");
        phone.WaitFor("MAP COLUMNS");
        // Blue Jacket is added, Morwenna is updated and the nameless row is skipped.
        Assert.Contains("1 added · 1 updated · 1 skipped", phone.Screen);
        phone.Send("tap ApplyButton");
        phone.Send("tap Import");
        phone.WaitFor("Import complete");

        var boats = FileManager.LoadCompetitors();
        Assert.Equal(new[] { "Blue Jacket", "Morwenna" }, boats.Where(b => b.InThisRace).Select(b => b.Name).OrderBy(n => n));
        // The rating comes from the file's TCC column.
        Assert.Equal(1.012, boats.Single(b => b.Name == "Morwenna").Rating);
        Assert.False(boats.Single(b => b.Name == "Old Timer").InThisRace);
    }

    [Fact]
    public void ImportBoatsFromXlsx()
    {
        using var phone = TimingTests.Fresh();
        var xlsx = Path.Combine(phone.DataDir, "entries.xlsx");
        // Splits EntryCsv into rows of cells; the nameless row keeps an empty first cell, which
        // WriteXlsx leaves out of the sheet.
        WriteXlsx(xlsx, EntryCsv.TrimEnd('\n').Split('\n').Select(l => l.Split(',')).ToArray());
        Import(phone, xlsx);
        var boats = FileManager.LoadCompetitors();
        Assert.Equal(2, boats.Count(b => b.InThisRace));
        Assert.Equal("IRC 1", boats.Single(b => b.Name == "Blue Jacket").Class);
    }

    /// <summary>A one-sheet workbook: text in shared strings, numbers as numbers.</summary>
    static void WriteXlsx(string path, string[][] rows)
    {
        // The SpreadsheetML namespace, shared by the sheet and the shared-strings parts.
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var strings = new List<string>();
        var sheet = new System.Text.StringBuilder($"<worksheet xmlns=\"{ns}\"><sheetData>");
        for (var r = 0; r < rows.Length; r++)
        {
            sheet.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < rows[r].Length; c++)
            {
                var cell = rows[r][c];
                // An empty cell gets no element, so that column is simply absent from its row.
                if (cell.Length == 0) continue;
                // The column letter is 'A' plus the index, a single letter, so only 26 columns can
                // be named.
                var at = $"{(char)('A' + c)}{r + 1}";
                // An invariant-culture float parse decides the cell type: "1.082" and "0.9" are
                // written as numbers, while "GBR 4521" or "IRC 1" go to shared strings.
                if (double.TryParse(cell, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                    sheet.Append($"<c r=\"{at}\"><v>{cell}</v></c>");
                else
                {
                    strings.Add(cell);
                    // A shared-string cell stores the zero-based index of its text in the strings
                    // list, which is written out in the same order below.
                    sheet.Append($"<c r=\"{at}\" t=\"s\"><v>{strings.Count - 1}</v></c>");
                }
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        // Each part is written and its stream disposed before the next part is created.
        void Put(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
        Put("xl/worksheets/sheet1.xml", sheet.ToString());
        // SecurityElement.Escape escapes XML special characters in each text before it goes into
        // the shared strings.
        Put("xl/sharedStrings.xml", $"<sst xmlns=\"{ns}\">" + string.Concat(strings.Select(t => $"<si><t>{System.Security.SecurityElement.Escape(t)}</t></si>")) + "</sst>");
    }
}
