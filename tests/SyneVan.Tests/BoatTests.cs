/*
 * UI tests for the boat hub and its pages: details, social links, the maintenance log, the
 * snagging list and the seasick log. Each test starts a fresh Device past the welcome, drives it
 * by text commands, and checks both the screen text and what FileManager loads back. Where a
 * command cannot reach a control, the helpers work on the live visual tree inside Host.Run: Tree
 * flattens it, TapIn clicks a button in the list row whose bound item a predicate picks, and Row
 * reads a bound item through a page's named field. Get and Set reach the members of row view
 * models by reflection, so tests can use row types they refer to only by type name.
 */
using System.Reflection;

namespace SyneVan.Tests;

public class BoatTests
{
    /// <summary>
    /// Depth-first and pre-order: each element comes before its visual children, and children that
    /// are not Elements are skipped.
    /// </summary>
    static IEnumerable<Element> Tree(Element e) =>
        new[] { e }.Concat(((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Tree));

    /// <summary>Taps the button showing <paramref name="text"/> in the list row (a BindableLayout row) whose item <paramref name="row"/> picks.</summary>
    static string TapIn<TRow>(Device phone, Func<TRow, bool> row, string text)
    {
        // The lookup and the click run inside Host.Run so the page tree is read and changed
        // through the host, not from the test thread.
        phone.Host.Run(() =>
        {
            // A button matches when it is visible, its bound item is a TRow that the predicate
            // accepts, and its Text, its semantic description or its parent ActionButton's Kind
            // name equals the text; First throws when no button matches.
            var button = Tree(Shell.Current.CurrentPage).OfType<Button>()
                .First(b => b.IsVisible && b.BindingContext is TRow r && row(r)
                    && (b.Text == text || SemanticProperties.GetDescription(b) == text || (b.Parent as ActionButton)?.Kind.ToString() == text));
            ((IButton)button).Clicked();
        });
        // Returns the screen after the click, so callers can assert on it directly.
        return phone.Send("show");
    }

    /// <summary>The row (view model) in a page's list, as its template binds it.</summary>
    static T Row<T>(Device phone, string list, Func<T, bool> pick) => phone.Host.Run(() =>
    {
        var page = Shell.Current.CurrentPage;
        // The list is found by field name whether public or not; a missing field makes the
        // null-forgiving call throw.
        var view = page.GetType().GetField(list, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(page);
        // An ItemsView gives its ItemsSource; any other view is read as a bindable layout.
        var items = view is ItemsView iv ? iv.ItemsSource : BindableLayout.GetItemsSource((BindableObject)view!);
        // OfType filters the items to T before the predicate runs, so rows of other types are
        // never passed to it.
        return items!.Cast<object>().OfType<T>().First(pick);
    });

    /// <summary>
    /// Properties are looked up by name on the runtime type; a wrong name throws rather than being
    /// skipped.
    /// </summary>
    static void Set(object row, string property, object value) => row.GetType().GetProperty(property)!.SetValue(row, value);
    static object? Get(object row, string property) => row.GetType().GetProperty(property)!.GetValue(row);
    /// <summary>
    /// Gives the description only for SnagRow rows and null for any other row, so snag predicates
    /// are false for rows of other kinds.
    /// </summary>
    static string? Snag(object row) => row.GetType().Name == "SnagRow" ? (string?)Get(row, "Description") : null;
    /// <summary>The "@N" the page prints for the first line starting with <paramref name="line"/> (a control neither name nor text reaches).</summary>
    static string At(Device phone, string line) =>
        System.Text.RegularExpressions.Regex.Match(phone.Screen, "^ *" + System.Text.RegularExpressions.Regex.Escape(line) + ".* (@\\d+)$", System.Text.RegularExpressions.RegexOptions.Multiline).Groups[1].Value;

    [Fact]
    public void BoatHubShowsTheBoatAndOpensItsPages()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //boatsettings");
        // The hub's placeholder shows while no boat name has been saved.
        Assert.True(phone.Screen.Contains("Tap below to add boat name"), phone.Screen);
        // Each hub row must open its page, and back must return to the hub before the next row is
        // tapped.
        foreach (var (row, page) in new[] { ("Boat details", "(BoatDetailsPage)"), ("Owner & admins", "(BoatTeamPage)"), ("Chat & social links", "(BoatSocialPage)"),
                                           ("Snagging list", "(SnagListPage)"), ("Maintenance log", "(MaintenanceLogPage)") })
        {
            phone.Send("tap " + row);
            Assert.True(phone.Screen.Contains(page), phone.Screen);
            phone.Send("back");
            Assert.True(phone.Screen.Contains("(BoatSettingsPage)"), phone.Screen);
        }
        foreach (var (tile, route) in new[] { ("Crew Directory", "//crewdirectory"), ("Boat Directory", "//otherboats"), ("Race calendar", "//racecalendar") })
        {
            phone.Send("tap " + tile);
            // The route is checked on the first screen line starting with "== ".
            Assert.Contains(route, phone.Screen.Split('\n').First(l => l.StartsWith("== ")));
            // Returns by route, not by back, so each tile is tapped from the hub.
            phone.Send("go //boatsettings");
        }
    }

    [Fact]
    public void BoatDetailsAreSavedWithAPhotoThatCanBeCleared()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //boatdetails");
        // Typed in lower case; the stored name is checked below in title case.
        phone.Send("type BoatNameEntry wild goose");
        phone.Send("type BoatFlagEntry GB");
        phone.Send("type SailNumberEntry GBR 1234");
        phone.Send("type BoatTypeEntry J122");
        phone.Send("type BoatLengthEntry 12.2");
        phone.Send("type BoatClassEntry IRC 2");
        phone.Send("type MastHeightEntry 18");
        phone.Send("type HomePortEntry Fowey");
        phone.Send("type MmsiEntry 235000001");
        phone.Send("pick BoatRatingTypePicker IRC");
        phone.Send("type BoatRatingEntry 1.02");
        phone.Send("tap Save");
        Assert.True(phone.WaitFor("Boat details updated.").Contains("details updated."), phone.Screen);
        phone.Send("tap OK");
        Assert.Equal("Wild Goose", AppSettings.BoatName);

        var photo = Path.Combine(phone.DataDir, "goose.png");
        // A test image is copied into the device's data folder and offered by the file command
        // before the pick.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Raw", "tour-3x6.png"), photo);
        phone.Send("file " + photo);
        phone.Send("tap Pick photo");
        // The picked image is kept under a new boat-photo name ending in digits and .jpg.
        Assert.Matches("Image #BoatPhoto \".*boat-photo-\\d+\\.jpg\"", phone.Screen);

        phone.Send("go //boatsettings");
        Assert.Contains("Label \"Wild Goose\"", phone.Screen);
        // The hub's summary joins sail number, type, length with an m, home port, and the rating
        // shown with three decimals, so 1.02 appears as 1.020.
        Assert.True(phone.Screen.Contains("GBR 1234 · J122 · 12.2m · Fowey · IRC 1.020"), phone.Screen);
        Assert.True(phone.Screen.Contains("boat-photo-"), phone.Screen);

        phone.Send("go //boatdetails");
        Assert.Contains("Entry #MmsiEntry \"235000001\"", phone.Screen);
        Assert.Contains("Entry #MastHeightEntry \"18\"", phone.Screen);
        phone.Send("tap ClearPhotoButton");
        // Removing may ask for confirmation; the tap happens only when it does.
        if (phone.Screen.Contains("Remove photo")) phone.Send("tap Remove");
        Assert.True(phone.Screen.Contains("No photo added yet"), phone.Screen);
    }

    [Fact]
    public void ChatAndSocialLinksShowOnTheHubAndOpen()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //boatsettings");
        phone.Send("tap Chat & social links");
        // The website is typed without a scheme and the social account as an @ handle; the opened
        // links below show how each is turned into a full URL.
        phone.Send("type WhatsAppEntry https://chat.whatsapp.com/abc");
        phone.Send("type InstagramEntry @wildgoose");
        phone.Send("type WebsiteEntry wildgoose.org");
        phone.Send("tap Save");
        Assert.True(phone.WaitFor("Boat chat and social links updated.").Contains("links updated."), phone.Screen);
        phone.Send("tap OK");
        phone.Send("tap AddExtraLinkButton");
        phone.Send("type ExtraLinkLabelEntry Yacht club");
        phone.Send("type ExtraLinkUrlEntry rfyc.org");
        phone.Send("tap Add");
        Assert.True(phone.Screen.Contains("Yacht club"), phone.Screen);
        // The extra link is stored exactly once.
        Assert.Single(FileManager.LoadBoatExtraLinks(), l => l.Label == "Yacht club");

        phone.Send("back");
        Assert.Contains("Label \"Instagram\"", phone.Screen);
        Assert.Contains("Label \"WhatsApp\"", phone.Screen);
        Assert.Contains("[opens] https://instagram.com/wildgoose", phone.Send("tap Instagram"));
        Assert.Contains("[opens] https://chat.whatsapp.com/abc", phone.Send("tap WhatsApp"));
        Assert.Contains("[opens] https://rfyc.org/", phone.Send("tap Yacht club"));
    }

    [Fact]
    public void MaintenanceLogKeepsServiceDatesAndFlagsOldOnes()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //maintenancelog");
        // The log starts with 17 items; adding one makes 18 and deleting one brings it back to 17.
        Assert.True(phone.Screen.Contains("ITEMS · 17"), phone.Screen);

        phone.Send("tap AddItemButton");
        phone.Send("type NewNameEntry windlass");
        phone.Send("tap Add");
        Assert.True(phone.Screen.Contains("ITEMS · 18"), phone.Screen);

        // "Row > Button" taps the named button in that row.
        phone.Send("tap Cooker > Edit");
        // The name entry in the form has no automation name, so At finds its @ handle from the
        // line showing its current text.
        phone.Send($"type {At(phone, "Entry \"Cooker\"")} gas cooker");
        phone.Send("type Notes New regulator");
        phone.Send($"pick {At(phone, "DatePicker")} 2024-05-01");
        phone.Send("tap Last serviced > Save");
        Assert.True(phone.Screen.Contains("Gas Cooker"), phone.Screen);
        // The chosen date is shown with the day, the month's full name and the year, and the
        // lower-case name is shown title-cased.
        Assert.True(phone.Screen.Contains("Last serviced 1 May 2024"), phone.Screen);
        var item = FileManager.LoadMaintenance().Single(m => m.Name == "Gas Cooker");
        Assert.Equal(new DateTime(2024, 5, 1), item.LastServiced);
        Assert.Equal("New regulator", item.Notes);
        // More than a year ago: the date shows amber.
        var date = phone.Host.Run(() => Tree(Shell.Current.CurrentPage).OfType<Label>().Single(l => l.Text == "Last serviced 1 May 2024").TextColor);
        // The colour is compared with the app's BrandAmber resource, not a fixed value.
        Assert.Equal(Application.Current!.Resources["BrandAmber"], date);

        phone.Send("tap Loo > Delete");
        phone.WaitFor("Delete item?");
        // Deleting asks for confirmation first.
        phone.Send("tap Delete");
        Assert.DoesNotContain(FileManager.LoadMaintenance(), m => m.Name == "Loo");
        Assert.True(phone.Screen.Contains("ITEMS · 17"), phone.Screen);
    }

    [Fact]
    public void NotesTypedInOneMaintenanceFormAreKeptWhenAnotherIsOpenedAndSaved()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //maintenancelog");
        phone.Send("tap Cooker > Edit");
        phone.Send("type Notes New regulator");
        Assert.True(phone.Send("tap Loo > Edit").Contains("Editor \"New regulator\""), phone.Screen);   // Loo's form opens too
        phone.Send("tap Save");                 // the Cooker's
        // Saving the Cooker's form after the Loo's was opened still stores the notes typed into
        // the first form.
        Assert.Equal("New regulator", FileManager.LoadMaintenance().Single(m => m.Name == "Cooker").Notes);
    }

    [Fact]
    public void TextTypedInOneSnagsFormIsKeptWhenAnotherIsOpenedAndSaved()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //snaglist");
        // Both snags are added through the add form; they are stored with a capital first letter.
        foreach (var job in new[] { "bilge pump sticks", "replace jib sheets" })
        {
            phone.Send("tap AddSnagButton");
            phone.Send("type NewDescriptionEntry " + job);
            phone.Send("tap Add");
        }
        // The first snag's text is changed, then the second's form is opened before the first is
        // saved.
        TapIn<object>(phone, r => Snag(r) == "Bilge pump sticks", "Edit");
        phone.Send($"type {At(phone, "Entry \"Bilge pump sticks\"")} bilge pump jams");
        Assert.True(TapIn<object>(phone, r => Snag(r) == "Replace jib sheets", "Edit").Contains("Entry \"Bilge pump jams\""), phone.Screen);
        TapIn<object>(phone, r => Snag(r) == "Bilge pump sticks", "Save");
        Assert.Contains(FileManager.LoadSnags(), s => s.Description == "Bilge pump jams");
    }

    [Fact]
    public void SnaggingListRecordsWhoAddedAndFinishedEachJob()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //snaglist");
        phone.Send("tap AddSnagButton");
        phone.Send("type NewDescriptionEntry bilge pump sticks");
        phone.Send("pick NewPriorityPicker High");
        phone.Send("tap Add");
        phone.Send("tap AddSnagButton");
        phone.Send("type NewDescriptionEntry replace jib sheets");
        phone.Send("pick NewPriorityPicker Low");
        phone.Send("tap Add");
        // Two open snags count as outstanding, and each row names its creator.
        Assert.True(phone.Screen.Contains("SNAGS · 2 OUTSTANDING"), phone.Screen);
        Assert.True(phone.Screen.Contains("Added by Anna"), phone.Screen);
        Assert.All(FileManager.LoadSnags(), s => Assert.Equal(AppSettings.MyCrewId, s.CreatedByCrewId));

        // The owner may reorder.
        TapIn<object>(phone, r => Snag(r) == "Replace jib sheets", "▲");
        // After the move-up tap, the stored order puts that snag first.
        Assert.Equal("Replace jib sheets", FileManager.LoadSnags()[0].Description);

        // Marking done hides the snag from the default list and records who finished it and when.
        TapIn<object>(phone, r => Snag(r) == "Bilge pump sticks", "Mark done");
        Assert.True(phone.Screen.Contains("SNAGS · 1 OUTSTANDING"), phone.Screen);
        var done = FileManager.LoadSnags().Single(s => s.Description == "Bilge pump sticks");
        Assert.True(done.IsDone);
        Assert.Equal("Anna", done.DoneByName);
        Assert.NotNull(done.DoneAt);
        Assert.False(phone.Screen.Contains("Bilge pump sticks"), phone.Screen);
        phone.Send("tap ShowDoneButton");
        Assert.True(phone.Screen.Contains("Bilge pump sticks"), phone.Screen);
        // Taps the button carrying the item's own ToggleLabel, which for a finished snag turns it
        // back to open and clears DoneAt.
        TapIn<object>(phone, r => Snag(r) == "Bilge pump sticks", done.ToggleLabel);
        done = FileManager.LoadSnags().Single(s => s.Description == "Bilge pump sticks");
        Assert.False(done.IsDone);
        Assert.Null(done.DoneAt);

        // The search hides non-matching snags; an empty search restores them before the priority
        // filter is tried.
        phone.Send("type SearchEntry jib");
        Assert.False(phone.Screen.Contains("Bilge pump sticks"), phone.Screen);
        phone.Send("type SearchEntry ");
        phone.Send("pick PriorityFilterPicker High");
        Assert.False(phone.Screen.Contains("Replace jib sheets"), phone.Screen);
        phone.Send("pick PriorityFilterPicker All");

        TapIn<object>(phone, r => Snag(r) == "Replace jib sheets", "Edit");
        phone.Send($"type {At(phone, "Entry \"Replace jib sheets\"")} replace both jib sheets");
        // The priority picker in the form is found by its current value, Low.
        phone.Send($"pick {At(phone, "Picker: Low")} Medium");
        TapIn<object>(phone, r => Snag(r) == "Replace jib sheets", "Save");
        var edited = FileManager.LoadSnags().Single(s => s.Description == "Replace both jib sheets");
        Assert.Equal(SnagPriority.Medium, edited.Priority);

        TapIn<object>(phone, r => Snag(r) == "Replace both jib sheets", "Edit");
        // Delete is tapped from inside the open edit form and then confirmed.
        TapIn<object>(phone, r => Snag(r) == "Replace both jib sheets", "Delete");
        phone.WaitFor("Delete snag?");
        phone.Send("tap Delete");
        Assert.False(phone.Screen.Contains("Replace both jib sheets"), phone.Screen);
        Assert.Single(FileManager.LoadSnags());
        // The deleted snag leaves the visible list but stays in the full store as a tombstone.
        Assert.Contains(FileManager.LoadSnagsAll(), s => s.Deleted && s.Description == "Replace both jib sheets");
    }

    [Fact]
    public void SnagSavesKeepTheAuthorLeaveTombstonesAndPurgeOldOnes()
    {
        using var phone = new Device().Welcome("Anna");
        var me = AppSettings.MyCrewId;
        var a = new SnagItem { Description = "Chafe on kicker" };
        var b = new SnagItem { Description = "Loose stanchion", CreatedByName = "Someone", CreatedByCrewId = Guid.NewGuid() };
        // One tombstone is 200 days old and one is 2 days old; StoreSnagsAll writes them directly,
        // and the purge runs on the SaveSnags call.
        var old = new SnagItem { Description = "Long gone", Deleted = true, ChangedAt = DateTime.UtcNow.AddDays(-200) };
        var recent = new SnagItem { Description = "Gone lately", Deleted = true, ChangedAt = DateTime.UtcNow.AddDays(-2) };
        FileManager.StoreSnagsAll(new[] { old, recent });
        FileManager.SaveSnags(new[] { a, b });

        var all = FileManager.LoadSnagsAll();
        Assert.DoesNotContain(all, s => s.Id == old.Id);                      // purged after 180 days
        Assert.Contains(all, s => s.Id == recent.Id && s.Deleted);            // kept a while
        Assert.Equal(me, all.Single(s => s.Id == a.Id).CreatedByCrewId);     // new rows get the saver
        Assert.Equal("Someone", all.Single(s => s.Id == b.Id).CreatedByName);

        // An edit whose screen copy names someone else keeps the stored author.
        var edit = FileManager.LoadSnags().Single(s => s.Id == a.Id);
        edit.Description = "Chafe on kicker strop";
        // The screen copy claims a different author; the save below keeps the stored one.
        edit.CreatedByName = "Mallory";
        edit.CreatedByCrewId = Guid.NewGuid();
        FileManager.SaveSnags(FileManager.LoadSnags().Where(s => s.Id != a.Id).Append(edit));
        var kept = FileManager.LoadSnags().Single(s => s.Id == a.Id);
        Assert.Equal(me, kept.CreatedByCrewId);
        Assert.Equal("Chafe on kicker strop", kept.Description);

        // A row left off the screen becomes a tombstone, not a gap.
        FileManager.SaveSnags(FileManager.LoadSnags().Where(s => s.Id != b.Id));
        Assert.DoesNotContain(FileManager.LoadSnags(), s => s.Id == b.Id);
        Assert.Contains(FileManager.LoadSnagsAll(), s => s.Id == b.Id && s.Deleted);
    }

    [Fact]
    public void SeasickLogRecordsSpellsBringsCrewBackAndRebalances()
    {
        using var phone = new Device().Welcome("Anna");
        // The crew is the phone's own member, one available member and one marked unavailable.
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        var cat = new CrewMember { Name = "Cat", IsAvailable = false };
        FileManager.SaveAllKnownCrew(new[] { me, ben, cat });
        FileManager.SaveRaceCrew(new[] { me, ben, cat });
        var gun = DateTime.Now.AddHours(-1);
        // The start is an hour ago with seconds dropped, so the start time of day stored in the
        // config falls exactly on the shifts' start times.
        gun = new DateTime(gun.Year, gun.Month, gun.Day, gun.Hour, gun.Minute, 0);
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.DurationHours = 12;
        WatchSystemConfig.SaveToPreferences(config);
        // Three four-hour watches fill the twelve-hour race; the unavailable member holds the
        // middle one.
        FileManager.SaveSchedule(new[]
        {
            new WatchShift { StartTime = gun, EndTime = gun.AddHours(4), AssignedCrew = { me, ben } },
            new WatchShift { StartTime = gun.AddHours(4), EndTime = gun.AddHours(8), AssignedCrew = { cat } },
            new WatchShift { StartTime = gun.AddHours(8), EndTime = gun.AddHours(12), AssignedCrew = { me, ben } },
        });

        phone.Send("menu Schedule");
        phone.Send("tap SeasickButton");
        Assert.True(phone.Screen.Contains("(SeasickLogPage)"), phone.Screen);
        Assert.True(phone.Screen.Contains("Cat"), phone.Screen);

        // Cat was marked unavailable for the whole race: bring her back.
        TapIn<object>(phone, r => r.GetType().Name == "UnavailableRow", "Bring back");
        Assert.True(FileManager.LoadRaceCrew().Single(c => c.Name == "Cat").IsAvailable);

        phone.Send("tap Log someone seasick");
        phone.WaitFor("gone below?");
        phone.Send("tap Ben");
        // Logging someone seasick offers to redraw the remaining watches around the spell.
        Assert.True(phone.WaitFor("Redraw the remaining watches around it?").Contains("Redraw the remaining"), phone.Screen);
        phone.Send("tap Rebalance");
        phone.WaitFor("Button \"OK\"");
        // Either outcome of the rebalance is accepted.
        Assert.Matches("Label \"(Rebalanced|No change)\"", phone.Screen);
        phone.Send("tap OK");
        var spell = Assert.Single(FileManager.LoadSeasickLog());
        Assert.Equal(ben.Id, spell.CrewId);
        Assert.True(spell.IsOpen);
        Assert.True(phone.Screen.Contains("still below"), phone.Screen);

        TapIn<object>(phone, r => r.GetType().Name == "LogRow", "Back on deck");
        Assert.False(Assert.Single(FileManager.LoadSeasickLog()).IsOpen);

        // The times are noted later: the spell started an hour earlier.
        TapIn<object>(phone, r => r.GetType().Name == "LogRow", "Edit");
        // The row's start time has no command-reachable control, so it is read from the bound row
        // and moved an hour earlier inside Host.Run.
        var row = Row<object>(phone, "LogList", r => r.GetType().Name == "LogRow");
        var start = (TimeSpan)Get(row, "EditStart")!;
        phone.Host.Run(() => Set(row, "EditStart", start - TimeSpan.FromHours(1)));
        TapIn<object>(phone, r => r.GetType().Name == "LogRow", "Save");
        spell = Assert.Single(FileManager.LoadSeasickLog());
        // The saved spell's start time of day equals the edited value.
        Assert.Equal(start - TimeSpan.FromHours(1), spell.StartedAt.TimeOfDay);

        TapIn<object>(phone, r => r.GetType().Name == "LogRow", "Delete");
        phone.WaitFor("Remove entry?");
        phone.Send("tap Remove");
        // After the removal the log is empty and the page shows its empty message.
        Assert.Empty(FileManager.LoadSeasickLog());
        Assert.True(phone.Screen.Contains("Nothing logged this race."), phone.Screen);

        // The chart button opens the watch chart page.
        phone.Send("tap ViewChartButton");
        Assert.True(phone.Screen.Contains("(WatchChartPage)"), phone.Screen);
    }
}
