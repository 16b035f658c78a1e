using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

// Race : class rating bands. These map a boat's raw TCC rating (e.g. 1.505) to a class, so the
// fleet shows a class rather than a rating number. Bands are kept as raw from/to numbers inside
// named rating lists.
public partial class SettingsRacePage : ContentPage
{
    private bool _buildingClassBands;
    private List<ClassBand> _classBands = new();

    // The Rating lists section's expansion and edit state. _expandedListId is which set's bands
    // are open for editing (null when every card is collapsed); _editingListId is which set those
    // open bands belong to, recorded when the band editor is built. SaveClassBands only trusts
    // _editingListId, so a commit that fires during collapse still lands in the right set.
    private Guid? _expandedListId;
    private Guid? _editingListId;

    public SettingsRacePage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Read-only crews skip the admin check; others leave the page unbuilt if the gate refuses.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        // Each visit opens with every set collapsed, so landing on the tab always shows the full
        // list of cards to pick from.
        _expandedListId = null;
        BuildRatingListRows();
        ReadOnlyLock.Apply(this);
    }

    // Paints one card per saved set. The set in use is the one RaceRatingList resolves from the
    // saved sets and the device's configured list; its card is marked as in use.
    private void BuildRatingListRows()
    {
        var sets = FileManager.LoadClassBandSets();
        var config = WatchSystemConfig.LoadFromPreferences();
        // The in-use set is decided by RaceRatingList, not by config.RatingListId alone, so the
        // card marked IN USE follows that resolution.
        var inUseId = RaceRatingList.Resolve(sets, config.RatingListId).Id;
        // Drops an expanded id whose set is gone, so no card tries to open for a deleted list.
        if (_expandedListId is { } open && sets.All(s => s.Id != open)) _expandedListId = null;
        RatingListsList.Children.Clear();
        foreach (var set in sets) RatingListsList.Children.Add(BuildRatingListRow(set, set.Id == inUseId, sets.Count));
    }

    // One set's card. While collapsed it shows name and band count with an Edit toggle so the page
    // is not a wall of tables; expanding it reveals the list actions and the bands. The whole card
    // turns teal-accented when it is the set in use.
    private View BuildRatingListRow(ClassBandSet set, bool isActive, int totalSets)
    {
        // At most one card is expanded at a time, since only one id is held.
        var expanded = _expandedListId is { } id && id == set.Id;

        var body = new VerticalStackLayout { Spacing = 10 };

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };

        var titleStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        var nameLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(set.Name) ? "(unnamed list)" : set.Name,
            FontFamily = "OpenSansSemibold"
        };
        nameLabel.SetDynamicResource(Label.TextColorProperty, isActive ? "BrandTeal" : "BrandOffWhite");
        titleStack.Children.Add(nameLabel);

        var bandCount = set.Bands.Count;
        var metaLabel = new Label
        {
            Text = (isActive ? "IN USE · " : "") + (bandCount == 1 ? "1 band" : $"{bandCount} bands"),
            Style = (Style?)Application.Current?.Resources["Caption"]
        };
        if (isActive) metaLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        titleStack.Children.Add(metaLabel);
        header.Add(titleStack, 0, 0);

        var editBtn = new Button
        {
            Text = expanded ? "Done" : "Edit",
            Style = (Style?)Application.Current?.Resources["SecondaryButton"],
            VerticalOptions = LayoutOptions.Center
        };
        editBtn.Clicked += (_, _) =>
        {
            // expanded is captured when the card is built; every click rebuilds all cards, so the
            // capture stays current.
            _expandedListId = expanded ? null : set.Id;
            BuildRatingListRows();
        };
        header.Add(editBtn, 1, 0);
        body.Children.Add(header);

        if (expanded)
        {
            body.Children.Add(BuildListActions(set, isActive, totalSets));
            body.Children.Add(BuildBandsEditor(set, isActive));
        }

        var card = new Border { Padding = new Thickness(12), StrokeThickness = 1 };
        card.StrokeShape = new RoundRectangle { CornerRadius = 8 };
        card.Content = body;
        card.SetDynamicResource(Border.StrokeProperty, isActive ? "BrandTealBrush" : "BrandStrokeBrush");
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, isActive ? "BrandSurfaceAlt" : "BrandSurface");
        return card;
    }

    // Per-set actions, shown only while that set is expanded so a collapsed card stays a clean
    // summary. Use for this race makes the set the one this race's boats score against through
    // RaceRatingList.UseForCurrentRace and reports the outcome in the status line rather than a
    // popup. Rename and Delete sit beside it; the last remaining set cannot be deleted.
    private View BuildListActions(ClassBandSet set, bool isActive, int totalSets)
    {
        var actions = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6
        };

        var useButton = new Button
        {
            Text = isActive ? "In use" : "Use for this race",
            Style = (Style?)Application.Current?.Resources["SecondaryButton"],
            IsEnabled = !isActive
        };
        useButton.Clicked += (_, _) =>
        {
            var outcome = RaceRatingList.UseForCurrentRace(set);
            // A null outcome clears the status line rather than leaving an older message.
            ClassBandsStatusLabel.Text = outcome == null
                ? ""
                : RaceRatingList.ChangeNote(RaceRatingList.NameOf(set), outcome).Trim();
            BuildRatingListRows();
        };
        actions.Add(useButton, 0, 0);

        var renameButton = new Button
        {
            Text = "Rename",
            Style = (Style?)Application.Current?.Resources["SecondaryButton"]
        };
        renameButton.Clicked += async (_, _) =>
        {
            var name = await Dialogs.ShowPrompt(this, "Rename list", "Name for this list:", "Save", "Cancel",
                "e.g. RORC IRC", -1, null, set.Name);
            // An empty name is kept (trimmed), which shows as "(unnamed list)"; only Cancel stops
            // the rename.
            if (name == null) return; // cancelled

            // Reloads from storage instead of using the captured set, so edits saved since this
            // card was built are not lost.
            var sets = FileManager.LoadClassBandSets();
            var target = sets.FirstOrDefault(s => s.Id == set.Id);
            // The set may have been deleted meanwhile; then nothing is saved.
            if (target == null) return;
            target.Name = name.Trim();
            FileManager.SaveClassBandSets(sets);
            BuildRatingListRows();
        };
        actions.Add(renameButton, 1, 0);

        var deleteButton = new Button
        {
            Text = "✕",
            WidthRequest = 36,
            Padding = new Thickness(0),
            Style = (Style?)Application.Current?.Resources["SecondaryButton"],
            IsEnabled = totalSets > 1
        };
        // Any set can be removed, the one in use or not. Deleting the in-use set points the device
        // setting at the first remaining set, and planned races forget the deleted set.
        deleteButton.Clicked += async (_, _) =>
        {
            var name = string.IsNullOrWhiteSpace(set.Name) ? "this unnamed list" : set.Name;
            var confirmed = await Dialogs.ShowAlert(this, "Delete rating list?",
                $"Deletes \"{name}\" and its bands. Any race using it, planned or under way, falls back to another list.",
                "Delete", "Cancel");
            if (!confirmed) return;

            // Reloaded for the same reason as Rename: the captured set may be stale.
            var sets = FileManager.LoadClassBandSets();
            sets.RemoveAll(s => s.Id == set.Id);
            // Never persist an empty set list: rebuild a default set instead.
            if (sets.Count == 0)
            {
                // The rebuilt set has no name and shows as "(unnamed list)".
                sets.Add(new ClassBandSet { Name = "", Bands = ClassBand.Defaults() });
            }
            FileManager.SaveClassBandSets(sets);

            var config = WatchSystemConfig.LoadFromPreferences();
            // Checked after saving, so sets[0] is the first remaining set or the rebuilt default.
            if (config.RatingListId == set.Id)
            {
                config.RatingListId = sets[0].Id;
                // Only the device setting is repointed, and only when it named the deleted set.
                WatchSystemConfig.SaveToPreferences(config, true);
            }
            RaceRatingList.ForgetInPlannedRaces(set.Id);
            _expandedListId = null;
            BuildRatingListRows();
        };
        actions.Add(deleteButton, 2, 0);

        return actions;
    }

    // Name-only: a new list starts with the default bands.
    private async void OnAddRatingListClicked(object sender, EventArgs e)
    {
        var name = await Dialogs.ShowPrompt(this, "New rating list",
            "Name this list (e.g. the club or fleet it's for):", "Create", "Cancel", "e.g. RORC IRC");
        // Blank or whitespace names, like Cancel, create nothing.
        if (string.IsNullOrWhiteSpace(name)) return;

        var sets = FileManager.LoadClassBandSets();
        var created = new ClassBandSet { Name = name.Trim(), Bands = ClassBand.Defaults() };
        sets.Add(created);
        FileManager.SaveClassBandSets(sets);
        // Opens the new list straight into its band editor.
        _expandedListId = created.Id;
        ClassBandsStatusLabel.Text =
            $"\"{created.Name}\" is ready. Pick it in a race's Race details to use it for that race.";
        BuildRatingListRows();
    }

    // The band editor, shown inside a set's card when it is expanded. _classBands swaps to this
    // set's band list and _editingListId records the set; the _buildingClassBands guard keeps the
    // per-field save handlers quiet while the rows are populated. Only the set in use gets the
    // Apply button; other sets show a hint instead.
    private View BuildBandsEditor(ClassBandSet set, bool isActive)
    {
        // Raised for the whole build so any Unfocused that fires while rows are being added does
        // not save half-built bands.
        _buildingClassBands = true;
        // _classBands is the loaded set's own Bands list, so field edits change it in place and
        // SaveClassBands copies it into a freshly loaded set list by id.
        _classBands = set.Bands;
        _editingListId = set.Id;

        var body = new VerticalStackLayout { Spacing = 10 };
        body.Children.Add(BuildBandsHeader());

        var rows = new VerticalStackLayout { Spacing = 6 };
        for (var i = 0; i < _classBands.Count; i++) rows.Children.Add(BuildClassBandRow(i));
        body.Children.Add(rows);

        var actions = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        var addBtn = new Button
        {
            Text = "Add band",
            Style = (Style?)Application.Current?.Resources["SecondaryButton"]
        };
        // A new band starts blank; saving it before the rebuild makes the new row appear from
        // storage.
        addBtn.Clicked += (_, _) => { _classBands.Add(new ClassBand()); SaveClassBands(); BuildRatingListRows(); };
        actions.Add(addBtn, 0, 0);

        var resetBtn = new Button
        {
            Text = "Reset to defaults",
            Style = (Style?)Application.Current?.Resources["SecondaryButton"]
        };
        resetBtn.Clicked += async (_, _) =>
        {
            var confirmed = await Dialogs.ShowAlert(this, "Reset bands?",
                "Replace this list's bands with the NP IRC defaults (IRC Zero through Four + Multihull). Any custom bands in it will be lost.",
                "Reset", "Cancel");
            if (!confirmed) return;
            // Replaces the list object rather than clearing it, so rows still bound to the old
            // bands no longer reach the saved set; the rebuild right after gives fresh rows.
            _classBands = ClassBand.Defaults();
            SaveClassBands();
            BuildRatingListRows();
        };
        actions.Add(resetBtn, 1, 0);
        body.Children.Add(actions);

        // Apply uses _classBands, so it is offered only on the set in use to keep the race's
        // classes in step with its chosen list.
        if (isActive)
        {
            var applyButton = new Button { Text = "Apply to this race's boats" };
            applyButton.Clicked += OnApplyClassBandsClicked;
            body.Children.Add(applyButton);
        }
        else
        {
            body.Children.Add(new Label
            {
                Text = "Pick this list in a race's Race details to use it for that race's boats.",
                Style = (Style?)Application.Current?.Resources["Caption"],
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        // Lowered only after every row exists; field handlers check it and stay silent until here.
        _buildingClassBands = false;
        return body;
    }

    private static View BuildBandsHeader()
    {
        var captionStyle = (Style?)Application.Current?.Resources["Caption"];
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6
        };
        var name = new Label { Text = "Class", Style = captionStyle, FontFamily = "OpenSansSemibold" };
        grid.Add(name, 0, 0);

        var fromColumn = new Label
        {
            Text = "From",
            Style = captionStyle,
            FontFamily = "OpenSansSemibold",
            WidthRequest = 58,
            HorizontalTextAlignment = TextAlignment.Center
        };
        grid.Add(fromColumn, 1, 0);

        var toColumn = new Label
        {
            Text = "To",
            Style = captionStyle,
            FontFamily = "OpenSansSemibold",
            WidthRequest = 58,
            HorizontalTextAlignment = TextAlignment.Center
        };
        grid.Add(toColumn, 2, 0);

        // The class's assumed mast height in metres. Blank means no assumption.
        var mastColumn = new Label
        {
            Text = "Ave Mast m",
            Style = captionStyle,
            FontFamily = "OpenSansSemibold",
            WidthRequest = 66,
            HorizontalTextAlignment = TextAlignment.Center
        };
        grid.Add(mastColumn, 3, 0);

        var deleteSlot = new Label { Text = " ", Style = captionStyle, WidthRequest = 32 };
        grid.Add(deleteSlot, 4, 0);
        return grid;
    }

    // The band grid keeps Name as a star column and pins From/To/mast/delete at fixed widths, with
    // a header row above it using the same widths, so the columns line up with their headers.
    private View BuildClassBandRow(int index)
    {
        var band = _classBands[index];
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6
        };

        var nameEntry = new Entry { Text = band.Name, Placeholder = "IRC One" };
        nameEntry.Unfocused += (_, _) =>
        {
            if (_buildingClassBands) return;
            band.Name = (nameEntry.Text ?? "").Trim();
            SaveClassBands();
        };
        grid.Add(nameEntry, 0, 0);

        var fromEntry = new Entry
        {
            Text = band.MinRating > 0 ? band.MinRating.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "",
            Placeholder = "0.000",
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 58
        };
        fromEntry.Unfocused += (_, _) =>
        {
            if (_buildingClassBands) return;
            // Text that does not parse becomes 0, which clears the field; e.g. "abc" gives 0 and
            // shows blank, and "1.5" shows "1.500".
            band.MinRating = ParseDouble(fromEntry.Text, 0);
            fromEntry.Text = band.MinRating > 0 ? band.MinRating.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";
            SaveClassBands();
        };
        grid.Add(fromEntry, 1, 0);

        var toEntry = new Entry
        {
            Text = band.MaxRating > 0 ? band.MaxRating.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "",
            Placeholder = "∞",
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 58
        };
        toEntry.Unfocused += (_, _) =>
        {
            if (_buildingClassBands) return;
            // 0 here means an open top: the blank To the page caption describes.
            band.MaxRating = ParseDouble(toEntry.Text, 0);
            toEntry.Text = band.MaxRating > 0 ? band.MaxRating.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";
            SaveClassBands();
        };
        grid.Add(toEntry, 2, 0);

        var mastEntry = new Entry
        {
            Text = band.DefaultMastHeightM > 0 ? band.DefaultMastHeightM.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "",
            Placeholder = "—",
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 66
        };
        mastEntry.Unfocused += (_, _) =>
        {
            if (_buildingClassBands) return;
            // "0.#" keeps one decimal, so 14.25 shows as "14.3" while the stored value stays
            // 14.25.
            band.DefaultMastHeightM = ParseDouble(mastEntry.Text, 0);
            mastEntry.Text = band.DefaultMastHeightM > 0 ? band.DefaultMastHeightM.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "";
            SaveClassBands();
        };
        grid.Add(mastEntry, 3, 0);

        var deleteButton = new Button
        {
            Text = "✕",
            WidthRequest = 36,
            Padding = new Thickness(0),
            Style = (Style?)Application.Current?.Resources["SecondaryButton"]
        };
        deleteButton.Clicked += (_, _) =>
        {
            if (_buildingClassBands) return;
            // index is the row's position when the editor was built; each delete rebuilds the
            // editor, so the next click sees fresh indexes.
            _classBands.RemoveAt(index);
            SaveClassBands();
            BuildRatingListRows();
        };
        grid.Add(deleteButton, 4, 0);
        return grid;
    }

    private void SaveClassBands()
    {
        // Write into the set this editor was opened on, found by id, so a commit that lands during
        // collapse does not write to whichever set was expanded a moment later.
        var sets = FileManager.LoadClassBandSets();
        // With no editor opened yet, or the set deleted since, there is nothing to write into and
        // the save is dropped.
        var target = _editingListId is { } id ? sets.FirstOrDefault(s => s.Id == id) : null;
        // A missing target also leaves the status line as it was.
        if (target == null) return;
        target.Bands = _classBands;
        FileManager.SaveClassBandSets(sets);
        // Clears the last Apply or Use message, since it no longer describes the saved bands.
        ClassBandsStatusLabel.Text = "";
    }

    // Applies the shown bands to this race's boats and names the list they came from, looked up
    // by _editingListId (the same read SaveClassBands makes).
    private async void OnApplyClassBandsClicked(object sender, EventArgs e)
    {
        var outcome = ClassBandApply.ApplyToRace(_classBands, null, false);
        // Checked in order: no rating, then no match, then changed or unchanged.
        var ourNote = !outcome.OurBoatHadRating ? " Our boat skipped (no rating set)."
            : !outcome.OurBoatMatched ? " Our boat skipped (no matching band)."
            : outcome.OurBoatChanged ? $" Our boat set to {outcome.OurBoatClass}."
            : $" Our boat already {outcome.OurBoatClass}.";
        // Read from storage after the apply, so the name is the list's saved name, not a label on
        // the card.
        var setName = _editingListId is { } id ? FileManager.LoadClassBandSets().FirstOrDefault(s => s.Id == id)?.Name : null;
        var apply = string.IsNullOrWhiteSpace(setName) ? "" : $" Using \"{setName}\".";
        // InScope of 0 means no boat was ticked as racing, so the counts would all be zero and a
        // hint replaces them.
        var message = outcome.InScope == 0
            ? $"No boats are ticked as racing yet, so none were changed. Tick the fleet on Race entry (or import it), then press this again.{ourNote}{apply}"
            : $"Updated {outcome.Assigned} of {outcome.InScope} boats in this race. {outcome.Unchanged} already matched. {outcome.Skipped} skipped (no rating or no matching band).{ourNote}{apply}";
        ClassBandsStatusLabel.Text = message;
        await Dialogs.ShowAlert(this, "Classes applied", message, "OK");
    }

    /// <summary>
    /// Invariant culture, so a decimal comma from the device locale is not read as a decimal point
    /// and falls back instead.
    /// </summary>
    private static double ParseDouble(string? text, double fallback) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}
