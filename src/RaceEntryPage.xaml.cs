using System.Text;
using Microsoft.Maui.Storage;

namespace SyneVan;

// Race Entry — import the organiser's CSV (or Excel file), tick which boats are
// in this race, and mark a few Home (main) rivals.
public partial class RaceEntryPage : ContentPage
{
    // Cap on Home rivals.
    internal const int MaxHomeRivals = 3;

    // Null when opened on its own: the picks save straight onto Competitor.
    // Non-null when opened for a PLANNED race: the picks save that race's own
    // fleet/rivals and carry onto Race Entry at Start.
    private readonly UpcomingRace? forRace;

    public RaceEntryPage() : this(null) { }

    // The picker's roster, loaded once per appearance so a tick/filter rebuild
    // doesn't re-read it. `competitors` is what gets saved back; `boatRows` is
    // the sorted working view its checkboxes bind to. The two id sets hold which
    // boats a planned race's fleet has and which are its Home rivals.
    private List<Competitor> competitors = new();
    private List<BoatRow> boatRows = new();
    private HashSet<Guid> fleetIds = new();
    private HashSet<Guid> rivalIds = new();

    // Builds the filtered rows into BoatRowsHost progressively rather than all
    // at once.
    private readonly ProgressiveList<BoatRow> rowList;
    // True when the rows being shown should be built with write controls locked;
    // the list's Added hook reads it for each batch of rows.
    private bool listReadOnly;
    private bool _suppressRivalChange;

    // The rows the current filter shows, in display order.
    private List<BoatRow> filteredRows = new();
    private string boatSearchQuery = "";
    // The class the filter box narrows the picker to. Empty means the whole fleet.
    private string classFilter = "";

    private const string AllClasses = "All classes";
    private const string Unclassified = "No class";

    public RaceEntryPage(UpcomingRace? forRace)
    {
        InitializeComponent();
        this.forRace = forRace;
        rowList = new ProgressiveList<BoatRow>(BoatRowsHost, null)
        {
            Added = v =>
            {
                // Rows are locked as they are added while the list is read-only.
                if (!listReadOnly) return;
                // Each batch is locked as it is built, because rows added after ReadOnlyLock.Apply
                // ran would otherwise stay writable.
                foreach (var view in v) ReadOnlyLock.LockTree(view, true);
            }
        };
    }

    // Load the roster (and a planned race's own picks), build the rows, and lock
    // what read-only crew can't change.
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Read-only crew skip the admin gate; everyone else must pass it.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this))
            return;
        competitors = FileManager.LoadCompetitors();
        if (forRace != null)
        {
            // Planning a PLANNED race: seed the picks from its own stored lists
            // (a brand-new one has none) and retitle the page to it.
            var race = FileManager.LoadUpcomingRaces().FirstOrDefault(r => r.Id == forRace.Id);
            // The stored lists are copied into new sets, so ticks change only these sets until
            // SaveForRace writes them back.
            fleetIds = race != null ? new HashSet<Guid>(race.SelectedFleetIds) : new();
            rivalIds = race != null ? new HashSet<Guid>(race.HomeRivalIds) : new();
            // A brand-new race has no name until it's saved — say so plainly
            // rather than printing the record's Id (a Guid) as its title.
            string heading = string.IsNullOrWhiteSpace(forRace.Name) ? "(unnamed race)" : forRace.Name;
            PlanningBanner.Text = "Planning the fleet for " + heading +
                                  " — these picks move onto Race Entry automatically once you press ▸ Start new race.";
            PlanningBanner.IsVisible = true;
            IntroLabel.Text = "The entry list for this PLANNED race. Import the organiser's CSV, " +
                              "tick which boats are sailing, and mark up to three as Home rivals — " +
                              "it all carries across once the race actually starts.";
            // The mapped import isn't offered while planning a race; a hint takes its place.
            ImportMappedButton.IsVisible = false;
            ImportMappedHint.IsVisible = true;
        }
        RefreshBoatRows();

        // The import card is a write control: hidden from read-only crew.
        CrewReadOnly.HideFrom(ImportCard);

        // This runs after the rows are built so the lock covers them.
        ReadOnlyLock.Apply(this);
    }

    // Show/hide collapsible sections.
    private void OnImportToggleTapped(object sender, TappedEventArgs e)
    {
        try
        {
            ImportBody.IsVisible = !ImportBody.IsVisible;
            ImportChevron.Text = ImportBody.IsVisible ? "▾" : "▸";
        }
        catch (Exception ex) { CrashLog.Record("RaceEntry import toggle", ex); }
    }
    private void OnFindToggleTapped(object sender, TappedEventArgs e)
    {
        try
        {
            bool opening = !FindBody.IsVisible;
            FindBody.IsVisible = opening;
            FindChevron.Text = opening ? "▾" : "▸";
            if (opening) return;
            // Closing the find section drops the search and class filter too.
            // ApplyBoatFilter reads boatSearchQuery / classFilter, so merely
            // hiding the controls left them still narrowing the list that came
            // back — with nothing on screen saying the picker wasn't showing all
            // the fleet.
            bool wasFiltered = boatSearchQuery.Length > 0 || classFilter.Length > 0;
            BoatSearchEntry.Text = "";
            boatSearchQuery = "";
            classFilter = "";
            // Rebuilding and filtering happen only when a filter was actually dropped; an
            // unfiltered list is already complete.
            if (wasFiltered) RebuildClassFilter();
            if (wasFiltered) ApplyBoatFilter();
        }
        catch (Exception ex) { CrashLog.Record("RaceEntry find toggle", ex); }
    }

    private void RefreshBoatRows()
    {
        boatRows = competitors
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => new BoatRow
            {
                Id = c.Id,
                Name = c.Name,
                SailNumber = c.SailNumber ?? "",
                Class = (c.Class ?? "").Trim(),
                // While planning a race, "in this race" means this race's own
                // fleet and "Home rival" means membership in its rivals list —
                // not the global Competitor flags.
                InThisRace = forRace == null ? c.InThisRace : fleetIds.Contains(c.Id),
                IsMain     = forRace == null ? c.IsMain     : rivalIds.Contains(c.Id),
            })
            .ToList();

        // One-shot per page visit: open to "Entered only" when this fleet has
        // boats ticked, otherwise the whole roster. The latch stops a later
        // ticking session, a filter clear, or touching the switch from bouncing
        // the list back.
        if (!enteredOnlyChosen)
        {
            var any = boatRows.Any(r => r.InThisRace);
            if (any != enteredOnly)
            {
                // The switch is set by code here, so the flag stops OnEnteredOnlyToggled from
                // treating it as a crew choice and latching enteredOnlyChosen.
                settingEnteredDefault = true;
                enteredOnly = any;
                EnteredOnlySwitch.IsToggled = any;
                settingEnteredDefault = false;
            }
        }

        RebuildClassFilter();
        ApplyBoatFilter();
    }

    private bool buildingClassFilter;
    private bool enteredOnly;
    private bool enteredOnlyChosen;
    private bool settingEnteredDefault;

    // Fill the class box from the boats actually on file — "All classes", each
    // class present, and "No class" when some boat has none. A class that is no
    // longer there falls back to the whole fleet.
    private void RebuildClassFilter()
    {
        var options = new List<string> { AllClasses };
        options.AddRange(boatRows.Select(r => r.Class)
                                 .Where(s => s.Length > 0)
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        if (boatRows.Any(r => r.Class.Length == 0))
            options.Add(Unclassified);

        // Setting ItemsSource and SelectedIndex raises OnClassFilterChanged; the flag keeps that
        // pass from overwriting classFilter with whatever the picker holds mid-rebuild.
        buildingClassFilter = true;
        ClassFilterPicker.ItemsSource = options;
        // The match ignores case, because the option list is de-duplicated case-insensitively and
        // may hold "laser" where the filter was saved as "Laser".
        int idx = options.FindIndex(s => string.Equals(s, classFilter, StringComparison.OrdinalIgnoreCase));
        ClassFilterPicker.SelectedIndex = idx >= 0 ? idx : 0;
        // Index 0 is "All classes", and -1 means the stored class is gone from the roster, so both
        // clear the filter. For example, a saved "Laser" with no Laser boats left shows the whole
        // fleet.
        if (idx <= 0) classFilter = "";
        buildingClassFilter = false;
    }

    private void OnClassFilterChanged(object sender, EventArgs e)
    {
        if (buildingClassFilter) return;
        classFilter = ClassFilterPicker.SelectedItem as string ?? "";
        if (classFilter == AllClasses) classFilter = "";
        ApplyBoatFilter();
    }

    private void OnEnteredOnlyToggled(object sender, ToggledEventArgs e)
    {
        if (settingEnteredDefault) return;
        enteredOnlyChosen = true;
        enteredOnly = e.Value;
        ApplyBoatFilter();
    }

    // Drop the class filter and the Entered-only view when the crew leaves, so
    // reopening Race Entry shows the whole fleet. The search text is
    // deliberately left as it is.
    // Also the latch-back point for the one-shot "open to Entered only"
    // default: next visit re-decides from what's ticked.
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        classFilter = "";
        settingEnteredDefault = true;     // programmatic: must not mark it "chosen"
        enteredOnly = false;
        EnteredOnlySwitch.IsToggled = false;
        settingEnteredDefault = false;
        enteredOnlyChosen = false;        // re-arm the one-shot for the next visit
    }

    // Write the picks back to the planned race's own fleet and rivals lists.
    private void SaveForRace()
    {
        if (forRace == null) return;
        var races = FileManager.LoadUpcomingRaces();
        // The races are re-read so the save writes into the current file contents. A race not yet
        // in the file is not found, and its picks are then not stored.
        var race = races.FirstOrDefault(r => r.Id == forRace.Id);
        if (race == null) return;
        race.SelectedFleetIds = fleetIds.ToList();
        race.HomeRivalIds     = rivalIds.ToList();
        FileManager.SaveUpcomingRaces(races);
    }

    private void ApplyBoatFilter()
    {
        string q = boatSearchQuery.Trim();
        IEnumerable<BoatRow> shown = boatRows;
        if (q.Length > 0)
        {
            shown = shown.Where(r =>
                 r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
              || r.SailNumber.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
        if (classFilter.Length > 0)
        {
            shown = classFilter == Unclassified
                ? shown.Where(r => r.Class.Length == 0)
                : shown.Where(r => string.Equals(r.Class, classFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (enteredOnly)
            shown = shown.Where(r => r.InThisRace);
        filteredRows = shown.ToList();
        // This must be set before Show, because the Added hook reads it as each batch of rows is
        // built.
        listReadOnly = CrewReadOnly.IsReadOnly;
        rowList.Show(filteredRows, (BoatScroll.ScrollY > .5));
        // Whole-fleet emptiness only — with the Entered-only default opening on
        // an empty entered list, keying this off the *filtered* rows would hide
        // the roster entirely while it read as a broken empty state. The
        // no-match hint covers a filter that matches nothing.
        NoBoatsHint.IsVisible = boatRows.Count == 0;
        NoSearchMatchHint.IsVisible = boatRows.Count > 0 && filteredRows.Count == 0;
        BuildLetterIndex();

        ReadOnlyLock.Apply(this);
    }

    // The list's initial for one row: the name's first letter, upper-cased, or
    // '#' when there's no name.
    private static char GroupLetter(string name)
    {
        string n = (name ?? "").Trim();
        // '#' orders before every letter in the ordinal sort the letter bar uses, so boats with no
        // name come first.
        return n.Length > 0 ? char.ToUpperInvariant(n[0]) : '#';
    }

    // A row of the initials present in what's showing, each jumping to the first
    // boat under it. FlexLayout so a long competitor list wraps instead of running
    // off the side.
    private void BuildLetterIndex()
    {
        LetterIndexBar.Children.Clear();
        if (filteredRows.Count == 0) return;

        var style = (Style)Application.Current.Resources["SecondaryButton"];
        foreach (char letter in filteredRows.Select(r => GroupLetter(r.Name)).Distinct()
                                             .OrderBy(c => c).ToList())
        {
            // Each chip's handler keeps its own letter.
            char captured = letter;
            var btn = new Button
            {
                Text = letter.ToString(),
                Style = style,
                FontSize = AppFonts.Size("FontSizeLabel"),
                Padding = new Thickness(10, 4),
                HeightRequest = 32, MinimumHeightRequest = 32, MinimumWidthRequest = 32,
                Margin = new Thickness(0, 0, 4, 4),
            };
            btn.Clicked += (_, _) => ScrollToLetter(captured);
            // Letter chips stay usable for read-only crew.
            ReadOnlyLock.SetKeep(btn, true);  // letter chips jump — navigation, not writes
            LetterIndexBar.Children.Add(btn);
        }
    }

    // Bring the letter's first boat to the top. Rows not yet built don't exist
    // in the layout, which is exactly what a long list is — so finish building
    // the list first, and only scroll once the row exists.
    private async void ScrollToLetter(char letter)
    {
        // The index is taken from filteredRows because the host's children are built in that same
        // order, so the two indices line up.
        int idx = filteredRows.FindIndex(r => GroupLetter(r.Name) == letter);
        if (idx < 0) return;

        // The row at idx is not built yet; Complete builds the rest of the list so the row can
        // exist before any scroll.
        if (idx >= BoatRowsHost.Children.Count)
        {
            rowList.Complete();
            await Task.Delay(60);      // let the layout pass commit
        }
        // This is checked again because the layout may still not hold the row after the wait; the
        // chip then does nothing.
        if (idx >= BoatRowsHost.Children.Count) return;

        if (BoatRowsHost.Children[idx] is View row)
        {
            try { await BoatScroll.ScrollToAsync(row, ScrollToPosition.Start, true); }
            catch { /* layout not ready yet — the chip just does nothing */ }
        }
    }

    private void OnBoatSearchChanged(object sender, TextChangedEventArgs e)
    {
        boatSearchQuery = e.NewTextValue ?? "";
        ApplyBoatFilter();
    }

    // Tick in the picker. During race planning (forRace set) the pick stays
    // proposed until Start new race: SaveForRace writes the race's own fleet
    // list, and the roster's InThisRace flags move only then. With no race
    // attached, ticking IS the commit: the boat joins (or leaves) the fleet the
    // moment it's ticked.
    private void OnInThisRaceChanged(object sender, CheckedChangedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.BindingContext is not BoatRow row)
            return;
        if (forRace == null)
        {
            // Compare before saving — the checkbox fires on every bind pass,
            // and an unconditional write-to-disk here is thousands of
            // wasteful file writes on a full fleet.
            var committed = competitors.FirstOrDefault(c => c.Id == row.Id);
            // Boats missing from the roster are ignored, and an unchanged flag skips the file
            // write.
            if (committed == null || committed.InThisRace == e.Value)
                return;
            committed.InThisRace = e.Value;
            // A rival who isn't sailing is no rival at all: the rival tick goes with the boat.
            if (!e.Value) { committed.IsMain = false; row.IsMain = false; }
            FileManager.SaveCompetitors(competitors);
            return;
        }
        if (e.Value) fleetIds.Add(row.Id); else { fleetIds.Remove(row.Id); rivalIds.Remove(row.Id); row.IsMain = false; }
        SaveForRace();
    }

    // Tick the Home rival checkbox.
    private async void OnIsMainChanged(object sender, CheckedChangedEventArgs e)
    {
        if (_suppressRivalChange) return;
        if (sender is not CheckBox cb || cb.BindingContext is not BoatRow row)
            return;

        // Cap the number of Home rivals — same cap in both branches, counting
        // against the roster or this race's own list as appropriate.
        if (e.Value)
        {
            int rivalCount = forRace == null
                ? competitors.Count(x => x.IsMain && x.Id != row.Id)
                : rivalIds.Count(id => id != row.Id);
            if (rivalCount >= MaxHomeRivals)
            {
                // Clearing IsMain on the row unticks the box again; the flag makes that second
                // change event return at once instead of re-running the cap check and saving.
                _suppressRivalChange = true;
                try { row.IsMain = false; }
                finally { _suppressRivalChange = false; }
                await Dialogs.ShowAlert(this, "Cap reached",
                    $"Pick up to {MaxHomeRivals} Home rivals. Untick one first.", "OK");
                return;
            }
        }

        if (forRace == null)
        {
            var committed = competitors.FirstOrDefault(c => c.Id == row.Id);
            if (committed == null || committed.IsMain == e.Value) return;
            committed.IsMain = e.Value;
            FileManager.SaveCompetitors(competitors);
            return;
        }
        if (e.Value) rivalIds.Add(row.Id); else rivalIds.Remove(row.Id);
        SaveForRace();
    }

    private async void OnImportCsvClicked(object sender, EventArgs e)
    {
        try
        {
            FileResult? picked = await FilePicker.Default.PickAsync(new()
            {
                PickerTitle = "Pick a race-entry CSV or Excel file"
            });
            if (picked == null) return;

            // Lower-casing lets ".XLSX" match. A file with no name gives an empty extension and is
            // read as CSV.
            var ext = Path.GetExtension(picked.FileName ?? "").ToLowerInvariant();

            if (ext == ".xls")
            {
                await Dialogs.ShowAlert(this,
                    "Old Excel format",
                    "Pre-2007 .xls files aren't supported. Open it in Excel and Save As .xlsx, then try again.", "OK");
                return;
            }

            RaceEntryCsv.ParseOutcome outcome;
            if (ext == ".xlsx" || ext == ".xlsm")
            {
                // The whole file is copied into memory, and Position is reset to 0 so the sheet
                // reader starts at the first byte rather than the end of the copy.
                var ms = new MemoryStream();
                using (var stream = await picked.OpenReadAsync())
                    await stream.CopyToAsync(ms);
                ms.Position = 0;
                var rawGrid = XlsxReader.ReadFirstSheet(ms);
                outcome = RaceEntryCsv.ParseRows(rawGrid);
            }
            else
            {
                using var stream = await picked.OpenReadAsync();
                using var reader = new StreamReader(stream);
                outcome = RaceEntryCsv.Parse(await reader.ReadToEndAsync());
            }

            var rows = outcome.Rows;
            // The name-column question is asked only when automatic parsing found no rows and the
            // parser asked for a manual pick.
            if (rows.Count == 0 && outcome.NeedsManualPick)
            {
                int manualIdx = await PickNameColumnAsync(outcome.RawRows);
                // -1 means the crew cancelled or no column had data, so the import stops with
                // nothing changed.
                if (manualIdx < 0) return;
                rows = RaceEntryCsv.ParseWithNameColumn(outcome.RawRows, manualIdx);
            }

            if (rows.Count == 0)
            {
                await Dialogs.ShowAlert(this,
                    "Nothing to import",
                    "No boats found. Check the CSV has a name column with at least one row of data.", "OK");
                return;
            }

            // Outside race planning the import replaces the entry list: untick
            // every boat first, and the merge ticks the imported ones.
            if (forRace == null)
                foreach (var c in competitors) c.InThisRace = false;

            var merged = EntryListMerge.Merge(
                competitors, rows,
                EntryListMerge.IsOurBoat(AppSettings.BoatName, AppSettings.SailNumber),
                forRace == null, false);
            var merge = merged.Ids;
            int added = merged.Added;
            int updated = merged.Updated;
            int alreadyOnFile = merged.AlreadyOnFile;
            int skippedOurs = merged.Ours;

            int landed;
            if (forRace == null)
            {
                // The list is being replaced, so rivals that are no longer entered
                // go with it — otherwise they'd linger as rivals on boats that are
                // not in this race.
                foreach (var comp in competitors)
                    if (!comp.InThisRace) comp.IsMain = false;
                landed = competitors.Count(c => c.InThisRace);
            }
            else
            {
                // While planning it's replacing the PROPOSED picks: anything ticked but not in this CSV
                // is dropped. Dropping the fleet pick takes its rival with it — a rival who isn't sailing
                // is no rival at all.
                fleetIds     = merge;
                // This keeps the rule that every rival is also in the fleet. For example, if A, B
                // and C are rivals and the file brings A and D, only A stays a rival.
                rivalIds.RemoveWhere(id => !fleetIds.Contains(id));
                landed       = fleetIds.Count;
            }

            // The roster is saved in both modes, because the merge may add or update boats on file
            // even while planning.
            FileManager.SaveCompetitors(competitors);
            if (forRace != null) SaveForRace();

            // A file carrying ratings lets the imported boats be filed into their
            // class bands.
            bool carriesRatings = rows.Any(p => p.HasRating);

            // Only outside race planning: a planned race's classes are set when
            // it is started.
            ClassBandApply.Result? rebanded = forRace == null && carriesRatings
                ? ClassBandApply.ApplyToRace(FileManager.LoadClassBands(), merge, true)
                : null;

            // The rows are rebuilt from the updated roster (reloaded, as the classing saved its own
            // copy) and sets so the list shows the new ticks and classes before the summary appears.
            competitors = FileManager.LoadCompetitors();
            RefreshBoatRows();

            var msg = new System.Text.StringBuilder();
            var parts = new List<string>();
            if (added > 0) parts.Add($"{added} added");
            if (updated > 0) parts.Add($"{updated} updated");
            if (alreadyOnFile > 0) parts.Add($"{alreadyOnFile} already on file, details left alone");
            // An import that added, updated and matched nothing still reports something.
            if (parts.Count == 0) parts.Add("nothing new");

            msg.Append(string.Join(", ", parts));
            msg.Append(". Entry list replaced — ");
            msg.Append(landed);
            // The plural drops for one boat, giving "1 boat" but "2 boats".
            msg.Append($" boat{(landed == 1 ? "" : "s")} now in this race.");
            if (skippedOurs > 0)
                msg.Append($" Skipped our own boat ({skippedOurs}).");
            if (rebanded != null && rebanded.Assigned > 0)
                msg.Append($" {rebanded.Assigned} auto-classed.");
            else if (forRace != null && carriesRatings)
                // This import set PROPOSED picks; classes change only once the
                // race is started.
                msg.Append(" Classes are set when this race is started.");

            await Dialogs.ShowAlert(this,
                "Imported",
                msg.ToString(),
                "OK");
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Import failed", ex.Message, "OK");
        }
    }

    // Shown when the file has no recognisable name header. Lists each column
    // that contains any text (up to 12), with a sample of values — the crew
    // picks the one that holds boat names. Returns the picked 0-based column,
    // or -1.
    //
    // The sheet is passed in rather than read from a field: the import sets
    // outcome.RawRows and calls the parse steps in between, and relying on the
    // field surviving all of that is easy to break unknowingly.
    private async Task<int> PickNameColumnAsync(List<List<string>> rawRows)
    {
        if (rawRows.Count == 0) return -1;

        // Rows can differ in length, so the widest row sets how many columns are scanned; shorter
        // rows are skipped for columns they lack.
        int maxCols = rawRows.Max(r => r.Count);
        var previews = new List<string>();   // "Col 12: 100 WHITE / 202 WHITE / 3 RED", one entry per column with data
        var colIndices = new List<int>();
        // The cap of 12 counts columns that hold data, not the first 12 columns, so empty columns
        // never use up a slot.
        for (int c = 0; c < maxCols && previews.Count < 12; c++)
        {
            var vals = rawRows.Where(r => c < r.Count && !string.IsNullOrWhiteSpace(r[c]))
                              .Select(r => r[c].Trim()).Take(3).ToList();
            if (vals.Count == 0) continue;
            var sample = string.Join(" / ", vals);
            // Long samples are cut to 57 characters plus an ellipsis, 58 in all.
            if (sample.Length > 60) sample = sample[..57] + "…";
            // The label is 1-based for the crew, while the returned index stays 0-based.
            var label = $"Col {c + 1}: {sample}";
            previews.Add(label);
            colIndices.Add(c);
        }
        if (previews.Count == 0) return -1;

        // No name found — ask the user which column holds the boat names.
        string? pick = await Dialogs.ShowSheet(this, "Which column has the boat names?", "Cancel", null, previews.ToArray());

        if (string.IsNullOrEmpty(pick) || pick == "Cancel") return -1;
        // The picked label is mapped back to its column. If "Col 5: …" is the third entry shown,
        // pickIdx is 2 and the method returns 4.
        int pickIdx = previews.IndexOf(pick);
        return pickIdx < 0 ? -1 : colIndices[pickIdx];
    }

    private async void OnImportMappedClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new BoatCsvImportPage());
    }

    private async void OnManageBoatDirectoryClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//otherboats");
    }
}
