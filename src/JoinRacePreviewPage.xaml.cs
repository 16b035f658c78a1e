/*
 * Shows a club race fetched fresh from the yacht clubs' service and lets the user pick their class
 * start and choose whether the entry list goes into the Boat Directory. The race is then copied
 * into the local upcoming races. OnAppearing runs LoadAsync once. A good load is stored in full,
 * and Fill builds the fixed rows, seeds the picker and toggle, then calls Refresh. Refresh and
 * OnJoinClicked pass the same choices to Apply: Refresh only describes the outcome, while
 * OnJoinClicked saves the lists Apply worked on. LeaveAsync then either pops back or swaps in the
 * race's own screen.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using static SyneVan.ClubRaces;
namespace SyneVan;
public partial class JoinRacePreviewPage : ContentPage
{
    private readonly Club club;
    private readonly RaceInfo info;
    private readonly bool startAfterJoining;
    /// <summary>
    /// Also removed from the navigation stack when startAfterJoining is set, so Back skips it.
    /// </summary>
    private readonly Page parent;
    /// <summary>
    /// Null until a load succeeds and passes CanCopy; Refresh, DryRun and OnJoinClicked all depend
    /// on it.
    /// </summary>
    private FullRace? full;
    /// <summary>
    /// Makes OnAppearing load only the first time the page appears.
    /// </summary>
    private bool started;
    /// <summary>
    /// Stops a Try again tap from starting a second fetch while one is running.
    /// </summary>
    private bool loading;
    private bool joining;
    /// <summary>
    /// True while Fill sets the picker and toggle, so their change handlers skip Refresh; Fill
    /// calls Refresh once itself afterwards.
    /// </summary>
    private bool seeding;
    /// <summary>
    /// Set when the race has class starts but no class could be guessed. Refresh then adds a hint,
    /// but only while no class is picked.
    /// </summary>
    private bool classUnknown;
    /// <summary>
    /// Runs parallel to the picker rows, index for index. When class starts exist, the last entry
    /// is "", which stands for the first gun.
    /// </summary>
    private readonly List<string> classOptions = new();
    private const string Unreadable = "The yacht clubs' service sent something this version of SyneVan " +
        "can't read. Updating the app may fix it.";

    internal JoinRacePreviewPage(Club club, RaceInfo info, bool startAfterJoining, Page parent)
    {
        InitializeComponent();
        this.club = club;
        this.info = info;
        this.startAfterJoining = startAfterJoining;
        this.parent = parent;
    }

    /// <summary>
    /// An async void handler has no caller to pass errors to, so anything escaping LoadAsync is
    /// logged and shown here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (started)
        {
            return;
        }
        // Set before the await, so appearing again mid-load also returns early.
        started = true;
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join a race", ex);
            ShowProblem("Something went wrong. " + ex.Message);
        }
    }

    // The race may have changed since the list was read, or have been taken
    // down in the time between. Get it again before asking anything.
    private async Task LoadAsync()
    {
        if (loading)
        {
            return;
        }
        loading = true;
        LoadingRow.IsVisible = true;
        ProblemStack.IsVisible = false;
        ContentStack.IsVisible = false;
        try
        {
            var reply = await ClubClient.GetRaceAsync(club.Code, info.Id);
            // NotFound is tested before Ok, so a removed race gets its own message rather than the
            // general explanation.
            if (reply.NotFound)
            {
                ShowProblem("The club has taken this race down. Go back and look at its list again.");
                return;
            }
            if (!reply.Ok)
            {
                ShowProblem(ClubClient.Explain(reply));
                return;
            }
            var parsed = ParseRace(reply.Body);
            if (parsed is null)
            {
                ShowProblem(Unreadable);
                return;
            }
            // full is assigned only after this check, so a race without a day and start time never
            // reaches Fill or Join.
            if (!CanCopy(parsed.Race))
            {
                ShowProblem("This race has no day and start time yet, so it can't be copied. " +
                    "Ask the club to finish setting it up.");
                return;
            }
            full = parsed;
            Fill();
            ContentStack.IsVisible = true;
        }
        catch (Exception ex) when (NetFailure.Unreachable(ex))
        {
            ShowProblem("Couldn't reach the yacht clubs' service. Check your internet " +
                "connection and try again. Nothing has been changed.");
        }
        finally
        {
            // Runs on every path, the early returns included, so a later Try again is never
            // blocked.
            loading = false;
            LoadingRow.IsVisible = false;
        }
    }

    private async void OnTryAgainClicked(object? sender, EventArgs e)
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join a race", ex);
            ShowProblem("Something went wrong. " + ex.Message);
        }
    }

    private void ShowProblem(string text)
    {
        ProblemLabel.Text = text;
        ProblemStack.IsVisible = true;
        ContentStack.IsVisible = false;
    }

    private void Fill()
    {
        var race = full!;
        var info1 = race.Race;
        // Only the parsed values are used; LoadAsync has already turned away races that CanCopy
        // rejects for lacking a day and start time.
        TryDate(info1.Date, out var day);
        TryTime(info1.StartTime, out var time);
        RaceNameLabel.Text = info1.Name;
        // Empty parts are dropped, so a club with no area shows just its name with no separator.
        ClubLabel.Text = string.Join(" · ", new[] { club.Name, club.Area }.Where(s => s.Length > 0));

        RaceLines.Children.Clear();
        var regatta = CourseTypes.IsRegatta(info1.CourseType);
        var dateText = TimeFormat.WithDateYear(day + time);
        // A regatta whose last day falls after its first day shows a day range plus the first
        // start. A one-day regatta or any other race keeps the single date and time.
        if (regatta && LastDay(info1) is { } last && last > day.Date)
        {
            dateText = $"{day:ddd d MMM} to {last:ddd d MMM yyyy}, first start {TimeFormat.Short(time)}";
        }
        RaceLines.Children.Add(Line(MenuIcon.Calendar, dateText));
        if (info1.CourseType.Length > 0)
        {
            RaceLines.Children.Add(Line(MenuIcon.Course, info1.CourseType));
        }
        if (regatta && info1.RacesPerDay > 0)
        {
            RaceLines.Children.Add(Line(MenuIcon.Flag, $"{info1.RacesPerDay} races a day"));
        }
        // For voyage courses both ports are joined by an arrow even if one is empty; otherwise
        // only the start port is shown.
        if (CourseTypes.ShowsVoyage(info1.CourseType) && (info1.FromPort.Length > 0 || info1.ToPort.Length > 0))
        {
            RaceLines.Children.Add(Line(MenuIcon.Pin, info1.FromPort + " → " + info1.ToPort));
        }
        else if (info1.FromPort.Length > 0)
        {
            RaceLines.Children.Add(Line(MenuIcon.Pin, info1.FromPort));
        }
        if (info1.DistanceNm > 0)
        {
            // "0.##" shows 12.5 as "12.5" and 12 as "12".
            RaceLines.Children.Add(Line(MenuIcon.Course, $"{info1.DistanceNm:0.##} nm"));
        }
        if (!regatta && info1.DurationHours > 0)
        {
            RaceLines.Children.Add(Line(MenuIcon.Stopwatch, $"{info1.DurationHours} hours"));
        }

        InstructionsLink.Text = info1.EntryUrl.Length > 0 ? "Sailing instructions (opens in your browser)" : "";
        // OnInstructionsTapped checks the URL again before opening it.
        InstructionsLink.IsVisible = info1.EntryUrl.Length > 0;

        // The note is worked out for the race day; an empty note hides the label.
        var zone = TimeZoneNote(club.TimeZone, day);
        ZoneNoteLabel.Text = zone;
        ZoneNoteLabel.IsVisible = zone.Length > 0;

        // The class starts, then None of these: the first gun.
        classOptions.Clear();
        var startRows = new List<string>();
        foreach (var start in info1.ClassStarts)
        {
            // Starts without a readable time are left out of both lists, which keeps classOptions
            // and startRows aligned.
            if (TryTime(start.StartTime, out var startTime))
            {
                classOptions.Add(start.Class);
                startRows.Add(start.Class + " · " + TimeFormat.Short(startTime));
            }
        }
        if (startRows.Count > 0)
        {
            // The first-gun choice is added only when real class starts exist. With none, the
            // picker stays empty and the card is hidden.
            classOptions.Add("");
            startRows.Add("None of these · the first gun, " + TimeFormat.Short(time));
        }
        StartCard.IsVisible = startRows.Count > 0;

        var guess = GuessOurClass(race, AppSettings.BoatName, AppSettings.SailNumber, AppSettings.OurBoatRating, AppSettings.BoatClass);
        classUnknown = startRows.Count > 0 && guess.Length == 0;
        seeding = true;
        try
        {
            StartPicker.ItemsSource = startRows;
            // The match ignores case. With options Red, Blue and "", a guess of "blue" gives index
            // 1. An empty or unknown guess falls back to the last row, the first gun.
            var match = classOptions.FindIndex(c => string.Equals(c, guess, StringComparison.OrdinalIgnoreCase));
            StartPicker.SelectedIndex = startRows.Count == 0 ? -1 : match >= 0 ? match : startRows.Count - 1;
            // Every fill starts with the boats toggle on.
            AddBoatsSwitch.IsToggled = true;
        }
        finally
        {
            seeding = false;
        }
        Refresh();
    }

    /// <summary>
    /// An unselected or out-of-range picker gives "", the same as choosing the first gun.
    /// </summary>
    private string SelectedClass() =>
        StartPicker.SelectedIndex is >= 0 && StartPicker.SelectedIndex < classOptions.Count
            ? classOptions[StartPicker.SelectedIndex]
            : "";

    /// <summary>
    /// Stored lists are loaded afresh on every call and nothing here saves them, so previewing
    /// leaves stored data as it was.
    /// </summary>
    private Plan DryRun() => Apply(club, full!, new Choices
    {
        OurClass = SelectedClass(),
        AddBoats = AddBoatsSwitch.IsToggled,
    },
        FileManager.LoadUpcomingRaces(), FileManager.LoadClassBandSets(), FileManager.LoadCompetitors(),
        AppSettings.BoatName, AppSettings.SailNumber);

    // What the page is saying right now, from the picker and the toggle. Safe
    // to call before anything has loaded.
    private void Refresh()
    {
        if (full is null)
        {
            return;
        }
        var plan = DryRun();

        // Refreshed means the race is already among the upcoming races, so joining updates that
        // copy.
        JoinButton.Text = plan.Refreshed ? "Update my copy of this race" : "Add to my races";
        AlreadyCard.IsVisible = plan.Refreshed;

        // The start the club sent, and what it means for this boat now picked.
        if (StartCard.IsVisible)
        {
            var lines = new List<string>
            {
                plan.OurClass.Length > 0
                    ? $"Your start is {TimeFormat.Short(plan.OurStart)}, {plan.OurClass}'s."
                    : "Your start is the first gun, " + TimeFormat.Short(plan.OurStart) + ".",
            };
            if (plan.Race.ClassStarts.Count > 0)
            {
                // Starts with no time are skipped, and the rest are ordered by time.
                lines.Add($"The other classes start: " + string.Join(" · ", plan.Race.ClassStarts
                    .Where(c => c.StartTime is not null)
                    .OrderBy(c => c.StartTime)
                    .Select(c => c.Class + " " + TimeFormat.Short(c.StartTime!.Value))));
            }
            if (classUnknown && plan.OurClass.Length == 0)
            {
                lines.Add("SyneVan couldn't tell which class you are in. If you know, pick it above.");
            }
            StartSummaryLabel.Text = string.Join("\n", lines);
        }

        // The class ratings the race uses.
        var set = full.RatingList;
        RatingsCard.IsVisible = set?.Bands is { Count: > 0 };
        if (set?.Bands is { Count: > 0 })
        {
            RatingsTitleLabel.Text = set.Name.Length > 0 ? set.Name : "Class ratings";
            // At most eight bands are listed, and a band with no positive maximum is shown as
            // open-ended. With ten bands, eight appear followed by "· and 2 more".
            var bands = set.Bands.Take(8).Select(b => b.MaxRating > 0
                ? $"{b.Name} {b.MinRating:0.000}–{b.MaxRating:0.000}"
                : $"{b.Name} {b.MinRating:0.000} and over").ToList();
            RatingsBandsLabel.Text = string.Join(" · ", bands) + (set.Bands.Count > 8 ? $" · and {set.Bands.Count - 8} more" : "");
            // The note follows Apply's verdict: no set, an existing list reused, a new list under
            // a changed name, or a new list under its own name.
            RatingsNoteLabel.Text = plan.Set is null
                ? ""
                : !plan.SetAdded
                    ? "Already one of your class-rating lists. This race will use it."
                    : plan.SetRenamed
                        ? $"Added to your class ratings as \"{plan.Set.Name}\" (you already have a different list called \"{set.Name}\"). This race will use it."
                        : "Added to your class ratings as a new list. This race will use it.";
        }

        // The entry list, and the Boat Directory.
        var boats = full.Entries.Count;
        BoatsCard.IsVisible = boats > 0;
        if (boats > 0)
        {
            BoatsCountLabel.Text = boats == 1 ? "1 boat entered" : $"{boats} boats entered";
            var yourBit = string.IsNullOrWhiteSpace(AppSettings.BoatName)
                ? "Your boat"
                : "Your boat, " + AppSettings.BoatName + ",";
            OurBoatLabel.Text = plan.OurEntry is not null
                ? yourBit + " is on this list" + (plan.OurEntry.Class.Length > 0 ? ", in " + plan.OurEntry.Class : "") + "."
                : yourBit + " isn't on this list.";
            // Hidden only when our boat isn't found and no boat name is set, since then there is
            // nothing useful to say.
            OurBoatLabel.IsVisible = plan.OurEntry is not null || !string.IsNullOrWhiteSpace(AppSettings.BoatName);

            // A null Boats is taken to mean the boats stay out of the Boat Directory.
            if (plan.Boats is not { } m)
            {
                BoatsNoteLabel.Text = "The boats stay out of your Boat Directory. You can still enter them later from Race entry.";
            }
            else
            {
                var parts = new List<string>();
                if (m.Added > 0)
                {
                    parts.Add($"{m.Added} new to your Boat Directory");
                }
                if (m.Updated > 0)
                {
                    parts.Add($"{m.Updated} already there, with details filled in");
                }
                if (m.AlreadyOnFile > 0)
                {
                    parts.Add($"{m.AlreadyOnFile} already there, left as they are");
                }
                // Only non-zero counts are joined. With Added 3 and Updated 1 this reads "3 new to
                // your Boat Directory · 1 already there, with details filled in."
                BoatsNoteLabel.Text = (parts.Count == 0 ? "Nothing new to add." : string.Join(" · ", parts) + ".") +
                    (m.Ours > 0 ? " Your own boat is never added to the list of boats you race against." : "");
            }
        }
    }

    /// <summary>
    /// Errors here are only logged, and the page keeps its last text.
    /// </summary>
    private void OnStartChanged(object? sender, EventArgs e)
    {
        if (seeding)
        {
            return;
        }
        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join a race", ex);
        }
    }

    private void OnAddBoatsToggled(object? sender, ToggledEventArgs e)
    {
        if (seeding)
        {
            return;
        }
        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join a race", ex);
        }
    }

    private async void OnInstructionsTapped(object? sender, EventArgs e)
    {
        // A missing race or URL gives "", which fails TryCreate, so the tap does nothing.
        if (!Uri.TryCreate(full?.Race.EntryUrl ?? "", UriKind.Absolute, out var uri))
        {
            return;
        }
        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
        }
    }

    private async void OnJoinClicked(object? sender, EventArgs e)
    {
        // The flag and the disabled button together stop a double tap from joining twice.
        if (full is null || joining)
        {
            return;
        }
        joining = true;
        JoinButton.IsEnabled = false;
        try
        {
            // When the gate refuses, the finally block still re-enables the button.
            if (!await AdminGate.EnsureAllowedAsync(this))
            {
                return;
            }
            // The stores are read again at tap time, so Apply works on current data rather than on
            // what the preview saw.
            var races = FileManager.LoadUpcomingRaces();
            var sets = FileManager.LoadClassBandSets();
            var directory = FileManager.LoadCompetitors();
            var plan = Apply(club, full, new Choices
            {
                OurClass = SelectedClass(),
                AddBoats = AddBoatsSwitch.IsToggled,
            }, races, sets, directory, AppSettings.BoatName, AppSettings.SailNumber);
            // Class sets are saved only when one was added and the directory only when it changed,
            // but the races list is always saved because the race is either added or updated.
            if (plan.SetAdded)
            {
                FileManager.SaveClassBandSets(sets);
            }
            if (plan.DirectoryChanged)
            {
                FileManager.SaveCompetitors(directory);
            }
            FileManager.SaveUpcomingRaces(races);

            // The alert is awaited so the summary is dismissed before the page leaves.
            await Dialogs.ShowAlert(this, plan.Refreshed ? "Race updated" : "Race added", Summary(plan), "OK");
            await LeaveAsync(plan.Race);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Join a race", ex);
            // The page stays open, and any save made before the failure stays in place.
            await Dialogs.ShowAlert(this, "Couldn't add the race", ex.Message, "OK");
        }
        finally
        {
            joining = false;
            JoinButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Entries are separated by blank lines. One other start reads "the other class's start is kept
    /// too", and three read "the 3 other classes' starts are kept too".
    /// </summary>
    private static string Summary(Plan plan)
    {
        var race = plan.Race;
        var lines = new List<string>
        {
            race.Name + " is in your upcoming races, starting " +
                TimeFormat.WithDate(race.Date.Date + race.StartTime) + ".",
        };
        // The start line is left out when there is neither a picked class nor any other start.
        if (plan.OurClass.Length > 0 || plan.OtherStarts > 0)
        {
            var start = plan.OurClass.Length > 0
                ? $"Your start is {TimeFormat.Short(plan.OurStart)} ({plan.OurClass})"
                : "Your start is the first gun, " + TimeFormat.Short(plan.OurStart);
            lines.Add(start + (plan.OtherStarts > 0
                ? "; the " + (plan.OtherStarts == 1 ? "other class's start is" : $"{plan.OtherStarts} other classes' starts are") + " kept too."
                : "."));
        }
        if (plan.Set is not null)
        {
            lines.Add($"Class ratings: \"{plan.Set.Name}\"{(plan.SetAdded ? ", added to your lists" : ", already one of your lists")}.");
        }
        if (plan.Boats is not null)
        {
            lines.Add($"{plan.Boats.Ids.Count} {(plan.Boats.Ids.Count == 1 ? "boat is" : "boats are")} in this race's fleet" +
                (plan.Boats.Added > 0 ? $", {plan.Boats.Added} of them new to your Boat Directory." : "."));
        }
        return string.Join("\n\n", lines);
    }

    private async Task LeaveAsync(UpcomingRace race)
    {
        if (startAfterJoining)
        {
            // Hand over to the race's own screen, and take this one back out of
            // the stack. Back then lands on the races list rather than on a
            // screen about a race that was already added.
            await Navigation.PushAsync(new RaceDetailsPage(race));
            // Removed only after the push, so the race screen replaces this page without showing
            // what lies beneath.
            Navigation.RemovePage(this);
            // The parent may already be off the stack, so it is checked before removal.
            if (Navigation.NavigationStack.Contains(parent))
            {
                Navigation.RemovePage(parent);
            }
            return;
        }
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Builds one detail row: a 15-point muted icon next to a wrapping caption label.
    /// </summary>
    private static View Line(MenuIcon icon, string text)
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Children.Add(IconDecor.Glyph(icon, 15, "BrandMuted"));
        var label = new Label { Text = text, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
        HubStatusCard.ApplyStyle(label, "Caption");
        row.Children.Add(label);
        return row;
    }
}
